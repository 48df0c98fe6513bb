/*
 * Keeps small FENVALIN values in an AutoCAD drawing as Xrecords of binary chunks. Drawing-wide
 * values go in the drawing's named objects dictionary, and per-object values go in an object's
 * extension dictionary. Typed getters and setters turn GUIDs, flags, a version byte and a project
 * name into bytes and call GetBRANONOData or SetBRANONOData, which use GetXRecord, SetXRecord,
 * FromBytes and FromResultBuffer. Most methods use the caller's Transaction, so writes last only
 * if the caller commits it. Lists of ObjectIds are stored as soft pointers by the two methods at
 * the end, each inside its own transaction.
 */
using FENVALIN.Lib;
using FENVALIN.Serialization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Linq;


namespace FENVALIN.Lib;

public static class CadXRecordExtensions
{
	#region XData ID Extension Map
#pragma warning disable IDE1006 // Naming Styles
	/// <summary>
	/// Largest byte count placed in one BinaryChunk value. A 16-byte Guid fits in one chunk, while
	/// 300 bytes become chunks of 127, 127 and 46.
	/// </summary>
	private const int BINARY_MAX_CHUNK_SIZE = 127;
#pragma warning restore IDE1006 // Naming Styles


	public static bool __ValidDoc(this Document doc)
	{
		// False when the document is null, its Database is null, or the database is only partially
		// opened, because the null case falls back to true before the negation.
		return !(doc?.Database?.IsPartiallyOpened ?? true);
	}


	/// <summary>
	/// True when the drawing carries FENVALIN data under this drawing id, i.e. its data or settings
	/// should have loaded.
	/// </summary>
	public static bool __CheckDrawingData(this Document doc, Guid drawingId, Transaction tr)
	{
		// Guid.Empty never matches, and GetBRANONODrawingID returns Guid.Empty on any failure, so
		// an unreadable or missing ID gives false.
		return drawingId != Guid.Empty && doc.GetBRANONODrawingID(tr) == drawingId;
	}


	/// <returns>auto-gen guid and writes it to the doc, or returns existing ID</returns>
	public static Guid GetOrCreateBRANONODrawingId(this Document doc, Transaction tr)
	{
		Guid id = Guid.Empty;
		if (doc.__ValidDoc())
		{
			try
			{
				// Use extension methods for retrieval
				byte[] idBytes = doc.GetBRANONOData("AQSL-AQXDRAWINGID", tr);
				// A stored record that is not 16 bytes makes the Guid constructor throw, so the
				// catch returns Guid.Empty and no new ID is written.
				if (idBytes is not null && idBytes.Any())
				{
					id = new Guid(idBytes);
				}
				else
				{
					// Create new ID and save with extension methods
					id = Guid.NewGuid();
					// The new ID goes through the caller's transaction, so it is lost if that
					// transaction is aborted.
					doc.SetBRANONODrawingID(id, tr);
				}
			}
			catch
			{
				id = Guid.Empty;
			}
		}

		return id;
	}


	/// <summary>
	/// Same read as GetOrCreateBRANONODrawingId, but it never writes. It returns Guid.Empty for an
	/// invalid document, a missing record or a malformed one.
	/// </summary>
	public static Guid GetBRANONODrawingID(this Document doc, Transaction tr)
	{
		Guid id = Guid.Empty;
		if (doc.__ValidDoc())
		{
			try
			{
				// Use extension methods instead of direct manipulation
				byte[] idBytes = doc.GetBRANONOData("AQSL-AQXDRAWINGID", tr);
				if (idBytes is not null && idBytes.Any())
				{
					id = new Guid(idBytes);
				}
			}
			catch
			{
				id = Guid.Empty;
			}
		}

		return id;
	}

	public static void SetBRANONODrawingID(this Document doc, Guid id, Transaction tr)
	{
		if (doc.__ValidDoc())
		{
			// Use extension methods instead of direct manipulation
			doc.SetBRANONOData("AQSL-AQXDRAWINGID", id.ToByteArray(), tr);
		}
	}


	/// <summary>
	/// Returns null when the document is unusable or no record exists, and Guid.Empty when bytes
	/// exist but do not form a Guid, so callers can tell absent data from unreadable data.
	/// </summary>
	public static Guid? GetBRANONOCloudID(this Document doc, Transaction tr)
	{
		Guid? id = null;
		if (doc.__ValidDoc())
		{
			byte[] idBytes = doc.GetBRANONOData("AQSL-AQXCLOUDID", tr);
			if (idBytes is not null && idBytes.Any())
			{
				try
				{
					id = new Guid(idBytes);
				}
				catch
				{
					id = Guid.Empty;
				}
			}
		}

		return id;
	}

	public static void SetBRANONOCloudID(this Document doc, Guid? id, Transaction tr)
	{
		if (doc.__ValidDoc())
		{
			// A null id deletes the key instead of storing an empty value, so the getter later
			// returns null.
			if (id.HasValue)
			{
				doc.SetBRANONOData("AQSL-AQXCLOUDID", id.Value.ToByteArray(), tr);
			}
			else
			{
				doc.RemoveBRANONOData("AQSL-AQXCLOUDID", tr);
			}
		}
	}

	public static Guid? GetBRANONOProjectID(this Document doc, Transaction tr)
	{
		Guid? id = null;
		if (doc.__ValidDoc())
		{
			byte[] idBytes = doc.GetBRANONOData("AQSL-AQXPROJECTID", tr);
			if (idBytes is not null && idBytes.Any())
			{
				try
				{
					id = new Guid(idBytes);
				}
				catch
				{
					id = Guid.Empty;
				}
			}
		}

		return id;
	}

	public static void SetBRANONOProjectID(this Document doc, Guid? id, Transaction tr)
	{
		if (doc.__ValidDoc())
		{
			if (id.HasValue)
			{
				doc.SetBRANONOData("AQSL-AQXPROJECTID", id.Value.ToByteArray(), tr);
			}
			else
			{
				doc.RemoveBRANONOData("AQSL-AQXPROJECTID", tr);
			}
		}
	}

	public static string GetBRANONOProjectName(this Document doc, Transaction tr)
	{
		if (doc.__ValidDoc())
		{
			byte[] encodedBytes = doc.GetBRANONOData("AQSL-AQXPROJECTNAME", tr);

			if (encodedBytes is not null && encodedBytes.Any())
			{
				// The stored bytes come from CompressStringToBytes in SetBRANONOProjectName and
				// are turned back into text here.
				return AQSerializationInterface.Instance.DeserializeBytes(encodedBytes);
			}
		}

		return string.Empty;
	}

	public static void SetBRANONOProjectName(this Document doc, string prjName, Transaction tr)
	{
		if (doc.__ValidDoc())
		{
			// Null, empty or whitespace-only names remove the record, so GetBRANONOProjectName
			// then returns string.Empty.
			if (string.IsNullOrWhiteSpace(prjName))
			{
				doc.RemoveBRANONOData("AQSL-AQXPROJECTNAME", tr);
				return; // earlyexit
			}

			byte[] serialized = AQSerializationInterface.Instance.CompressStringToBytes(prjName);
			doc.SetBRANONOData("AQSL-AQXPROJECTNAME", serialized, tr);
		}
	}

	public static void SetBRANONODrawingVersion(this Document doc, Transaction tr, byte version = Controllers.BRANONODrawingDataController.DRAWING_VERSION)
	{
		if (doc.__ValidDoc())
		{
			// Stored as a single byte. The default value is the controller's DRAWING_VERSION
			// constant.
			doc.SetBRANONOData("AQSL-AQXDRAWINGVERSIONKEY", Enumerable.Repeat(version, 1).ToArray(), tr);
		}
	}

	/// <summary>
	/// doc extension to return drawing version number.
	/// </summary>
	public static byte GetBRANONODrawingVersion(this Document doc, Transaction tr)
	{
		if (!doc.__ValidDoc())
		{
			// 0 stands for both an unusable document and a drawing with no version record, and the
			// Needs checks below rely on that.
			return 0;
		}

		byte[] drawingVersionBytes = doc.GetBRANONOData("AQSL-AQXDRAWINGVERSIONKEY", tr);

		if (drawingVersionBytes is null)
		{
			return 0;
		}

		// A record that exists always holds at least one byte, because GetBRANONOData returns null for
		// empty data, so First does not throw here.
		return drawingVersionBytes.First() ;
	}

	public static void SetUpdateScheduleWhenColumnsAdded(this Document doc, bool? value, Transaction tr)
	{
		if (doc.__ValidDoc())
		{
			if (value.HasValue)
			{
				doc.SetBRANONOData("AQSL-UPDATESCHEDULEWHENCOLUMNSADDED", Enumerable.Repeat(value.Value ? (byte)1 : (byte)0, 1).ToArray(), tr);
			}
			else
			{
				doc.RemoveBRANONOData("AQSL-UPDATESCHEDULEWHENCOLUMNSADDED", tr);
			}
		}
	}
	public static bool? GetUpdateScheduleWhenColumnsAdded(this Document doc, Transaction tr)
	{
		if (doc.__ValidDoc())
		{
			byte[] encodedBytes = doc.GetBRANONOData("AQSL-UPDATESCHEDULEWHENCOLUMNSADDED", tr);
			if (encodedBytes is not null && encodedBytes.Any())
			{
				// Any nonzero first byte reads as true. A missing key gives null, so "not set"
				// differs from false.
				return encodedBytes[0] != 0;
			}
		}

		return null;
	}
	public static bool GetIs3DLayerActive(this Document doc, Transaction tr)
	{
		if (doc.__ValidDoc())
		{
			byte[] encodedBytes = doc.GetBRANONOData("AQSL-IS3DLAYERACTIVE", tr);
			if (encodedBytes is not null && encodedBytes.Any())
			{
				// A missing record reads as false here, not null.
				return encodedBytes[0] != 0;
			}
		}

		return false;
	}

	public static void SetIs3DLayerActive(this Document doc, bool value, Transaction tr)
	{
		if (doc.__ValidDoc())
		{
			doc.SetBRANONOData("AQSL-IS3DLAYERACTIVE", Enumerable.Repeat(value ? (byte)1 : (byte)0, 1).ToArray(), tr);
		}
	}

	public static bool NeedsConversion(this Document doc, Transaction tr)
	{
		if (!doc.__ValidDoc())
		{
			return false;
		}

		byte drawingVersion = doc.GetBRANONODrawingVersion(tr);
		// True for drawings with no version record. False for an unusable document because of the
		// earlier return.
		return drawingVersion == 0;
	}

	public static bool NeedsScheduleUpgrade(this Document doc, Transaction tr)
	{
		if (!doc.__ValidDoc())
		{
			return false;
		}

		byte drawingVersion = doc.GetBRANONODrawingVersion(tr);
		// Matches only version 1 exactly.
		return drawingVersion == 1;
	}

	public static bool NeedsSymbolCacheCreation(this Document doc, Transaction tr)
	{
		if (!doc.__ValidDoc())
		{
			return false;
		}

		byte drawingVersion = doc.GetBRANONODrawingVersion(tr);
		// True for versions 0 through 4, which includes drawings that have no version record.
		return drawingVersion < 5;
	}
	public static bool NeedsNestedBlockDictionaryUpgrade(this Document doc, Transaction tr)
	{
		if (!doc.__ValidDoc())
		{
			// This check returns true for an unusable document, where the other Needs checks
			// return false.
			return true;
		}

		byte drawingVersion = doc.GetBRANONODrawingVersion(tr);
		return drawingVersion == 6;
	}

	public static void RemoveBRANONOData(this Document doc, string key, Transaction tr)
	{
		if (doc.__ValidDoc())
		{
			// The named objects dictionary is opened for write even when the key turns out to be
			// absent.
			DBDictionary dict = tr.GetObject(doc.Database.NamedObjectsDictionaryId, OpenMode.ForWrite) as DBDictionary;
			if (dict is not null && dict.Contains(key))
			{
				dict.Remove(key);
			}
		}
	}





	#endregion


	/// <summary>
	/// This gets the UID. If it is not there, returns an empty Guid.
	/// </summary>
	public static Guid GetUID(this DBObject dbo, Transaction tr)
	{
		// The record must hold exactly 16 bytes, because there is no catch here and the Guid
		// constructor throws on any other length.
		byte[] raw = dbo.GetDBObjectBRANONOData("AQSL-BLOCKUID", tr);
		if (raw is null || !raw.Any())
		{
			return Guid.Empty;
		}

		return new Guid(raw);
	}


	public static void SetUID(this DBObject dbo, Guid g, Transaction tr)
	{
		byte[] uidBytes = g.ToByteArray();
		// CreateExtensionDictionary requires the object to be open for write.
		if (!dbo.ExtensionDictionary.IsValid)
		{
			dbo.CreateExtensionDictionary();
		}

		SetXRecord(tr.GetObject(dbo.ExtensionDictionary, OpenMode.ForWrite) as DBDictionary, "AQSL-BLOCKUID", uidBytes, tr);
	}

	public static void RemoveUID(this DBObject dbo, Transaction tr)
	{
		// Goes through RemoveDBObjectBRANONOData, which creates an extension dictionary if none
		// exists, even though nothing is there to remove.
		dbo.RemoveDBObjectBRANONOData("AQSL-BLOCKUID", tr);
	}


	/// <summary>
	/// Returns null when the object is null, has no extension dictionary, or lacks the key, when
	/// the entry is not an Xrecord, or when the record has no binary bytes.
	/// </summary>
	public static byte[] GetDBObjectBRANONOData(this DBObject dbo, string key, Transaction tr)
	{
		if (dbo is not null)
		{
			if (dbo.ExtensionDictionary.IsValid)
			{
				if (tr.GetObject(dbo.ExtensionDictionary, OpenMode.ForRead) is DBDictionary dict)
				{
					if (dict.GetXRecord(key, tr) is Xrecord xrec)
					{
						List<byte> byteData = xrec?.Data.FromResultBuffer();
						if (byteData != null)
						{
							if (byteData.Any())
							{
								return byteData.ToArray();
							}
						}
					}
				}
			}
		}

		return null;
	}

	/// <summary>
	/// Stores the bytes as an Xrecord in the object's extension dictionary.
	/// </summary>
	public static void SetDBObjectBRANONOData(this DBObject dbo, string key, byte[] bytes, Transaction tr)
	{
		if (!dbo.ExtensionDictionary.IsValid)
		{
			dbo.CreateExtensionDictionary();
		}

		SetXRecord(tr.GetObject(dbo.ExtensionDictionary, OpenMode.ForWrite) as DBDictionary, key, bytes, tr);
	}

	public static void RemoveDBObjectBRANONOData(this DBObject dbo, string key, Transaction tr)
	{
		if (!dbo.ExtensionDictionary.IsValid)
		{
			dbo.CreateExtensionDictionary();
		}

		var dict = tr.GetObject(dbo.ExtensionDictionary, OpenMode.ForWrite) as DBDictionary;
		if (dict.Contains(key))
		{
			dict.Remove(key);
		}
	}

	/// <summary>
	/// Empty binary data is reported as null, the same as a missing key, so callers test only for
	/// null or empty.
	/// </summary>
	public static byte[] GetBRANONOData(this Document doc, string key, Transaction tr)
	{
		if (doc.__ValidDoc())
		{
			if (tr.GetObject(doc.Database.NamedObjectsDictionaryId, OpenMode.ForRead) is DBDictionary dict)
			{
				if (dict.GetXRecord(key, tr) is Xrecord xrec)
				{
					List<byte> byteData = xrec.Data.FromResultBuffer();
					if (byteData != null)
					{
						if (byteData.Any())
						{
							return byteData.ToArray();
						}
					}
				}
			}
		}

		return null;
	}

	/// <summary>
	/// Stores the bytes as an Xrecord in the drawing's named objects dictionary.
	/// </summary>
	public static void SetBRANONOData(this Document doc, string key, byte[] bytes, Transaction tr)
	{
		if (doc.__ValidDoc())
		{
			// Opening the dictionary for write here means SetXRecord does not need to upgrade it.
			if (tr.GetObject(doc.Database.NamedObjectsDictionaryId, OpenMode.ForWrite) is DBDictionary dict)
			{
				dict.SetXRecord(key, bytes, tr);
			}
		}
	}

	/// <summary>
	/// Returns null both for a missing key and for an entry that is not an Xrecord.
	/// </summary>
	private static Xrecord GetXRecord(this DBDictionary xdict, string key, Transaction tr)
	{
		if (xdict.Contains(key))
		{
			if (tr.GetObject(xdict.GetAt(key), OpenMode.ForRead) is Xrecord xrec)
			{
				return xrec;
			}
		}

		return null;
	}


	private static void SetXRecord(this DBDictionary xdict, string key, byte[] bytes, Transaction tr)
	{
		// The whole data of an existing record is replaced, not appended to.
		ResultBuffer rb = FromBytes(new List<byte>(bytes));

		bool isNewXRec = false;
		Xrecord xrec = xdict.GetXRecord(key, tr);
		if (xrec == null)
		{
			isNewXRec = true;
			xrec = new Xrecord();
		}
		else if (!xrec.IsWriteEnabled)
		{
			// An Xrecord fetched by GetXRecord is open for read, so it is upgraded before its Data
			// is assigned.
			xrec.UpgradeOpen();
		}

		xrec.Data = rb;

		if (isNewXRec)
		{
			// upgraded is true when the dictionary was opened read-only; it is upgraded only to
			// add the new record and then downgraded, so a caller that opened it for write keeps
			// write access.
			bool upgraded = !xdict.IsWriteEnabled;
			if (upgraded)
			{
				xdict.UpgradeOpen();
			}

			xdict.SetAt(key, xrec);
			// The record is added to the dictionary first and then registered with the
			// transaction, so an aborted transaction discards it.
			tr.AddNewlyCreatedDBObject(xrec, true);

			if (upgraded)
			{
				xdict.DowngradeOpen();
			}
		}
	}

	private static ResultBuffer FromBytes(List<byte> bytes)
	{
		ResultBuffer resbuf = new ResultBuffer();
		int bytesCount = bytes?.Count ?? 0;
		int i = 0;
		while (bytesCount > 0)
		{
			// Skip(i) starts each chunk where the previous one ended. An empty or null list gives
			// an empty buffer.
			byte[] chunk = bytes.Skip(i).Take(Math.Min(BINARY_MAX_CHUNK_SIZE, bytesCount)).ToArray();
			i += chunk.Length;
			bytesCount -= chunk.Length;
			resbuf.Add(new TypedValue((int)DxfCode.BinaryChunk, chunk));
		}

		return resbuf;
	}

	public static List<byte> FromResultBuffer(this ResultBuffer buffer)
	{
		List<byte> bytes = new List<byte>();
		// Joins only BinaryChunk values, in buffer order, and ignores other type codes and empty
		// chunks. A null buffer gives an empty list.
		foreach (TypedValue elem in buffer?.OfType<TypedValue>().Where(p => ((DxfCode)p.TypeCode) == DxfCode.BinaryChunk) ?? Enumerable.Empty<TypedValue>())
		{
			if (elem.Value is byte[] chunk)
			{
				if (chunk.Any())
				{
					bytes.AddRange(chunk);
				}
			}
		}

		return bytes;
	}

	public static List<ObjectId> GetObjectIds(this Document doc, string refName)
	{
		List<ObjectId> ids = new List<ObjectId>();
		if (doc.__ValidDoc())
		{
			// Unlike the byte helpers, this method does not take the caller's transaction. The
			// lambda's result is added to ids, and the label includes refName.
			ids.AddRange(doc.LockAndDoOpenCloseTransaction("GetObjectIDs:" + refName, (OpenCloseTransaction tr) =>
			{
				Database db = doc.Database;
				DBDictionary dict = tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead) as DBDictionary;
				if (dict.Contains(refName))
				{
					Xrecord xrec = tr.GetObject(dict.GetAt(refName), OpenMode.ForRead) as Xrecord;
					if (xrec != null && xrec.Data.OfType<TypedValue>().Any())
					{
						// Keeps every ObjectId value in the record and drops ObjectId.Null
						// entries. Values of other types are ignored.
						return xrec.Data.OfType<TypedValue>().Select((TypedValue r) => r.Value)
							.OfType<ObjectId>()
							.Where((ObjectId r) => r != ObjectId.Null);
					}
				}

				return Enumerable.Empty<ObjectId>();
			}));
		}

		return ids;

	}

	public static void SetObjectIds(this Document doc, string refName, IEnumerable<ObjectId> ids)
	{
		if (doc.__ValidDoc())
		{
			doc.LockAndDoTransaction("SetObjectIDs:" + refName, (Transaction tr) =>
			{
				Database db = doc.Database;
				if (db.NamedObjectsDictionaryId.IsValid)
				{
					DBDictionary dict = tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead) as DBDictionary;
					bool isNewXRec = false;
					Xrecord xrec;
					if (dict.Contains(refName))
					{
						// An entry under refName that is not an Xrecord is erased and replaced by
						// a new Xrecord under the same key.
						DBObject xrobj = tr.GetObject(dict.GetAt(refName), OpenMode.ForWrite);
						if (!(xrobj is Xrecord))
						{
							xrobj.Erase();
							isNewXRec = true;
							xrec = new Xrecord();
						}
						else
						{
							xrec = xrobj as Xrecord;
						}
					}
					else
					{
						isNewXRec = true;
						xrec = new Xrecord();
					}

					// XlateReferences makes AutoCAD translate the stored ObjectIds when the record
					// is deep-cloned. The ids are written as soft pointers.
					xrec.XlateReferences = true;
					ResultBuffer resbuf = new ResultBuffer();
					foreach (ObjectId i in ids)
					{
						resbuf.Add(new TypedValue((int)DxfCode.SoftPointerId, i));
					}

					// An empty ids sequence leaves a record with no data, which GetObjectIds reads
					// back as an empty list.
					xrec.Data = resbuf;
					if (isNewXRec)
					{
						// The dictionary was opened for read, so it is upgraded only for SetAt and
						// then downgraded.
						dict.UpgradeOpen();
						dict.SetAt(refName, xrec);
						tr.AddNewlyCreatedDBObject(xrec, true);
						dict.DowngradeOpen();
					}
				}

				return true;
			});
		}
	}
}
