using Autodesk.AutoCAD.ApplicationServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.DatabaseServices;
using FENVALIN.Data;
using FENVALIN.Lib;
using FENVALIN.Serialization;
using FENVALIN.Settings;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace FENVALIN.Controllers
{
    /// <summary>
    /// Holds the drawing data and settings of every open drawing, keyed by the drawing id stored
    /// in the drawing, and loads them when a drawing is opened.
    /// </summary>
    public class BRANONODrawingDataController
    {
        /// <summary>
        /// The drawing version this program writes; older drawings are converted on opening.
        /// </summary>
        internal const byte DRAWING_VERSION = 7;

        private BRANONODrawingDataController() { }

        public static BRANONODrawingDataController Instance { get; } = new BRANONODrawingDataController();

        public static DrawingStore<BRANONODrawingData> DrawingData { get; } = new DrawingStore<BRANONODrawingData>();

        public static DrawingStore<BRANONODrawingSettings> SettingsData { get; } = new DrawingStore<BRANONODrawingSettings>();

        public bool HasKey(Guid drawingId) => DrawingData[drawingId] != null;

        public void Remove(Guid drawingId)
        {
            DrawingData.Remove(drawingId);
            SettingsData.Remove(drawingId);
        }

        /// <summary>
        /// Registers the drawing's data and settings under its id, then loads them from the
        /// drawing, converting or creating them where needed. Settings go first, as upgrading
        /// the data reads them. A drawing older than this program's version (a new one has none)
        /// is then written back in the current format and given the current version, so the
        /// next opening loads it. The progress window is not used: the caller reports progress.
        /// </summary>
        /// <returns>whether the drawing data, and the settings, loaded</returns>
        public Tuple<bool, bool> Init(Document doc, Guid drawingId, bool hasSettingsAlready, BRANONODrawingData dd, BRANONODrawingSettings ds, Transaction tr, object progressWindow)
        {
            DrawingData[drawingId] = dd;
            SettingsData[drawingId] = ds;

            var needsUpgrade = doc.GetBRANONODrawingVersion(tr) < DRAWING_VERSION;

            var settingsResult = ds.Init(doc, drawingId, hasSettingsAlready, tr);
            foreach (var message in settingsResult.Item2)
            {
                DebugAQDLogging.Instance.Log($"Init {doc.Name}: {message}");
            }

            var dataResult = dd.Init(doc, drawingId, hasSettingsAlready, tr);

            if (needsUpgrade && settingsResult.Item1 && dataResult.Item1)
            {
                ds.Save(doc, tr, true);
                dd.Save(doc, tr, true);
                doc.SetBRANONODrawingVersion(tr, DRAWING_VERSION);
            }

            return new Tuple<bool, bool>(dataResult.Item1, settingsResult.Item1);
        }

        public BRANONODrawingData GetDrawingDataByProjectId(Guid projectId)
        {
            return DrawingData.Values.FirstOrDefault(p => p.BRANONOProjectId == projectId);
        }

        public BRANONODrawingData GetDrawingDataByCloudId(Guid cloudId)
        {
            return DrawingData.Values.FirstOrDefault(p => p.BRANONOCloudId == cloudId);
        }

        public BRANONODrawingData GetDrawingDataByFileName(string fileName)
        {
            return DrawingData.Values.FirstOrDefault(p => string.Equals(p.FileName, fileName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A copy of the project data that a block of the active drawing takes into the new block
        /// named blockName: its own, or that of the nested item it is. Null when it has none.
        /// </summary>
        public BRANONOProjectData GetNestedProject(string blockName, long handle)
        {
            var source = GetDrawingDataByFileName(Application.DocumentManager.MdiActiveDocument?.Name)?.GetProjectOrNestedProjectData(handle);
            if (source == null)
                return null;

            var copy = new BRANONOProjectData();
            copy.Clone(source);
            return copy;
        }

        /// <summary>
        /// The data or settings of each open drawing. Reading an unknown id gives null.
        /// </summary>
        public class DrawingStore<T> where T : DrawingDataBase
        {
            private readonly ConcurrentDictionary<Guid, T> __store = new ConcurrentDictionary<Guid, T>();

            public T this[Guid drawingId]
            {
                get => __store.TryGetValue(drawingId, out var value) ? value : null;
                set => __store[drawingId] = value;
            }

            public IEnumerable<T> Values => __store.Values;

            public void Remove(Guid drawingId) => __store.TryRemove(drawingId, out _);
        }
    }
}
