// Part of the AutoCAD stand-in (stubs/AutoCAD): the stand-in's drawing files. AutoCAD's DWG format cannot be
// read or written here, so Database.SaveAs writes, and ReadDwgFile reads, a JSON document of its own: the
// database's header values and every object with all its fields, ids kept as handles.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public sealed partial class Database
    {
        internal const string FileFormat = "AutoCAD stand-in drawing";

        /// <summary>The preview image saved with the drawing. The stand-in's files carry none.</summary>
        public System.Drawing.Bitmap ThumbnailBitmap => null;

        public void SaveAs(string fileName, DwgVersion version) => SaveAs(fileName, false, version, SecurityParameters);

        /// <summary>Writes the drawing to the file (the stand-in's own format), keeping a .bak of the old file when asked.</summary>
        public void SaveAs(string fileName, bool bBakAndRename, DwgVersion version, SecurityParameters security)
        {
            BeginSave?.Invoke(this, new DatabaseIOEventArgs(fileName));
            string json = DrawingFile.Write(this);
            if (bBakAndRename && File.Exists(fileName))
            {
                File.Copy(fileName, Path.ChangeExtension(fileName, ".bak"), true);
            }
            File.WriteAllText(fileName, json);
            Filename = fileName;
            LastSavedAsVersion = version;
            // security is only stored; the file gets no password or digital signature, whereas
            // AutoCAD applies them when it saves.
            SecurityParameters = security;
            SaveComplete?.Invoke(this, new DatabaseIOEventArgs(fileName));
        }

        /// <summary>Reads a drawing the stand-in saved into this (empty) database; other files give eFilerError.</summary>
        public void ReadDwgFile(string fileName, FileShare mode, bool allowCPConversion, string password)
        {
            // mode, allowCPConversion and password are ignored: the file is read whole into memory
            // and not held open, and no password is checked, whereas AutoCAD opens the file with
            // the given sharing mode and needs the password to read a protected drawing.
            if (!File.Exists(fileName))
            {
                throw new Runtime.Exception(ErrorStatus.FileNotFound, fileName);
            }
            if (_objects.Count > 0)
            {
                throw new Runtime.Exception(ErrorStatus.NotApplicable, "ReadDwgFile needs an empty database (new Database(false, ...)).");
            }
            DrawingFile.Read(this, File.ReadAllText(fileName));
            Filename = Path.GetFullPath(fileName);
        }

        internal Entity FindEntity(long handle) => Find(handle) is Entity entity && !entity.IsErased ? entity : null;

        internal void ForgetFilename() => Filename = "";

        internal void AddLoaded(DBObject obj, long handle)
        {
            obj.AttachLoaded(this);
            _objects[handle] = obj;
        }
    }

    /// <summary>Turns a database into JSON and back: fields by reflection, ids as handles.</summary>
    internal static class DrawingFile
    {
        private const BindingFlags InstanceFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private static readonly Assembly StandInAssembly = typeof(DrawingFile).Assembly;

        internal static string Write(Database database)
        {
            var objects = new JsonArray();
            foreach (DBObject obj in database.AllObjects.OrderBy(o => o.Handle.Value))
            {
                objects.Add(new JsonObject
                {
                    ["handle"] = obj.Handle.Value,
                    ["type"] = obj.GetType().FullName,
                    ["fields"] = EncodeFields(obj, obj.GetType()),
                });
            }
            var document = new JsonObject
            {
                ["format"] = Database.FileFormat,
                ["header"] = EncodeFields(database, typeof(Database)),
                ["objects"] = objects,
            };
            return document.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        }

        internal static void Read(Database database, string text)
        {
            JsonNode document;
            try
            {
                document = JsonNode.Parse(text);
            }
            catch (JsonException)
            {
                document = null;
            }
            if (document?["format"]?.GetValue<string>() != Database.FileFormat)
            {
                throw new Runtime.Exception(ErrorStatus.FilerError, "Not a drawing the stand-in saved.");
            }
            DecodeFields(database, typeof(Database), (JsonObject)document["header"], h => new ObjectId(database, h));
            foreach (JsonObject entry in (JsonArray)document["objects"])
            {
                Type type = StandInAssembly.GetType(entry["type"].GetValue<string>(), true);
                var obj = (DBObject)RuntimeHelpers.GetUninitializedObject(type);
                DecodeFields(obj, type, (JsonObject)entry["fields"], h => new ObjectId(database, h));
                database.AddLoaded(obj, entry["handle"].GetValue<long>());
            }
        }

        /// <summary>All an object's fields, as a transaction keeps them to undo its changes.</summary>
        internal static JsonObject Snapshot(DBObject obj) => EncodeFields(obj, obj.GetType());

        internal static void Restore(DBObject obj, JsonObject fields) => DecodeFields(obj, obj.GetType(), fields, h => new ObjectId(obj.Database, h));

        /// <summary>A copy of obj whose ids are those resolve gives for obj's (for copying between databases).</summary>
        internal static DBObject Copy(DBObject obj, Func<long, ObjectId> resolve)
        {
            var copy = (DBObject)RuntimeHelpers.GetUninitializedObject(obj.GetType());
            DecodeFields(copy, obj.GetType(), Snapshot(obj), resolve);
            return copy;
        }

        private static IEnumerable<FieldInfo> Fields(Type type)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                if (t.Assembly != StandInAssembly && !IsValueTuple(t))
                {
                    yield break;
                }
                foreach (FieldInfo field in t.GetFields(InstanceFields))
                {
                    if (!typeof(Delegate).IsAssignableFrom(field.FieldType) && field.FieldType != typeof(Database) &&
                        field.FieldType != typeof(TransactionManager) && field.FieldType != typeof(Dictionary<long, DBObject>))
                    {
                        yield return field;
                    }
                }
            }
        }

        private static string Key(FieldInfo field) => field.DeclaringType.Name + "." + field.Name;

        private static JsonObject EncodeFields(object value, Type type)
        {
            var result = new JsonObject();
            foreach (FieldInfo field in Fields(type))
            {
                result[Key(field)] = Encode(field.GetValue(value), field.FieldType);
            }
            return result;
        }

        private static void DecodeFields(object target, Type type, JsonObject fields, Func<long, ObjectId> resolve)
        {
            foreach (FieldInfo field in Fields(type))
            {
                if (fields.TryGetPropertyValue(Key(field), out JsonNode node))
                {
                    field.SetValue(target, Decode(node, field.FieldType, resolve));
                }
            }
        }

        private static JsonNode Encode(object value, Type declared)
        {
            if (value == null)
            {
                return null;
            }
            Type underlying = Nullable.GetUnderlyingType(declared);
            if (underlying != null)
            {
                declared = underlying;
            }
            Type type = value.GetType();
            if (type != declared)
            {
                return new JsonObject { ["$t"] = type.AssemblyQualifiedName, ["$v"] = Encode(value, type) };
            }
            switch (value)
            {
                case string s:
                    return JsonValue.Create(s);
                case bool b:
                    return JsonValue.Create(b);
                case double d:
                    return double.IsFinite(d) ? JsonValue.Create(d) : JsonValue.Create(d.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                case float f:
                    return JsonValue.Create((double)f);
                case ObjectId id:
                    return JsonValue.Create(id.IsNull ? 0L : id.Handle.Value);
                case Enum e:
                    return JsonValue.Create(Convert.ToInt64(e));
            }
            if (type.IsPrimitive || type == typeof(decimal))
            {
                return JsonValue.Create(Convert.ToDecimal(value));
            }
            if (value is IDictionary dictionary)
            {
                Type[] args = type.GetGenericArguments();
                var pairs = new JsonArray();
                foreach (DictionaryEntry entry in dictionary)
                {
                    pairs.Add(new JsonArray(Encode(entry.Key, args[0]), Encode(entry.Value, args[1])));
                }
                return pairs;
            }
            if (value is IEnumerable items && !(value is string))
            {
                Type element = type.IsArray ? type.GetElementType() : type.GetGenericArguments().FirstOrDefault() ?? typeof(object);
                var array = new JsonArray();
                foreach (object item in items)
                {
                    array.Add(Encode(item, element));
                }
                return array;
            }
            return EncodeFields(value, type);
        }

        private static object Decode(JsonNode node, Type declared, Func<long, ObjectId> resolve)
        {
            if (node == null)
            {
                return declared == typeof(ObjectId) ? ObjectId.Null : null;
            }
            Type underlying = Nullable.GetUnderlyingType(declared);
            if (underlying != null)
            {
                declared = underlying;
            }
            if (node is JsonObject tagged && tagged.ContainsKey("$t"))
            {
                return Decode(tagged["$v"], Type.GetType(tagged["$t"].GetValue<string>(), true), resolve);
            }
            if (declared == typeof(string))
            {
                return node.GetValue<string>();
            }
            if (declared == typeof(bool))
            {
                return node.GetValue<bool>();
            }
            if (declared == typeof(double) || declared == typeof(float))
            {
                double d = node.GetValueKind() == JsonValueKind.String
                    ? double.Parse(node.GetValue<string>(), System.Globalization.CultureInfo.InvariantCulture)
                    : node.GetValue<double>();
                return declared == typeof(float) ? (object)(float)d : d;
            }
            if (declared == typeof(ObjectId))
            {
                long handle = node.GetValue<long>();
                return handle == 0 ? ObjectId.Null : resolve(handle);
            }
            if (declared.IsEnum)
            {
                return Enum.ToObject(declared, node.GetValue<long>());
            }
            if (declared.IsPrimitive || declared == typeof(decimal))
            {
                return Convert.ChangeType(node.GetValue<decimal>(), declared, System.Globalization.CultureInfo.InvariantCulture);
            }
            if (declared.IsArray)
            {
                var items = (JsonArray)node;
                Array array = Array.CreateInstance(declared.GetElementType(), items.Count);
                for (int i = 0; i < items.Count; i++)
                {
                    array.SetValue(Decode(items[i], declared.GetElementType(), resolve), i);
                }
                return array;
            }
            if (typeof(IDictionary).IsAssignableFrom(declared))
            {
                Type[] args = declared.GetGenericArguments();
                var dictionary = (IDictionary)NewCollection(declared);
                foreach (JsonArray pair in (JsonArray)node)
                {
                    dictionary.Add(Decode(pair[0], args[0], resolve), Decode(pair[1], args[1], resolve));
                }
                return dictionary;
            }
            if (typeof(IEnumerable).IsAssignableFrom(declared))
            {
                Type element = declared.GetGenericArguments().FirstOrDefault() ?? typeof(object);
                object collection = NewCollection(declared);
                MethodInfo add = declared.GetMethod("Add", new[] { element });
                foreach (JsonNode item in (JsonArray)node)
                {
                    add.Invoke(collection, new[] { Decode(item, element, resolve) });
                }
                return collection;
            }
            object result = RuntimeHelpers.GetUninitializedObject(declared);
            DecodeFields(result, declared, (JsonObject)node, resolve);
            return result;
        }

        /// <summary>A new collection; symbol names and dictionary keys compare without regard to case, as in AutoCAD.</summary>
        private static object NewCollection(Type type)
        {
            if (type == typeof(SortedList<string, ObjectId>))
            {
                return new SortedList<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
            }
            return Activator.CreateInstance(type);
        }

        private static bool IsValueTuple(Type type) =>
            type.IsGenericType && type.FullName != null && type.FullName.StartsWith("System.ValueTuple`", StringComparison.Ordinal);
    }
}
