/*
 * Draws or refreshes the subtables of one schedule inside a caller's transaction, and handles two
 * IPC callbacks that change drawing data. Draw groups rows by subtable id and builds a request for
 * each. It pairs each subtable id with a table handle taken from earlier schedule records, then
 * updates a table in place, generates a new one (with a UID and schedule record), or erases a
 * table whose subtable has no request. It then saves the drawing data and commits. The IPC
 * handlers find drawing data, change one field, save it under a document lock and call
 * CheckLinkStatus.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Shared.Cad;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using FENVALIN.Controllers;
using FENVALIN.Data;
using FENVALIN.Settings;
using FENVALIN.UI;
using Autodesk.AutoCAD.DatabaseServices;
using FENVALIN.Serialization;
using AutoCADAppServices = Autodesk.AutoCAD.ApplicationServices;
using FENVALIN.Lib;
using Microsoft.Win32;
using static FENVALIN.Lib.DynamicScheduleGen;
using AcRx = Autodesk.AutoCAD.Runtime;


namespace FENVALIN.Commands
{
    public sealed partial class Commands : IDisposable, IExtensionApplication
    {
        private sealed partial class DrawScheduleRequest
        {
            /// <summary>
            /// Returns true on both paths; the caller's transaction is committed here only when
            /// drawing goes ahead.
            /// </summary>
            internal bool Draw(Transaction tr)
            {
                var addedTables = new List<Table>();
                var scheduleReq = e.ScheduleData;
                var scheduleLayerName = settings.LayerSettings.GetScheduleLayer(scheduleReq.Type);
                var defaultScheduleLayerName = settings.LayerSettings.GetDefaultScheduleLayer(scheduleReq.Type);

                // Falls back to the type's default schedule layer name when the configured layer
                // must be created.
                var scheduleLayer = settings.LayerSettings.GetLayerOrCreateDefault(doc, scheduleLayerName, defaultScheduleLayerName, tr);
                if (scheduleLayer.IsLayerLockedOrFrozen(tr))
                {
                    AQDMessageBox.Show("The schedule layer (" + scheduleLayerName + ") is currently locked or frozen.", "Schedule Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    // Returns before any table is touched and without committing, so nothing is
                    // drawn on a locked or frozen layer.
                    return true;
                }

                var localSettings = settings.NewScheduleSettings;
                var typeSettings = localSettings.GetSettings(scheduleReq.Type, doc.IsMetric());

                // Result is keyed by subtable Guid; each entry's rows carry the row values in
                // Item2, which feed the per-subtable request below.
                var rowsBySubtable = localSettings.GetSubTableDataRows(data, typeSettings, scheduleReq.Columns.Select(p => p.OriginalHeader).ToArray(), scheduleReq.Values);

                var requestsBySubtable = new Dictionary<Guid, UtilityScheduleRequestData?>();
                var tableHandlesBySubtable = new Dictionary<Guid, long>();

                // Fallback chain: the first subtable marked as base, else the first non-null
                // subtable, else a newly constructed default.
                var baseSettings = typeSettings.SubtableSettings.Where(p => p.IsBaseTable).DefaultIfEmpty(typeSettings.SubtableSettings.Where(p => p != null).DefaultIfEmpty(new()).First()).First();

                // Lazy query over earlier, non-deleted records of this schedule type; it is
                // enumerated in the loop that fills handles.
                var previous = data.AdvancedScheduleDataDictionary.ReadOnlyDictionary.Where(p => p.Value.ScheduleType == scheduleReq.Type && !p.Value.IsDeleted).Select(p => p.Value);

                foreach (var v in rowsBySubtable)
                {
                    var sub = typeSettings.GetSubtableSettingsOrClone(v.Key);

                    requestsBySubtable.Add(v.Key, GetSettingsAdjustedScheduleData(e, v.Value.Select(p => p.Item2).ToArray(), sub, settings));
                }

                // -1 marks "no existing table" for every subtable that has a request.
                foreach (var v in requestsBySubtable)
                {
                    tableHandlesBySubtable.Add(v.Key, -1);
                }

                // Subtables that only exist in earlier records are added too, so their tables can
                // be erased below; if several records share a subtable id, the last handle read
                // wins.
                foreach (var sd in previous)
                {
                    if (!tableHandlesBySubtable.ContainsKey(sd.SubtableId))
                    {
                        tableHandlesBySubtable.Add(sd.SubtableId, -1);
                    }

                    tableHandlesBySubtable[sd.SubtableId] = sd.Handle;
                }

                // Walks the union of current and earlier subtables: those with a request are
                // drawn, the rest are removed.
                foreach (var v in tableHandlesBySubtable)
                {
                    var req = requestsBySubtable.GetOrDefault(v.Key, null);
                    if (req != null)
                    {
                        var sub = typeSettings.GetSubtableSettingsOrClone(v.Key);

                        var handle = v.Value;
                        // Stays true, so a new table is generated, unless an existing table was
                        // updated in place: no handle, a handle that no longer resolves, a
                        // non-table object, or an update that returned false all need a new table.
                        var needsNewTable = true;

                        if (handle != -1)
                        {
                            var tableId = handle.ToObjectId(doc);
                            if (tableId != ObjectId.Null)
                            {
                                // The object is cast to Table, so a handle now pointing at another
                                // kind of object gives null and a new table is made.
                                var table = tr.GetObject(tableId, OpenMode.ForWrite) as Table;

                                if (table != null && DynamicScheduleGen.UpdateExistingSubtable(false, table, req.Columns, req.Values, data, settings, sub, doc, tr))
                                {
                                    needsNewTable = false;
                                    addedTables.Add(table);
                                }
                            }
                        }

                        if (needsNewTable)
                        {
                            var newTable = DynamicScheduleGen.GenerateTable(scheduleLayer, req, data, settings, sub, doc, tr);

                            if (newTable != null)
                            {
                                addedTables.Add(newTable);
                                var newTableId = newTable.ObjectId;
                                // A null handle from the new table becomes -1, and the UID link
                                // and schedule record are then skipped.
                                handle = newTableId.ToHandle() ?? -1;
                                if (handle != -1)
                                {
                                    var uid = Guid.NewGuid();

                                    // Reopened for write to stamp the UID, then downgraded to read
                                    // once it is set.
                                    var tableForWrite = tr.GetObject(newTableId, OpenMode.ForWrite) as Table;

                                    tableForWrite.SetUID(uid, tr);

                                    tableForWrite.DowngradeOpen();

                                    // Links the UID to the handle so the table can be found again
                                    // by UID.
                                    data.UidToHandleDataDictionary.SetValue(doc, uid, new BRANONOUidLinkData(uid, handle), tr);

                                    // Header row count is 3 when any column has a non-blank group
                                    // header (e.g. columns grouped under one caption), else 2; a
                                    // null request or column list gives 2.
                                    var scheduleRecord = new BRANONOAdvancedScheduleData(handle, sub.ScheduleType, sub.SubtableId, null)
                                    {
                                        NumberOfHeaderRows = req?.Columns?.Any(p => !string.IsNullOrWhiteSpace(p.GroupHeader)) == true ? 3 : 2
                                    };

                                    data.AdvancedScheduleDataDictionary.SetValue(doc, handle, scheduleRecord, tr);
                                }
                            }
                        }
                    }
                    else
                    {
                        if (v.Value != -1)
                        {
                            // Subtable with no request but an earlier table: the table is erased
                            // and its record removed.
                            var staleTableId = v.Value.ToObjectId(doc);

                            try
                            {
                                tr.GetObject(staleTableId, OpenMode.ForWrite).Erase();
                                data.RemoveKey(v.Value);
                            }
                            catch { }
                        }
                    }
                }

                // Saves every change made above (new UID links, schedule records, removed keys)
                // before the commit.
                data.Save(doc, tr, true);

                tr.Commit();
                return true;
            }
        }

        private void ipc_LinkCloudMedia(LinkCloudMediaEventArgs e)
        {
            var data = BRANONODrawingDataController.Instance.GetDrawingDataByProjectId(e.Request.DrawingInfo.ProjectID);
            if (data != null)
            {
                // A missing cloud id counts as Guid.Empty, so linking a drawing that had none
                // counts as a change.
                var previousId = data.BRANONOCloudId ?? Guid.Empty;
                data.BRANONOCloudId = e.Request.DrawingInfo.Bloblink;

                var doc = data.GetDrawing();

                if (doc != null)
                {
                    // Writes the new cloud id into the document and the drawing data in one locked
                    // transaction.
                    doc.LockAndDoTransaction("LinkCloudMedia", tr =>
                    {
                        doc.SetBRANONOCloudID(e.Request.DrawingInfo.Bloblink, tr);
                        var retval = data.Save(doc, tr, false);
                        tr.Commit();
                        return retval;
                    });

                    // A copy is saved only when the cloud id actually changed.
                    if (previousId != e.Request.DrawingInfo.Bloblink)
                    {
                        doc.SaveCopy();
                    }
                }
                // Runs whether or not the drawing is open.
                CheckLinkStatus();
            }
        }

        private void ipc_GetProjectName(ProjectNameEventArgs e)
        {
            var prjId = e.Request.PROJECT_ID;

            // Any exception ends the loop and is swallowed, so later documents are not updated.
            try
            {
                foreach (var doc in Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.OfType<Document>().Where(p => p.__ValidDoc()))
                {

                    var data = BRANONODrawingDataController.Instance.GetDrawingDataByFileName(doc.Name);
                    // Acts only on drawings of the requested project whose stored name differs,
                    // which avoids needless saves.
                    if (data != null && (data?.BRANONOProjectId ?? Guid.Empty) == prjId && data.BRANONOProjectName != e.ProjectInfo.ProjectName)
                    {
                        doc.LockAndDoTransaction(nameof(ipc_GetProjectName), tr =>
                        {
                            // Undo recording is off while the name is saved, so the change is not
                            // added to the drawing's undo history.
                            doc.Database.DisableUndoRecording(true);
                            data.BRANONOProjectName = e.ProjectInfo.ProjectName;
                            data.Save(doc, tr, false);
                            tr.Commit();
                            doc.Database.DisableUndoRecording(false);
                            return true;
                        });

                        CheckLinkStatus();
                    }
                }
            }
            catch
            {
            }
        }

    }
}
