/*
 * Keeps the add-in data for one AutoCAD document: a set of keyed stores, most indexed by an
 * entity's handle and some by a Guid, plus a few document-level ids and flags. Init must run
 * first. It fills the stores from the document along one of three paths: converting old data,
 * upgrading schedule data, or a full load followed by UID and handle repair. Later calls read and
 * change the stores in memory, copy data between handles when entities are duplicated, and
 * soft-remove, hard-remove or restore everything tied to a handle. Save writes every store and the
 * document-level values back through the caller's transaction, and GetBytes and FromBytes carry
 * the whole object as compressed XML.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using FENVALIN.Conversion.Lib;
using FENVALIN.Controllers;
using FENVALIN.Lib;
using FENVALIN.Serialization;
using FENVALIN.Settings;
using Shared.Cad;
using System.Collections.Generic;
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace FENVALIN.Data
{
    /// <summary>
    /// Each store entry carries the drawing id and file name it belongs to, which is why the copy
    /// and clone paths below reset both to this object's BRANONODrawingId and FileName.
    /// </summary>
    public class BRANONODrawingData : DrawingDataBase
    {
        // old properties used to store libary info need to be kept for legacy 
        // the method here ensures that there is a new blank one created

        #region Public Properties

        public bool AreAny3dBlocksHidden { get; set; }
        /// <summary>
        /// Read from the document only in Init's full-load branch, and written back to the document
        /// at the start of Save.
        /// </summary>
        public bool Is3dLayerVisible { get; set; }
        /// <summary>
        /// Null means the drawing has no project. A copy from another drawing counts as linked only
        /// when its project id equals this value, as worked out in
        /// HandleItemCopiedFromAnotherDrawing.
        /// </summary>
        public Guid? BRANONOProjectId { get; set; }
        /// <summary>
        /// Read from the document in Init's upgrade and full-load branches, and written back by
        /// Save or SetCloudId.
        /// </summary>
        public Guid? BRANONOCloudId { get; set; }
        public bool? UpdateScheduleWhenColumnsAdded { get; set; }
        /// <summary>
        /// Created in Init from the drawing id and document name before any branch runs, so both
        /// load branches can call Load on it. The null checks in Save and the layer toggle methods
        /// cover an instance on which Init never ran.
        /// </summary>
        public BRANONOPlanVisibilityState PlanVisibility { get; set; }

        // This creates a new one incase the old one never existed in the file
        // still need to keep old ones for legacy saving
        public BRANONODictionary<long, BRANONODynamicPropertiesData> DynamicDataDictionary { get; set; }
            = new BRANONODictionary<long, BRANONODynamicPropertiesData>("AQSL-AQXDYNAMICPROPERTIESDATA");
        /// <summary>
        /// Each store is created with a fixed key string, and no two stores share a key. A drawing
        /// that never held a given store therefore still gets an empty one to load into and save.
        /// </summary>
        public BRANONODictionary<long, AQXMLeaderData> MLeaderDataDictionary { get; set; }
            = new BRANONODictionary<long, AQXMLeaderData>("AQSL-AQXMLEADERDATA");
        /// <summary>
        /// Auto-tag leaders and custom-tag leaders live in separate stores. IsAutoTagHandle and
        /// IsCustomTagHandle tell them apart only by which store holds the handle.
        /// </summary>
        public BRANONODictionary<long, AQXMLeaderData> CustomTagMLeaderDataDictionary { get; set; }
            = new BRANONODictionary<long, AQXMLeaderData>("AQSL-AQXCUSTOMTAGMLEADERDATA");

        /// <summary>
        /// Project data for blocks. GetProjectData looks here first and falls back to the
        /// custom-tag project store for the same handle.
        /// </summary>
        public BRANONODictionary<long, BRANONOProjectData> ProjectDataDictionary { get; set; }
            = new BRANONODictionary<long, BRANONOProjectData>("AQSL-AQXPROJECTDATA");
        public BRANONODictionary<long, BRANONOProjectData> CustomTagProjectDataDictionary { get; set; }
            = new BRANONODictionary<long, BRANONOProjectData>("AQSL-AQXCUSTOMTAGPROJECTDATA");
        
        /// <summary>
        /// Schedule data. Init's schedule-upgrade branch derives one advanced schedule entry from
        /// each entry here, under the same handle.
        /// </summary>
        public BRANONODictionary<long, BRANONOScheduleData> ScheduleDataDictionary { get; set; }
            = new BRANONODictionary<long, BRANONOScheduleData>("AQSL-AQXSCHEDULEDATA");
        /// <summary>
        /// Each symbol link points from a symbol's handle to the block it belongs to through
        /// LinkedBlockHandle; UpdateUnmatchedSymbols fills in blank connection types.
        /// </summary>
        public BRANONODictionary<long, BRANONOSymbolLinkData> SymbolLinkDataDictionary { get; set; }
            = new BRANONODictionary<long, BRANONOSymbolLinkData>("AQSL-AQXSYMBOLLINKDATA");
        public BRANONODictionary<long, BRANONOBlockData> BlockDataDictionary { get; set; }
            = new BRANONODictionary<long, BRANONOBlockData>("AQSL-AQXBLOCKDATA");
        /// <summary>
        /// Each link holds a list of handles and a link type, so one entry maps either a block to
        /// its leaders or a leader to its blocks. GetLinkedBlocksOrLeaders only returns an entry
        /// when its type matches the type asked for.
        /// </summary>
        public BRANONODictionary<long, BRANONOBlockLeaderLink> BlockLeaderLinkDataDictionary { get; set; }
            = new BRANONODictionary<long, BRANONOBlockLeaderLink>("AQSL-BLOCKLEADERLINKDATA");
        /// <summary>
        /// Keyed by UID rather than by handle; each value names the handle that currently carries
        /// that UID. CheckUidConsistency repairs it when a UID moves to a new handle or several
        /// entities share one UID.
        /// </summary>
        public BRANONODictionary<Guid,BRANONOUidLinkData> UidToHandleDataDictionary { get; set; }
            = new BRANONODictionary<Guid, BRANONOUidLinkData>("AQSL-UIDTOHANDLE");
        public BRANONODictionary<long,BRANONOAdvancedScheduleData> AdvancedScheduleDataDictionary { get; set; }
                            = new BRANONODictionary<long, BRANONOAdvancedScheduleData>("AQSL-AQXADVANCEDSCHEDULEDATA");
        /// <summary>
        /// Keyed by subtable id; each value holds the pinned rows of one subtable, changed through
        /// AddPinnedRow and RemovePinnedRow.
        /// </summary>
        public BRANONODictionary<Guid, BRANONOPinnedRowsData> PinnedRowDataDictionary { get; set; }
                = new BRANONODictionary<Guid, BRANONOPinnedRowsData>("AQSL-AQXPINNEDROWDATA");

        public BRANONODictionary<long, BRANONOBlockLeaderLink> CustomTagLeaderLinkDataDictionary { get; set; }
            = new BRANONODictionary<long, BRANONOBlockLeaderLink>("AQSL-CUSTOMLEADERLINKDATA");
        /// <summary>
        /// An inserted symbol may name a ProjectDataHandle. Removing or restoring that handle also
        /// removes or restores the symbols that name it.
        /// </summary>
        public BRANONODictionary<long,BRANONOSymbolInsertData> InsertedSymbolDataDictionary { get; set; }
            = new BRANONODictionary<long, BRANONOSymbolInsertData>("AQSL-INSERTEDSYMBOLDATA");
        public BRANONODictionary<long,BRANONOAdvancedTagData> AdvancedTagDataDictionary { get; set; }
            = new BRANONODictionary<long, BRANONOAdvancedTagData>("AQSL-ADVANCEDTAGDATA");
        /// <summary>
        /// Description links come in pairs: the entry under one handle names the other in
        /// LinkedHandle, and the other names it back. Removal, restore and copying therefore treat
        /// both entries together.
        /// </summary>
        public BRANONODictionary<long, AQXMLeaderToDescriptionLinkData> MLeaderToDescriptionLinkDictionary { get; set; }
            = new BRANONODictionary<long, AQXMLeaderToDescriptionLinkData>("AQSL-MLEADERTODESCRIPTIONLINK");
        public BRANONODictionary<Guid,BRANONOProductDescriptionData> ProductDescriptionDictionary { get; set; }
            = new BRANONODictionary<Guid, BRANONOProductDescriptionData>("AQSL-PRODUCTDESCRIPTIONLINK");
        /// <summary>
        /// Entries link a 3D block, keyed by its own handle, to a plan block through
        /// LinkedPlanHandle.
        /// </summary>
        public BRANONODictionary<long,BRANONO3dBlockLink> Linked3dBlocksDictionary { get; set; }
            = new BRANONODictionary<long, BRANONO3dBlockLink>("AQSL-LINKED3DBLOCKDATA");

        /// <summary>
        /// Keyed by UID. Each entry records the handle that UID sits on and the Guid of its block
        /// definition, as filled in by ConvertToNestedBlocks.
        /// </summary>
        public BRANONODictionary<Guid,AQXV2UidLinkData> V2UidDataDictionary { get; set; }
            = new BRANONODictionary<Guid, AQXV2UidLinkData>("AQSL-NESTEDBLOCKUID");
        /// <summary>
        /// Keyed by the handle of a block reference that holds nested references. Each value keeps
        /// copies of the nested items' project and block data and, for dynamic blocks, which items
        /// each visibility state shows.
        /// </summary>
        public BRANONODictionary<long, BRANONONestedBlockData> NestedBlocksDictionary { get; set; }
            = new BRANONODictionary<long, BRANONONestedBlockData>("AQSL-NESTEDBLOCKDATA");

        public string BRANONOProjectName { get; set; } = string.Empty;

        /// <summary>
        /// Reset by ipc_ActivateDrawing (Commands.ProjectHandlers.cs) for a project-id request; nothing reads it.
        /// </summary>
        [XmlIgnore]
        public bool IsInitialized { get; set; }

        #endregion

        #region Public Methods

        #region Ctor

#pragma warning disable CS8618
        /// <summary>
        /// XmlSerializer, used by GetBytes and FromBytes, needs this public parameterless
        /// constructor. The stores are filled by their property initializers, not here.
        /// </summary>
        public BRANONODrawingData()
        {
        }
#pragma warning restore CS8618
        #endregion

        /// <summary>
        /// Sets up this object for the document and fills the stores along one of three exclusive
        /// paths. The returned flag is true only if every load, conversion and UID check folded
        /// into it reported success. CheckHandleConsistency runs after all three paths, but its
        /// result is not part of the flag.
        /// </summary>
        public Tuple<bool, List<string>> Init(Document doc, Guid drawingId, bool hasSettingsAlready, Transaction tr)
        {
            var isOk = false;
            var listOfLoadingErrors = new List<string>();

            // The drawing id and file name go in first because later steps copy them into every
            // new entry they create.
            BRANONODrawingId = drawingId;
            // do this early
            PlanVisibility = new BRANONOPlanVisibilityState(drawingId, doc.Name);
            FileName = doc.Name;
            // Resets the document's setting for updating schedules when columns are added, passing
            // null, on every Init.
            doc.SetUpdateScheduleWhenColumnsAdded(null, tr);

            // Keeps FileName in step with the path the database is saved to; see
            // Database_BeginSave.
            doc.Database.BeginSave += Database_BeginSave;

            // Conversion takes precedence over both other paths. When it runs, none of the stores
            // are loaded here, and its result alone becomes the flag.
            if (doc.NeedsConversion(tr))
            {
                isOk = FENVALIN.Conversion.Lib.ConversionLib.ConvertDocData(this, doc, tr, drawingId);
            }
            else if (doc.NeedsScheduleUpgrade(tr))
            {
                // The upgrade path loads only the older stores. The 3D layer flag and the newer
                // stores are not read on this path.
                BRANONOProjectId = doc.GetBRANONOProjectID(tr);
                BRANONOCloudId = doc.GetBRANONOCloudID(tr);
                BRANONOProjectName = doc.GetBRANONOProjectName(tr);

                // load dbs
                isOk = DynamicDataDictionary.Load(doc, tr);
                // Compound &= on bool evaluates every Load even after one fails, so a bad store
                // does not stop the rest from loading; the flag simply ends up false.
                isOk &= MLeaderDataDictionary.Load(doc, tr);
                isOk &= CustomTagMLeaderDataDictionary.Load(doc, tr);
                isOk &= ProjectDataDictionary.Load(doc, tr);
                isOk &= CustomTagProjectDataDictionary.Load(doc, tr);
                isOk &= ScheduleDataDictionary.Load(doc, tr);
                isOk &= SymbolLinkDataDictionary.Load(doc, tr);
                isOk &= BlockDataDictionary.Load(doc, tr);
                isOk &= BlockLeaderLinkDataDictionary.Load(doc, tr);
                isOk &= UidToHandleDataDictionary.Load(doc, tr);
                PlanVisibility.Load(doc, tr);

                // This branch never loads PinnedRowDataDictionary; it is replaced by an empty
                // instance under its storage key, so no pinned rows survive the schedule upgrade.
                PinnedRowDataDictionary = new BRANONODictionary<Guid, BRANONOPinnedRowsData>("AQSL-AQXPINNEDROWDATA");

                // create a new advanced table for all the tables
                var branonoSettings = BRANONODrawingDataController.SettingsData[drawingId].NewScheduleSettings;

                // One advanced schedule entry is built for each loaded schedule entry. It copies
                // the schedule's identity fields and header row count and picks a subtable.
                var advanced = new List<BRANONOAdvancedScheduleData>();
                foreach (var s in ScheduleDataDictionary.ReadOnlyDictionary)
                {
                    var scheduleData = s.Value;
                    // Subtables come from the drawing's new-schedule settings for the schedule
                    // type and unit system. When those give none, the defaults for the same type
                    // and units are tried.
                    var settings = branonoSettings.GetSettings(scheduleData.ScheduleType, doc.IsMetric()).SubtableSettings;
                    if (!settings.Any())
                        settings = branonoSettings.GetDefault(scheduleData.ScheduleType, doc.IsMetric()).SubtableSettings;

                    // SubtableId is the first subtable id found. If both settings lists are empty,
                    // the default key for the schedule type is used instead.
                    advanced.Add(new BRANONOAdvancedScheduleData
                    {
                        BRANONODrawingId = scheduleData.BRANONODrawingId,
                        FileName = scheduleData.FileName,
                        Handle = scheduleData.Handle,
                        ScheduleType = scheduleData.ScheduleType,
                        NumberOfHeaderRows = scheduleData.NumberOfHeaderRows,
                        SubtableId = settings.Select(p => p.SubtableId).DefaultIfEmpty(DEFAULT_KEYS.Instance.GetKey(scheduleData.ScheduleType, true)).First(),

                    });
                }

                foreach (var ad in advanced)
                {
                    // Entries are written under the schedule's own handle, so after the upgrade
                    // the advanced store has an entry for each schedule handle.
                    AdvancedScheduleDataDictionary.SetValue(doc, ad.Handle, ad,tr);
                }

                // UID repair runs on the upgraded data; the nested-block conversion is not part of
                // this path.
                isOk &= CheckUidConsistency(doc, tr);
            }
            else 
            {
                // init ids and names
                BRANONOProjectId = doc.GetBRANONOProjectID(tr);
                BRANONOCloudId = doc.GetBRANONOCloudID(tr);
                BRANONOProjectName = doc.GetBRANONOProjectName(tr);
                // Only this branch reads the 3D layer flag from the document.
                Is3dLayerVisible = doc.GetIs3DLayerActive(tr);

                // load dbs
                isOk = DynamicDataDictionary.Load(doc, tr);
                isOk &= MLeaderDataDictionary.Load(doc, tr);
                isOk &= CustomTagMLeaderDataDictionary.Load(doc, tr);
                isOk &= ProjectDataDictionary.Load(doc, tr);
                isOk &= CustomTagProjectDataDictionary.Load(doc, tr);
                isOk &= ScheduleDataDictionary.Load(doc, tr);
                isOk &= SymbolLinkDataDictionary.Load(doc, tr);
                isOk &= BlockDataDictionary.Load(doc, tr);
                isOk &= BlockLeaderLinkDataDictionary.Load(doc, tr);
                isOk &= UidToHandleDataDictionary.Load(doc, tr);
                isOk &= PlanVisibility.Load(doc, tr);
                isOk &= PinnedRowDataDictionary.Load(doc, tr);
                isOk &= AdvancedScheduleDataDictionary.Load(doc, tr);
                isOk &= InsertedSymbolDataDictionary.Load(doc, tr);
                isOk &= AdvancedTagDataDictionary.Load(doc, tr);
                isOk &= MLeaderToDescriptionLinkDictionary.Load(doc, tr);
                isOk &= CustomTagLeaderLinkDataDictionary.Load(doc, tr);
                isOk &= ProductDescriptionDictionary.Load(doc, tr);
                isOk &= Linked3dBlocksDictionary.Load(doc, tr);

                // True as soon as one linked 3D block entry has Is3dBlockVisible set to false.
                // With no entries it is false.
                AreAny3dBlocksHidden = Linked3dBlocksDictionary.ReadOnlyDictionary.Any(p => p.Value.Is3dBlockVisible == false);

                // check if nested block data need upgrading
                if (doc.NeedsNestedBlockDictionaryUpgrade(tr))
                {
                    // Drawings not yet upgraded get their nested-block data built from model
                    // space. That conversion writes V2UidDataDictionary and NestedBlocksDictionary
                    // itself, so neither is loaded in this case, and the UID check is skipped.
                    isOk &= ConvertToNestedBlocks(doc, tr);
                }
                else  // dictionary created already so just load them
                {
                    // Drawings already upgraded load both nested stores instead and then have
                    // their UIDs checked.
                    isOk &= V2UidDataDictionary.Load(doc, tr);
                    isOk &= NestedBlocksDictionary.Load(doc, tr);

                    // more checks
                    isOk &= CheckUidConsistency(doc, tr);
                }
            }

            // Runs on every path; whatever it returns, the flag from above is returned unchanged.
            CheckHandleConsistency(doc, tr);

            return new Tuple<bool, List<string>>(isOk, listOfLoadingErrors);
        }

        /// <summary>
        /// Removes the data of handles that no longer resolve to live entities, then strips
        /// advanced-tag connections that point at those handles or at -1. Returns true when the
        /// pass completes and false if anything throws. Removals made before an exception stay in
        /// place.
        /// </summary>
        public bool CheckHandleConsistency(Document doc, Transaction tr)
        {
            var succeeded = false;
                       
            try
            {
                // ToList fixes the set of missing handles before RemoveKey changes the stores. The
                // list is also reused below, with -1 added.
                var missingHandles = GetMissingHandles(doc).ToList();
                foreach (var missing in missingHandles)
                {
                    RemoveKey(missing);
                }

                // add the -1 handle of a non-existent block for removal
                missingHandles.Add(-1);
                // check the advanced dict for links to connections that no longer exist
                foreach (var adv in AdvancedTagDataDictionary.ReadOnlyDictionary.Keys)
                {
                    // -1 is the SymbolHandle that CopyFromOneHandleToAnother gives to copied
                    // connections, so those are cleared here along with connections to erased
                    // handles.
                    var advData = AdvancedTagDataDictionary[adv];
                    // The join yields each connection whose SymbolHandle is in the missing list.
                    // Example: connections pointing at 500, 812 and -1, with only 812 missing,
                    // yield the 812 and -1 connections.
                    var toRemove = advData.ConnectionSettings.Join(missingHandles, a => a.SymbolHandle, b => b, (a, b) =>  a);
                    if(toRemove.Any())
                    {
                        // ToList materializes the join first. Removing from ConnectionSettings
                        // while the lazy join is still walking it would break the enumeration.
                        foreach(var rem in toRemove.ToList())
                        {
                            advData.ConnectionSettings.Remove(rem);
                        }
                        // The tag data is written back only when at least one connection was
                        // removed.
                        AdvancedTagDataDictionary.SetValue(doc, adv, advData, tr);
                    }

                }

                // The purge succeeded once it finishes without an exception, even if nothing was
                // removed. Any exception is swallowed and the method returns false.
                succeeded = true;
            }
            catch
            {

            }

            return succeeded;
        }

        /// <summary>
        /// Builds V2 UID links and nested-block data for every block reference in model space.
        /// References that hold UID-bearing nested references get a UID, and each block definition
        /// used gets a Guid. Returns false if any step throws; entries written before the exception
        /// are not undone here.
        /// </summary>
        public bool ConvertToNestedBlocks(Document doc, Transaction tr)
        {
            var retval = true;
            try
            {
                // Caches each definition's Guid by BlockTableRecord id, so each definition is
                // opened and read at most once.
                var blockDefCache = new Dictionary<ObjectId, Guid>();
                // Only model-space references are visited; references elsewhere get no nested data
                // from this pass.
                var blockrefs = doc.Database.GetModelSpaceEntities(tr)
                    .OfType<BlockReference>();

                // using def id for the key to the dictionary
                var definitions = doc.Database.GetBlockTable(tr).GetRecords(tr).ToDictionary(k => k.Id, v => v);

                // Returns the Guid stored on the definition, creating and storing a new one when
                // it is Guid.Empty. The record is opened for write because of that possible store.
                Guid getBlockDefId(ObjectId btrId)
                {
                    if (!blockDefCache.ContainsKey(btrId))
                    {
                        var btr = tr.GetObject(btrId, OpenMode.ForWrite) as BlockTableRecord;
                        var id = btr.GetNestedBlockDefinitionId(tr);
                        if(id == Guid.Empty)
                        {
                            id = Guid.NewGuid();
                            btr.SetNestedBlockDefinitionId(id, tr);
                        }
                        blockDefCache[btrId] = id;
                    }
                    return blockDefCache[btrId];
                }

                // Builds one nested item for each UID that resolves. A UID whose link leads to a
                // handle with project data yields a fresh item from CreateNestedItem, which flags
                // that top-level data deleted. Otherwise the item stored earlier under the same
                // BlockUid is reused, and a UID with neither is dropped.
                List<BRANONONestedItemData> GetNestedItems(IEnumerable<Guid> uids, ref List<BRANONONestedItemData> subs)
                {
                    var items = new List<BRANONONestedItemData>();
                    long handle = -1;
                    foreach (var uid in uids)
                    {
                        BRANONONestedItemData item = null;
                        if (UidToHandleDataDictionary.HasKey(uid))
                        {
                            handle = UidToHandleDataDictionary[uid].Handle;
                            var pd = GetProjectData(handle);
                            if (pd != null)
                            {
                                item = CreateNestedItem(uid, pd, BlockDataDictionary.GetOrDefault(handle, null));
                            }
                        }

                        // fall back to the previously stored item
                        if (item == null)
                        {
                            // subs holds the nested items previously stored for the parent block.
                            // This lets existing nested data survive for sub-references whose own
                            // top-level data is gone.
                            item = subs?.Where(p => p.BlockUid == uid).DefaultIfEmpty(null).First();
                        }

                        if (item != null)
                            items.Add(item);
                    }
                    return items;
                }

                foreach (var br in blockrefs)
                {
                    // Guid.Empty means the reference carries no UID. subReferences below is a
                    // deferred query, so each Any or Select on it walks the nested references
                    // again.
                    var blockUid = br.GetUID(tr);

                    // does this reference contain references?
                    var subReferences = br.GetNestedBlocks(tr)
                        .Select(p => new { BlockRef = p, Uid = p.GetUID(tr)})
                        .Where(p => p.Uid != Guid.Empty);

                    // set uid if has reference(s) or will have reference(s)
                    // check if blockref contains r uid
                    if (blockUid == Guid.Empty && subReferences.Any())
                    {
                        // A reference without a UID gets one only when it holds at least one
                        // nested reference with a UID, so plain blocks are left alone.
                        blockUid = Guid.NewGuid();
                        UidToHandleDataDictionary.SetValue(doc, blockUid, 
                            new BRANONOUidLinkData(blockUid, br.Handle.Value), tr);

                        // The reference comes from the model-space query open for read, so it is
                        // upgraded for the write and downgraded again afterwards.
                        br.UpgradeOpen();
                        br.SetUID(blockUid, tr);
                        br.DowngradeOpen();
                    }

                    if (blockUid != Guid.Empty)
                    {
                        #region Dynamic Props
                        // Dynamic properties are captured for every UID-bearing dynamic reference,
                        // replacing any stored values for its handle.
                        if (br.IsDynamicBlock)
                        {
                            var dynProps = new BRANONODynamicPropertiesData(
                                br.ObjectId, br.GetNonAutodeskDynamicProps(tr)
                                );
                            DynamicDataDictionary.SetValue(doc, br.Handle.Value, dynProps, tr);
                        }
                        #endregion
                        // Dynamic references are keyed by their dynamic block definition rather
                        // than the anonymous record they currently use. All variants of one
                        // dynamic block therefore share one definition Guid.
                        var def = getBlockDefId(br.IsDynamicBlock ? br.DynamicBlockTableRecord : br.BlockTableRecord);

                        // Every UID-bearing reference gets a V2 link, whether or not it holds
                        // nested references.
                        var nestedBlockV2 = new AQXV2UidLinkData(br.Handle.Value, blockUid, def);
                        V2UidDataDictionary.SetValue(doc, blockUid, nestedBlockV2, tr);

                        // The old nested items are read before SetValue below replaces the entry,
                        // so GetNestedItems can fall back to them.
                        if (subReferences.Any())
                        {
                            // before clearing out grab the old stuff info in case needed to migrate
                            var oldSubs = NestedBlocksDictionary.GetOrDefault(br.Handle.Value, null)?.NestedProjectData
                                ?? new List<BRANONONestedItemData>();

                            var nestedBlock = new BRANONONestedBlockData
                            {
                                IsDynamic = br.IsDynamicBlock,
                                BRANONODrawingId = BRANONODrawingId,
                                BlockDefinitionUid = def,
                                FileName = FileName,
                            };

                            // When a dynamic block has visibility states that show nested blocks,
                            // items come from every UID visible in any state, and each state's UID
                            // list is kept. Otherwise items come straight from the nested
                            // references.
                            var hasVisibilityStates = false;
                            if (nestedBlock.IsDynamic)
                            {
                                // get visibility properties
                                var visibleProps = br.GetVisibleNestedBlocksForVisibilityState(tr);
                                if (visibleProps != null && visibleProps.Any())
                                {
                                    // The visibility parameter is taken as the first dynamic
                                    // property whose PropertyTypeCode is 5. When none matches,
                                    // VisibilityStateProperty is not set.
                                    var visProp = br.DynamicBlockReferencePropertyCollection
                                        .OfType<DynamicBlockReferenceProperty>()
                                        .Where(p => p.PropertyTypeCode == 5)
                                        .DefaultIfEmpty(null)
                                        .First();

                                    if(visProp != null)
                                    {
                                        nestedBlock.VisibilityStateProperty = visProp.PropertyName;
                                    }
                                    

                                    // Distinct collapses UIDs visible in several states, so each
                                    // nested item is built once. Example: states A {u1, u2} and B
                                    // {u2, u3} give items for u1, u2 and u3.
                                    var s = visibleProps.SelectMany(p => p.Value).Distinct();
                                    nestedBlock.NestedProjectData = GetNestedItems(s, ref oldSubs);

                                    // Each state keeps its raw UID list. GetDrawingDetails later
                                    // joins these lists against the items' BlockUid.
                                    nestedBlock.VisibilityStates = visibleProps.Select(p => new BRANONOVisibilityProjectStateData
                                    {
                                        VisibilityStateName = p.Key,
                                        VisibleProjectDataUids = p.Value
                                    }).ToList();

                                    hasVisibilityStates = true;
                                }
                            }

                            if (!hasVisibilityStates)
                                nestedBlock.NestedProjectData = GetNestedItems(subReferences.Select(p => p.Uid), ref oldSubs);

                            // Stored under the parent reference's handle, replacing any earlier
                            // entry for it.
                            NestedBlocksDictionary.SetValue(doc, br.Handle.Value, nestedBlock, tr);
                        }
                    }
                }
            }
            catch
            {
                retval = false;
            }

            return retval;
        }

        /// <summary>
        /// Checks the consistency of UIDs between the drawing data and UID to handle data dictionaries
        /// Also upgrades from block handle UIDs to unique block UIDs
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="tr"></param>
        /// <returns></returns>
        public bool CheckUidConsistency(Document doc, Transaction tr)
        {
            // Collects which live block references and multileaders carry each UID, then repairs
            // the UID store. A UID on several entities is split so that each copy gets its own UID
            // and data. A UID on one entity whose link names another handle has its data and link
            // moved. Any exception makes the result false; repairs already made remain.
            var isOk = true;
            try
            {
                #region UID to Handle Dictionary Consistency
                var blocks = doc.GetBlockReferences(tr);
                var mleaders = doc.GetMLeaders(tr);

                var UidHandlesDictionary = new Dictionary<Guid, List<long>>();

                // Groups handles by UID. Entities whose ObjectId gives no handle arrive as -1 and
                // are skipped.
                void addToDictionary(Guid uid, long handle)
                {
                    // skip if no handle
                    if (handle == -1)
                        return;

                    if (!UidHandlesDictionary.ContainsKey(uid))
                    {
                        UidHandlesDictionary.Add(uid, new List<long>());
                    }

                    UidHandlesDictionary[uid].Add(handle);
                }

                foreach (var br in blocks)
                {
                    var uid = br.GetUID(tr);
                    if (uid != Guid.Empty)
                        addToDictionary(uid, br.ObjectId.ToHandle() ?? -1);
                }

                foreach (var ml in mleaders)
                {
                    var uid = ml.GetUID(tr);
                    if (uid != Guid.Empty)
                        addToDictionary(uid, ml.ObjectId.ToHandle() ?? -1);
                }

                foreach (var pair in UidHandlesDictionary)
                {
                    var pairUid = pair.Key;
                    var handlesForCount = pair.Value;
                    var storedLink = UidToHandleDataDictionary.GetOrDefault(pairUid, null);

                    // if count is != 1 then the mleader was copied, dxf import etc
                    if (handlesForCount.Count > 1)
                    {
                        // Duplicates are resolved only when the UID has a stored link with a
                        // positive handle; otherwise all copies keep sharing the UID.
                        if (storedLink != null && storedLink.Handle > 0)
                        {
                            // The data to copy comes from the stored handle if any store has
                            // entries for it, else from the first sharing handle that does. With
                            // no such handle nothing is copied, but the UIDs are still split.
                            var storedHandle = storedLink.Handle;
                            // need to determine which of the guids is the one to keep
                            var originalHandle = AnyDictionaryHasHandle(storedHandle)? storedHandle : -1;
                            int i = 0;
                            while(originalHandle == -1 && i < handlesForCount.Count)
                            {
                                // look
                                if (AnyDictionaryHasHandle(handlesForCount[i]))
                                {
                                    originalHandle = handlesForCount[i];
                                }
                                i++;
                            }
                                
                            // now loop through the list of multiples and assign a new guid to
                            // each other handle; the handle the stored link names keeps the stored one

                            foreach (var handle in handlesForCount)
                            {
                                // CopyFromOneHandleToAnother only fills stores the target lacks,
                                // so a copy that already has its own data keeps it.
                                if (originalHandle != -1 && originalHandle != handle)
                                {
                                    // copy the thing over
                                    CopyFromOneHandleToAnother(originalHandle, handle, doc, tr);
                                }

                                // the handle the stored link names keeps the stored uid
                                if (handle == storedHandle)
                                    continue;

                                // blocks and leaders both carry uids
                                var copiedRef = tr.GetObject(handle.ToObjectId(doc), OpenMode.ForRead);

                                // create new one for the handle
                                var newUid = Guid.NewGuid();
                                // Worked case: UID U sits on handles 100 and 205, its link names
                                // 100, and 100 has data. Handle 205 receives a copy of 100's data,
                                // a new UID and a new link, while 100 keeps U. If the linked
                                // handle were not among the sharers, every sharer would get a new
                                // UID.
                                var newlink = new BRANONOUidLinkData(newUid, handle);
                                UidToHandleDataDictionary.SetValue(doc, newUid, newlink, tr);
                                // Opened for read above, so it is upgraded for SetUID and
                                // downgraded afterwards.
                                copiedRef.UpgradeOpen();
                                copiedRef.SetUID(newUid, tr);
                                copiedRef.DowngradeOpen();
                            }

                        }
                    }
                    else if (handlesForCount.Count == 1)
                    {
                        #region Check for handle existence
                        var handleForCount = handlesForCount.First();

                        // A missing link compares as -2 and enters this block, but the inner test
                        // needs a stored link. Only a link that points at a different handle is
                        // repaired.
                        if ((storedLink?.Handle ?? -2) != handleForCount)
                        {
                            // block handle doesn't match
                            // need to update the uid link to point to the new block handle

                            // this is to catch situations where uids were automatically added
                            // and not foudn in dictionaries above, they have been copied, so need to 
                            // copy their data too
                            if (storedLink != null && storedLink.Handle != -1)
                            {
                                var oldhandle = storedLink.Handle;
                                // Example: the link says 300 but the UID now sits only on 410.
                                // Handle 300's data is copied to 410, 300's entries are removed,
                                // and the link is repointed to 410.
                                CopyFromOneHandleToAnother(oldhandle, handleForCount, doc, tr);
                                // remove the dicitonary element
                                RemoveKey(oldhandle);
                                UidToHandleDataDictionary.SetValue(doc, pairUid,
                                    new BRANONOUidLinkData(pairUid, handleForCount), tr);
                            }
                        }
                        #endregion
                    }
                }
                #endregion
            }
            catch
            {
                isOk = false;
            }

            return isOk;
        }

        /// <summary>
        /// Yields the handles from GetAllHandles that map to no object in the document, or to one
        /// that is erased, effectively erased or invalid. The query is deferred, so each
        /// enumeration resolves the handles anew.
        /// </summary>
        public IEnumerable<long> GetMissingHandles(Document doc)
        {
            return GetAllHandles().Select(p => new { Handle = p, oid = p.ToObjectId(doc) })
                .Where(p => p.oid == ObjectId.Null
                || p.oid.IsEffectivelyErased
                || p.oid.IsErased
                || !p.oid.IsValid).Select(p => p.Handle);
        }

        /// <summary>
        /// Union of the keys of the handle-keyed stores listed below. Handles held only in the
        /// dynamic, project-data, custom-tag project-data, block-leader-link or custom-tag
        /// leader-link stores are not included.
        /// </summary>
        public HashSet<long> GetAllHandles()
        {
            var retval = new HashSet<long>();
            retval.UnionWith(BlockDataDictionary.ReadOnlyDictionary.Keys);
            retval.UnionWith(CustomTagMLeaderDataDictionary.ReadOnlyDictionary.Keys);
            retval.UnionWith(MLeaderDataDictionary.ReadOnlyDictionary.Keys);
            retval.UnionWith(ScheduleDataDictionary.ReadOnlyDictionary.Keys);
            retval.UnionWith(SymbolLinkDataDictionary.ReadOnlyDictionary.Keys);
            retval.UnionWith(AdvancedScheduleDataDictionary.ReadOnlyDictionary.Keys);
            retval.UnionWith(InsertedSymbolDataDictionary.ReadOnlyDictionary.Keys);
            retval.UnionWith(AdvancedTagDataDictionary.ReadOnlyDictionary.Keys);
            retval.UnionWith(MLeaderToDescriptionLinkDictionary.ReadOnlyDictionary.Keys);
            retval.UnionWith(Linked3dBlocksDictionary.ReadOnlyDictionary.Keys);
            retval.UnionWith(NestedBlocksDictionary.ReadOnlyDictionary.Keys);
            return retval;
        }

        /// <summary>
        /// Copies the data that source held for an entity, found through oldUid, onto newHandle in
        /// this drawing, restamping drawing id and file name, and records the V2 link under the new
        /// uid. Returns true whenever source has a link for oldUid, even if no store had anything
        /// to copy; otherwise nothing is copied.
        /// </summary>
        public bool HandleItemCopiedFromAnotherDrawing(Document doc, Transaction tr, BRANONODrawingData source, Guid oldUid, Guid uid, long newHandle)
        {
            bool retval = false;
            var uidLink = source.UidToHandleDataDictionary.GetOrDefault(oldUid, null);
            if (uidLink != null)
            {
                retval = true;
                long oldHandle = uidLink.Handle;
                #region Blocks
                // check block data
                var bd = source.BlockDataDictionary.GetOrDefault(oldHandle, null);
                if (bd != null)
                {
                    var bdCopy = new BRANONOBlockData();
                    // Each copy is stored only if Clone reports success. The auto-tag lists are
                    // emptied so the copy starts with no auto-tagged leaders or symbols.
                    if (bdCopy.Clone(bd))
                    {
                        bdCopy.Handle = newHandle;
                        bdCopy.BRANONODrawingId = BRANONODrawingId;
                        bdCopy.FileName = FileName;
                        bdCopy.AutoTaggedLeaderTypes.Clear();
                        bdCopy.AutoTaggedSymbolTypes.Clear();

                        BlockDataDictionary.SetValue(doc, newHandle, bdCopy, tr);
                    }
                }
                // check dynamic data
                var dd = source.DynamicDataDictionary.GetOrDefault(oldHandle, null);
                if (dd != null)
                {
                    var ddCopy = new BRANONODynamicPropertiesData();
                    if (ddCopy.Clone(dd))
                    {
                        ddCopy.Handle = newHandle;
                        ddCopy.BRANONODrawingId = BRANONODrawingId;
                        ddCopy.FileName = FileName;
                        DynamicDataDictionary.SetValue(doc, newHandle, ddCopy, tr);
                    }
                }
                // check project data
                var pd = source.ProjectDataDictionary.GetOrDefault(oldHandle, null);
                if (pd != null)
                {
                    var pdCopy = new BRANONOProjectData();
                    if (pdCopy.Clone(pd))
                    {
                        pdCopy.Handle = newHandle;
                        pdCopy.BRANONODrawingId = BRANONODrawingId;
                        pdCopy.FileName = FileName;
                        // Linked only when both project ids are equal. A null id on the copy
                        // becomes a fresh Guid, which never matches; a null id here becomes
                        // Guid.Empty. Example: both ids P gives linked; copy P with this drawing Q
                        // or null gives unlinked.
                        var isLinked = (BRANONOProjectId ?? Guid.Empty) == (pdCopy.ProjectId ?? Guid.NewGuid());
                        // The copy then takes this drawing's project id, whether it is linked or
                        // not.
                        pdCopy.ProjectId = BRANONOProjectId;
                        pdCopy.IsLinked = isLinked;

                        // if not  linked, then make sure the toi project data is cleared
                        // other wise verifications fail etc
                        if(!isLinked)
                        {
                            pdCopy.LineItemId = null;
                            pdCopy.SubLineItemId = null;
                            pdCopy.LineItemNumber = null;
                        }
                        ProjectDataDictionary.SetValue(doc, newHandle, pdCopy, tr);
                    }
                }

                // check linked 3D blocksa
                var pb = source.Linked3dBlocksDictionary.GetOrDefault(oldHandle, null);
                // Unlike the other stores, the 3D link is stored even when Clone fails; only a
                // successful clone gets the new handle.
                if (pb != null)
                {
                    var link = new BRANONO3dBlockLink();
                    if(link.Clone(pb))
                    {
                        link.Handle = newHandle;
                    }
                    Linked3dBlocksDictionary.SetValue(doc, newHandle, link, tr);
                }

                // nested data
                var nb = source.NestedBlocksDictionary.GetOrDefault(oldHandle, null);
                if (nb != null)
                {
                    // A new nested block entry is built with fresh lists rather than the source's
                    // lists, and is marked not deleted.
                    var m = new BRANONONestedBlockData
                    {
                        BRANONODrawingId = BRANONODrawingId,
                        BlockDefinitionUid = nb.BlockDefinitionUid,
                        FileName = FileName,
                        IsDeleted = false,
                        IsDynamic = nb.IsDynamic,
                        VisibilityStateProperty = nb.VisibilityStateProperty,
                        NestedProjectData = new List<BRANONONestedItemData>(),
                        VisibilityStates = new List<BRANONOVisibilityProjectStateData>()
                    };

                    // nested items
                    foreach (var p in nb.NestedProjectData)
                    {
                        var item = new BRANONONestedItemData();
                        var itemProjData = new BRANONOProjectData();
                        // The item takes itemProjData whether or not Clone succeeded. The handle,
                        // drawing and link fixes apply only after a successful clone.
                        if (itemProjData.Clone(p.ProjectData))
                        {
                            // Nested project data takes the parent block's new handle.
                            itemProjData.Handle = newHandle;
                            itemProjData.BRANONODrawingId = BRANONODrawingId;
                            itemProjData.FileName = FileName;
                            var isLinked = (BRANONOProjectId ?? Guid.Empty) == (itemProjData.ProjectId ?? Guid.NewGuid());
                            itemProjData.ProjectId = BRANONOProjectId;
                            itemProjData.IsLinked = isLinked;
                            itemProjData.IsDeleted = false;
                            // if not  linked, then make sure the toi project data is cleared
                            // other wise verifications fail etc
                            if (!isLinked)
                            {
                                itemProjData.LineItemId = null;
                                itemProjData.SubLineItemId = null;
                                itemProjData.LineItemNumber = null;
                            }
                        }

                        item.ProjectData = itemProjData;

                        var itemBlockData = new BRANONOBlockData();
                        if (itemBlockData.Clone(p.BlockData))
                        {
                            itemBlockData.BRANONODrawingId = BRANONODrawingId;
                            itemBlockData.AutoTaggedLeaderTypes.Clear();
                            itemBlockData.AutoTaggedSymbolTypes.Clear();
                        }
                        item.BlockData = itemBlockData;

                        // Every nested item keeps its own sub-reference UID, so the copied
                        // visibility-state UID lists still match the items.
                        item.BlockUid = p.BlockUid;
                        m.NestedProjectData.Add(item);
                    }

                    foreach (var p in nb.VisibilityStates)
                    {
                        var vis = new BRANONOVisibilityProjectStateData
                        {
                            VisibilityStateName = p.VisibilityStateName,
                        };

                        // Copied into a new list; a null source list becomes empty.
                        vis.VisibleProjectDataUids = new List<Guid>(p.VisibleProjectDataUids ?? new List<Guid>());
                        m.VisibilityStates.Add(vis);
                    }

                    NestedBlocksDictionary.SetValue(doc, newHandle, m, tr);
                }

                // The V2 link is looked up by the old UID and stored under the new one with the
                // new handle, keeping the block definition Guid.
                var v2 = source.V2UidDataDictionary.GetOrDefault(oldUid, null);
                if (v2 != null)
                {
                    var l2 = new AQXV2UidLinkData
                    {
                        BRANONODrawingId = BRANONODrawingId,
                        BlockDefinitionId = v2.BlockDefinitionId,
                        FileName = FileName,
                        Handle = newHandle,
                        Uid = uid
                    };

                    V2UidDataDictionary.SetValue(doc, uid, l2, tr);
                }
                #endregion
            }
            return retval;
        }

        /// <summary>
        /// Counts the non-elevation details from GetDrawingDetails for each sub line item id.
        /// Example: two floor-plan blocks and one elevation block on sub line item S give S mapped
        /// to 2. Details without a sub line item id are left out.
        /// </summary>
        public Dictionary<Guid, int> GetDrawingCount()
        {
            return GetDrawingDetails()
                .Where(p => p.SubLineItemId != null && p.IsElevation == false)
                .Select(p => p.SubLineItemId.Value)
                .GroupBy(p => p)
                .ToDictionary(k => k.Key, v => v.Count());
        }

        /// <summary>
        /// Builds one DrawingDetails for each live project data reachable from GetAllHandles. These
        /// come from regular blocks of the four listed CAD drawing types, custom-tag leaders of
        /// structural or elevation plan type, and plan-drawing items inside nested blocks.
        /// </summary>
        public List<DrawingDetails> GetDrawingDetails()
        {
            var retval = new List<DrawingDetails>();

            void ProcessProjectData(BRANONOProjectData pd, bool isElevation, long key, 
                            DrawingDetailType type, BRANONOBlockData bd)
            {
                // Null or deleted project data adds nothing.
                if ((pd?.IsDeleted ?? true))
                    return;

                var dd = new DrawingDetails
                {
                    ObjectIdHandle = key,
                    Type = type,
                    IsElevation = isElevation,
                    DrawingFileName = FileName,
                    ProdPkey = bd?.ProductId
                };

                // Effectively-null project data still yields a detail, marked unlinked and not an
                // accessory, with no line item ids.
                if (pd.IsEffectivelyNull)
                {
                    dd.LinkedItem = false;
                    dd.IsAccessory = false;
                }
                else
                {
                    dd.LineItemId = pd.LineItemId;
                    dd.SubLineItemId = pd.SubLineItemId;
                    dd.LineItemNumber = pd.LineItemNumber;
                    dd.ProjectId = pd.ProjectId;
                    dd.IsAccessory = pd.IsAccessory ?? false;
                    dd.LinkedItem = pd.IsLinked;
                }

                retval.Add(dd);
            }

            foreach (var handle in GetAllHandles())
            {
                // regular blocks
                var bd = BlockDataDictionary.GetOrDefault(handle, null);
                // Elevation and 3D blocks count as elevations; countertop and floor blocks do not.
                // A handle whose block data has another type falls through to the leader and
                // nested checks.
                if (bd != null 
                    && bd.DrawingType.IsIn(DrawingType.CadCountertop, DrawingType.CadElevation, 
                            DrawingType.CadFloor, DrawingType.Cad3D))
                {
                    var pd = GetProjectData(handle);
                    ProcessProjectData(pd, 
                        bd.DrawingType.IsIn(DrawingType.CadElevation, DrawingType.Cad3D), handle, 
                        DrawingDetailType.Block, bd);
                }
                else
                {
                    // ml block type
                    var customTag = CustomTagProjectDataDictionary.GetOrDefault(handle, null);
                    if (customTag != null)
                    {
                        var leaderData = CustomTagMLeaderDataDictionary.GetOrDefault(handle, null);
                        // Custom tags of other plan types are skipped here and still fall through
                        // to the nested-block check for the same handle.
                        if (leaderData != null && leaderData.LeaderPlanType.IsIn(LeaderPlanTypes.Structural, LeaderPlanTypes.Elevation))
                        {
                            ProcessProjectData(customTag, leaderData.LeaderPlanType == LeaderPlanTypes.Elevation, handle, DrawingDetailType.MLeader, null);
                            continue;
                        }
                    }

                    // nested blocks
                    var nested = NestedBlocksDictionary.GetOrDefault(handle, null);
                    if (nested != null && nested.IsDeleted == false)
                    {
                        var subRefList = new List<BRANONONestedItemData>();

                        var listAllNestedItems = true;
                        // A dynamic nested block may have a visibility property whose current
                        // value is stored. Then only the items of the single matching state are
                        // listed. Example: current value Open matching exactly one state that
                        // shows u1 and u3 lists those two items. Zero or several matches list all
                        // items.
                        if (nested.IsDynamic && !string.IsNullOrWhiteSpace(nested.VisibilityStateProperty))
                        {
                            var dynProps = DynamicDataDictionary.GetOrDefault(handle, null);

                            if (dynProps != null 
                                    && dynProps.PropertyValues.ContainsKey(nested.VisibilityStateProperty))
                            {
                                var prop = dynProps.PropertyValues[nested.VisibilityStateProperty];
                                var current = prop.CurrentValue;
                                var matchingStates = nested.VisibilityStates.Where(p => p.VisibilityStateName == current);
                                if (matchingStates.Count() == 1)
                                {
                                    listAllNestedItems = false;
                                    subRefList.AddRange(matchingStates.First()
                                        .VisibleProjectDataUids.Join(nested.NestedProjectData,
                                        a => a, b => b.BlockUid, (a, b) => b)
                                        );
                                }
                            }
                        }

                        if (listAllNestedItems)
                            subRefList.AddRange(nested.NestedProjectData);

                        foreach(var s in subRefList)
                        {
                            // Nested items are reported only as plan drawings, never as
                            // elevations, under the parent block's handle.
                            if(s.BlockData?.IsPlanDrawing ?? false)
                            {
                                ProcessProjectData(s.ProjectData, false, handle, DrawingDetailType.Block, s.BlockData);
                            }
                        }
                    }

                }
            }

            return retval;
        }

        /// <summary>
        /// Copies line item number, accessory flag, line item id, project id and sub line item id
        /// from each detail into the matching project data in place. When the handle is a nested
        /// block, the matching nested item is updated too. Returns the handles whose top-level
        /// project data was found and updated.
        /// </summary>
        public List<long> SetDrawingDetails(List<DrawingDetails> list)
        {
            var retval = new List<long>();

            // setting dynamic blocks so need the handle to set the dict
            Dictionary<Guid, BRANONOProjectData> __sublineItemDictionary = null;
            // Built on first use only. It maps each sub line item id, across regular and
            // custom-tag project data, to the first project data in its group.
            BRANONOProjectData getDataBySubLineItemId(Guid sublineItemId)
            {
                if(__sublineItemDictionary == null)
                {
                    __sublineItemDictionary = GetProjectDataBySubLineItemId(true)
                                        .ToDictionary(p => p.Key, k => k.Value.DefaultIfEmpty(null).First());
                }
                if (!__sublineItemDictionary.ContainsKey(sublineItemId))
                    return null;
                return __sublineItemDictionary[sublineItemId];
            }

            var nestedItemsByHandle = NestedBlocksDictionary.ReadOnlyDictionary
                .ToDictionary(k => k.Key, v => v.Value.NestedProjectData);

            foreach (var detail in list)
            {
                BRANONOProjectData source = null;
                var key = detail.ObjectIdHandle;
                // Details with handle -1 are skipped entirely.
                if (key != -1)
                {
                    source = GetProjectData(key);
                    if (source == null)
                    {
                        // special case for dynmic blocks, search by line item id
                        if (detail.SubLineItemId != null)
                        {
                            // When the handle has no project data, the sub line item id finds it
                            // instead. The key then moves to that data's handle, so the nested
                            // lookup and the returned handle use it too.
                            source = getDataBySubLineItemId(detail.SubLineItemId.Value);
                            key = source?.Handle ?? key;
                        }
                    }

                    if (nestedItemsByHandle.ContainsKey(key))
                    {
                        // The item is the first nested item with the detail's sub line item id.
                        // Failing that, it is the first whose block product id equals ProdPkey,
                        // and failing both it is null.
                        var nestedItems = nestedItemsByHandle[key];

                        // match by sub line item id first, then by product id
                        var item = nestedItems?.Where(p => p.ProjectData.SubLineItemId == detail.SubLineItemId)
                            .DefaultIfEmpty(nestedItems.Where(p => p.BlockData?.ProductId != null
                                    && p.BlockData.ProductId == detail.ProdPkey)
                                .DefaultIfEmpty(null).First())
                            .First();

                        var nestedProjectData = item?.ProjectData;
                        if (nestedProjectData != null)
                        {
                            nestedProjectData.LineItemNumber = detail.LineItemNumber;
                            nestedProjectData.IsAccessory = detail.IsAccessory;
                            nestedProjectData.LineItemId = detail.LineItemId;
                            nestedProjectData.ProjectId = detail.ProjectId;
                            nestedProjectData.SubLineItemId = detail.SubLineItemId;
                        }
                    }

                    if (source != null)
                    {
                        source.LineItemNumber = detail.LineItemNumber;
                        source.IsAccessory = detail.IsAccessory;
                        source.LineItemId = detail.LineItemId;
                        source.ProjectId = detail.ProjectId;
                        source.SubLineItemId = detail.SubLineItemId;
                        retval.Add(key);
                    }
                }
            }

            // The objects were changed in place rather than through SetValue, so the three
            // affected stores are marked changed here.
            ProjectDataDictionary.MarkChanged();
            CustomTagProjectDataDictionary.MarkChanged();
            NestedBlocksDictionary.MarkChanged();

            return retval;
        }

        /// <summary>
        /// Serializes this object with XmlSerializer for its runtime type, then compresses the XML
        /// text. IsInitialized is left out because of XmlIgnore.
        /// </summary>
        public byte[] GetBytes()
        {
            // serialize to xml
            var xml = string.Empty;
            using (var textWriter = new StringWriter())
            {
                var serializer = new XmlSerializer(GetType());
                serializer.Serialize(textWriter, this);
                xml = textWriter.ToString();
            }
            // stream to bytes
            return AQSerializationInterface.Instance.CompressStringToBytes(xml);
        }

        /// <summary>
        /// Returns a new object rather than filling this one. It returns null for null or empty
        /// bytes, or when the decompressed XML is blank.
        /// </summary>
        public BRANONODrawingData FromBytes(byte[] bytes)
        {
            BRANONODrawingData m = null;
            // stream to xml
            if (bytes != null && bytes.Any())
            {
                var xml = AQSerializationInterface.Instance.DeserializeBytes(bytes);
                if (!string.IsNullOrWhiteSpace(xml))
                {
                    // xml to object
                    m = new XmlSerializer(GetType()).Deserialize(new StringReader(xml)) as BRANONODrawingData;
                }
            }
            return m;
        }

        /// <summary>
        /// Writes the document-level values first, then saves every store with the drawing id. The
        /// stores are joined with &amp; rather than &amp;&amp;, so each store saves even after one
        /// fails. The result is true only if all succeed, and a null PlanVisibility counts as
        /// success.
        /// </summary>
        public bool Save(Document doc, Transaction tr, bool forceUpdate = false)
        {
            // init ids and names
            doc.SetIs3DLayerActive(Is3dLayerVisible, tr);
            doc.SetBRANONOProjectID(BRANONOProjectId, tr);
            doc.SetBRANONOCloudID(BRANONOCloudId, tr);
            doc.SetBRANONOProjectName(BRANONOProjectName, tr);

            return BlockDataDictionary.Save(doc, tr, BRANONODrawingId, forceUpdate)
                & DynamicDataDictionary.Save(doc, tr, BRANONODrawingId, forceUpdate)
                & MLeaderDataDictionary.Save(doc, tr, BRANONODrawingId, forceUpdate)
                & CustomTagMLeaderDataDictionary.Save(doc, tr, BRANONODrawingId, forceUpdate)
                & ProjectDataDictionary.Save(doc, tr, BRANONODrawingId, forceUpdate)
                & CustomTagProjectDataDictionary.Save(doc, tr, BRANONODrawingId, forceUpdate)
                & ScheduleDataDictionary.Save(doc, tr, BRANONODrawingId, forceUpdate)
                & SymbolLinkDataDictionary.Save(doc, tr, BRANONODrawingId, forceUpdate)
                & BlockLeaderLinkDataDictionary.Save(doc, tr, BRANONODrawingId, forceUpdate)
                & UidToHandleDataDictionary.Save(doc, tr, BRANONODrawingId, forceUpdate)
                & PinnedRowDataDictionary.Save(doc, tr, BRANONODrawingId, forceUpdate)
                & AdvancedScheduleDataDictionary.Save(doc, tr, BRANONODrawingId, forceUpdate)
                & InsertedSymbolDataDictionary.Save(doc, tr, BRANONODrawingId, forceUpdate)
                & AdvancedTagDataDictionary.Save(doc, tr, BRANONODrawingId, forceUpdate)
                & MLeaderToDescriptionLinkDictionary.Save(doc, tr, BRANONODrawingId, forceUpdate)
                & CustomTagLeaderLinkDataDictionary.Save(doc, tr, BRANONODrawingId, forceUpdate)
                & ProductDescriptionDictionary.Save(doc, tr, BRANONODrawingId, forceUpdate)
                & Linked3dBlocksDictionary.Save(doc, tr, BRANONODrawingId, forceUpdate)
                & NestedBlocksDictionary.Save(doc, tr, BRANONODrawingId, forceUpdate)
                & V2UidDataDictionary.Save(doc, tr, BRANONODrawingId, forceUpdate)
                & (PlanVisibility?.Save(doc, tr, BRANONODrawingId, forceUpdate) ?? true);
        }

        /// <summary>
        /// Calls RemoveKey for key on each handle-keyed store and clears entries that depend on it.
        /// The key is taken out of every block-leader link that lists it, UID links naming it are
        /// removed, and inserted symbols whose ProjectDataHandle is key are removed. Its
        /// description link is removed together with its partner. HardRemoveKey repeats these steps
        /// with HardRemoveKey, and RestoreKey reverses them.
        /// </summary>
        public void RemoveKey(long key)
        {
            DynamicDataDictionary.RemoveKey(key);
            MLeaderDataDictionary.RemoveKey(key);
            CustomTagMLeaderDataDictionary.RemoveKey(key);
            ProjectDataDictionary.RemoveKey(key);
            CustomTagProjectDataDictionary.RemoveKey(key);
            ScheduleDataDictionary.RemoveKey(key);
            SymbolLinkDataDictionary.RemoveKey(key);
            BlockDataDictionary.RemoveKey(key);
            BlockLeaderLinkDataDictionary.RemoveKey(key);
            // Entries of other handles that list key are edited rather than removed, so their
            // other links remain.
            GetBaseHandlesForLinkedHandle(key).ForEach(linkedBlock =>
            {
                BlockLeaderLinkDataDictionary[linkedBlock].RemoveLinkedHandle(key);
            });

            // remove the matching UID to Handle entry too
            UidToHandleDataDictionary.ReadOnlyDictionary.Where(p => p.Value.Handle == key)
            .Select(p => p.Key).Distinct().ToList().ForEach(link =>
            {
                // The matching UIDs are collected with ToList before removal, so the store is not
                // changed while it is being walked.
                UidToHandleDataDictionary.RemoveKey(link);
            });


            AdvancedScheduleDataDictionary.RemoveKey(key);
            InsertedSymbolDataDictionary.RemoveKey(key);

            // remove the inserted keyemtries
            InsertedSymbolDataDictionary.ReadOnlyDictionary
                .Where(p => p.Value.ProjectDataHandle.HasValue 
                    && p.Value.ProjectDataHandle.Value == key)
                .Select(p => p.Key).Distinct().ToList().ForEach(p =>
            {
                InsertedSymbolDataDictionary.RemoveKey(p);
            });

            AdvancedTagDataDictionary.RemoveKey(key);
            // remove the link and its partners for the removed key
            var descriptionLink = MLeaderToDescriptionLinkDictionary.GetOrDefault(key, null);
            if (descriptionLink != null)
            {
                // The partner handle is read before the entry is removed.
                var linked = descriptionLink.LinkedHandle;
                MLeaderToDescriptionLinkDictionary.RemoveKey(key);
                MLeaderToDescriptionLinkDictionary.RemoveKey(linked);
            }
            CustomTagLeaderLinkDataDictionary.RemoveKey(key);
            Linked3dBlocksDictionary.RemoveKey(key);
            // remove the links from 3D block to plan block
            Linked3dBlocksDictionary.ReadOnlyDictionary
              .Where(p => p.Value.Handle == key)
              .Select(p => p.Key).Distinct().ToList().ForEach(p =>
              {
                  Linked3dBlocksDictionary.RemoveKey(p);
              });
            NestedBlocksDictionary.RemoveKey(key);
        }

        /// <summary>
        /// Same steps in the same order as RemoveKey, using each store's HardRemoveKey.
        /// </summary>
        public void HardRemoveKey(long key)
        {
            DynamicDataDictionary.HardRemoveKey(key);
            MLeaderDataDictionary.HardRemoveKey(key);
            CustomTagMLeaderDataDictionary.HardRemoveKey(key);
            ProjectDataDictionary.HardRemoveKey(key);
            CustomTagProjectDataDictionary.HardRemoveKey(key);
            ScheduleDataDictionary.HardRemoveKey(key);
            SymbolLinkDataDictionary.HardRemoveKey(key);
            BlockDataDictionary.HardRemoveKey(key);
            BlockLeaderLinkDataDictionary.HardRemoveKey(key);
            GetBaseHandlesForLinkedHandle(key).ForEach(linkedBlock =>
            {
                BlockLeaderLinkDataDictionary[linkedBlock].RemoveLinkedHandle(key);
            });

            // remove the matching UID to Handle entry too
            UidToHandleDataDictionary.ReadOnlyDictionary.Where(p => p.Value.Handle == key)
            .Select(p => p.Key).Distinct().ToList().ForEach(link =>
            {
                UidToHandleDataDictionary.HardRemoveKey(link);
            });


            AdvancedScheduleDataDictionary.HardRemoveKey(key);
            InsertedSymbolDataDictionary.HardRemoveKey(key);

            // remove the inserted keyemtries
            InsertedSymbolDataDictionary.ReadOnlyDictionary
                .Where(p => p.Value.ProjectDataHandle.HasValue
                    && p.Value.ProjectDataHandle.Value == key)
                .Select(p => p.Key).Distinct().ToList().ForEach(p =>
                {
                    InsertedSymbolDataDictionary.HardRemoveKey(p);
                });

            AdvancedTagDataDictionary.HardRemoveKey(key);
            // remove the link and its partners for the removed key
            var descriptionLink = MLeaderToDescriptionLinkDictionary.GetOrDefault(key, null);
            if (descriptionLink != null)
            {
                var linked = descriptionLink.LinkedHandle;
                MLeaderToDescriptionLinkDictionary.HardRemoveKey(key);
                MLeaderToDescriptionLinkDictionary.HardRemoveKey(linked);
            }
            CustomTagLeaderLinkDataDictionary.HardRemoveKey(key);
            Linked3dBlocksDictionary.HardRemoveKey(key);
            // remove the links from 3D block to plan block
            Linked3dBlocksDictionary.ReadOnlyDictionary
              .Where(p => p.Value.Handle == key)
              .Select(p => p.Key).Distinct().ToList().ForEach(p =>
              {
                  Linked3dBlocksDictionary.HardRemoveKey(p);
              });
            NestedBlocksDictionary.HardRemoveKey(key);
        }

        /// <summary>
        /// Undoes RemoveKey for key. It restores key's entries in every store and puts key back
        /// into the links of the handles its own link lists. It also restores the UID links,
        /// inserted symbols and partner description link found through key.
        /// </summary>
        public void RestoreKey(long key)
        {
            DynamicDataDictionary.RestoreKey(key);
            MLeaderDataDictionary.RestoreKey(key);
            CustomTagMLeaderDataDictionary.RestoreKey(key);
            ProjectDataDictionary.RestoreKey(key);
            CustomTagProjectDataDictionary.RestoreKey(key);
            ScheduleDataDictionary.RestoreKey(key);
            SymbolLinkDataDictionary.RestoreKey(key);
            BlockDataDictionary.RestoreKey(key);
            BlockLeaderLinkDataDictionary.RestoreKey(key);
            // The key goes back into the links of the handles its own restored link lists, from
            // which RemoveKey took it.
            BlockLeaderLinkDataDictionary.GetOrDefault(key, null)?.LinkedHandles?.ForEach(linkedBlock =>
            {
                // Added only when missing, so restoring twice does not list key twice.
                var link = BlockLeaderLinkDataDictionary.GetOrDefault(linkedBlock, null);
                if (link != null && !link.LinkedHandles.Contains(key))
                    link.LinkedHandles.Add(key);
            });

            UidToHandleDataDictionary.ReadOnlyDictionary.Where(p => p.Value.Handle == key)
            .Select(p => p.Key).Distinct().ToList().ForEach(link =>
            {
                UidToHandleDataDictionary.RestoreKey(link);
            });


            AdvancedScheduleDataDictionary.RestoreKey(key);
            InsertedSymbolDataDictionary.RestoreKey(key);
                InsertedSymbolDataDictionary.ReadOnlyDictionary
                .Where(p => p.Value.ProjectDataHandle.HasValue
                    && p.Value.ProjectDataHandle.Value == key)
                .Select(p => p.Key).Distinct().ToList().ForEach(p =>
                {
                    InsertedSymbolDataDictionary.RestoreKey(p);
                });



            
            AdvancedTagDataDictionary.RestoreKey(key);
            var descriptionLink = MLeaderToDescriptionLinkDictionary.GetOrDefault(key, null);
            if (descriptionLink != null)
            {
                var linked = descriptionLink.LinkedHandle;
                MLeaderToDescriptionLinkDictionary.RestoreKey(key);
                MLeaderToDescriptionLinkDictionary.RestoreKey(linked);
            }
            CustomTagLeaderLinkDataDictionary.RestoreKey(key);
            Linked3dBlocksDictionary.RestoreKey(key);

            Linked3dBlocksDictionary.ReadOnlyDictionary
              .Where(p => p.Value.Handle == key)
              .Select(p => p.Key).Distinct().ToList().ForEach(p =>
              {
                  Linked3dBlocksDictionary.RestoreKey(p);
              });

            NestedBlocksDictionary.RestoreKey(key);
        }

        /// <summary>
        /// True if any handle-keyed store has an entry for the handle. CheckUidConsistency uses it
        /// to pick the entity whose data is copied to duplicates.
        /// </summary>
        public bool AnyDictionaryHasHandle(long handle)
        {
            return DynamicDataDictionary.HasKey(handle)
            || MLeaderDataDictionary.HasKey(handle)
            || CustomTagMLeaderDataDictionary.HasKey(handle)
            || ProjectDataDictionary.HasKey(handle)
            || CustomTagProjectDataDictionary.HasKey(handle)
            || ScheduleDataDictionary.HasKey(handle)
            || SymbolLinkDataDictionary.HasKey(handle)
            || BlockLeaderLinkDataDictionary.HasKey(handle)
            || BlockDataDictionary.HasKey(handle)
            || InsertedSymbolDataDictionary.HasKey(handle)
            || AdvancedTagDataDictionary.HasKey(handle)
            || MLeaderToDescriptionLinkDictionary.HasKey(handle)
            || CustomTagLeaderLinkDataDictionary.HasKey(handle)
            || Linked3dBlocksDictionary.HasKey(handle)
            || NestedBlocksDictionary.HasKey(handle)
            || AdvancedScheduleDataDictionary.HasKey(handle);
        }

        /// <summary>
        /// For each handle-keyed store, copies the source handle's entry to the target handle when
        /// the source has one and the target has none. Existing target data is never overwritten.
        /// Copies keep the source's drawing id and file name, take the target handle, and get new
        /// lists.
        /// </summary>
        public void CopyFromOneHandleToAnother(long sourceHandle, long targetHandle, Document doc, Transaction tr)
        {
            var dynProp = DynamicDataDictionary.GetOrDefault(sourceHandle, null);
            if (dynProp != null && !DynamicDataDictionary.HasKey(targetHandle))
            {
                var data = new BRANONODynamicPropertiesData
                {
                    BRANONODrawingId = dynProp.BRANONODrawingId,
                    FileName = dynProp.FileName,
                    Handle = targetHandle,
                    PropertyValues = new SerializableDictionary<string, BRANONODynamicPropertyValue>()
                };
                foreach(var k in dynProp.PropertyValues)
                {
                    data.PropertyValues.Add(k.Key, k.Value);
                }
                DynamicDataDictionary.SetValue(doc, targetHandle, data, tr);
            }

            var ml = MLeaderDataDictionary.GetOrDefault(sourceHandle, null);
            if (ml != null && !MLeaderDataDictionary.HasKey(targetHandle))
            {
                var copy = new AQXMLeaderData
                {
                    BRANONODrawingId = ml.BRANONODrawingId,
                    AutoTaggedLeaderTypes = new List<LeaderPlanTypes>(ml.AutoTaggedLeaderTypes),
                    FileName = ml.FileName,
                    Handle = targetHandle,
                    LeaderPlanType = ml.LeaderPlanType,
                    MLeaderId = ml.MLeaderId,
                    ParentMLeaderId = ml.ParentMLeaderId,
                    TagDirection = ml.TagDirection
                };
                MLeaderDataDictionary.SetValue(doc, targetHandle, copy, tr);
            }

            var cml = CustomTagMLeaderDataDictionary.GetOrDefault(sourceHandle, null);
            if (cml != null && !CustomTagMLeaderDataDictionary.HasKey(targetHandle))
            {
                var copy = new AQXMLeaderData
                {
                    BRANONODrawingId = cml.BRANONODrawingId,
                    AutoTaggedLeaderTypes = new List<LeaderPlanTypes>(cml.AutoTaggedLeaderTypes),
                    FileName = cml.FileName,
                    Handle = targetHandle,
                    LeaderPlanType = cml.LeaderPlanType,
                    MLeaderId = cml.MLeaderId,
                    ParentMLeaderId = cml.ParentMLeaderId,
                    TagDirection = cml.TagDirection
                };
                CustomTagMLeaderDataDictionary.SetValue(doc, targetHandle, copy, tr);
            }

            var pd = ProjectDataDictionary.GetOrDefault(sourceHandle, null);
            if (pd != null && !ProjectDataDictionary.HasKey(targetHandle))
            {
                var copy = new BRANONOProjectData
                {
                    BRANONODrawingId = pd.BRANONODrawingId,
                    FileName = pd.FileName,
                    Handle = targetHandle,
                    IsAccessory = pd.IsAccessory,
                    IsLinked = pd.IsLinked,
                    LineItemId = pd.LineItemId,
                    LineItemNumber = pd.LineItemNumber,
                    ProjectId = pd.ProjectId,
                    SubLineItemId = pd.SubLineItemId,
                };
                ProjectDataDictionary.SetValue(doc, targetHandle, copy, tr);
            }

            var cpd = CustomTagProjectDataDictionary.GetOrDefault(sourceHandle, null);
            if (cpd != null && !CustomTagProjectDataDictionary.HasKey(targetHandle))
            {
                var copy = new BRANONOProjectData
                {
                    BRANONODrawingId = cpd.BRANONODrawingId,
                    FileName = cpd.FileName,
                    Handle = targetHandle,
                    IsAccessory = cpd.IsAccessory,
                    IsLinked = cpd.IsLinked,
                    LineItemId = cpd.LineItemId,
                    LineItemNumber = cpd.LineItemNumber,
                    ProjectId = cpd.ProjectId,
                    SubLineItemId = cpd.SubLineItemId,
                };
                CustomTagProjectDataDictionary.SetValue(doc, targetHandle, copy, tr);
            }


            var sd = ScheduleDataDictionary.GetOrDefault(sourceHandle, null);
            if (sd != null && !ScheduleDataDictionary.HasKey(targetHandle))
            {
                var copy = new BRANONOScheduleData
                {
                    BRANONODrawingId = sd.BRANONODrawingId,
                    FileName = sd.FileName,
                    Handle = targetHandle,
                    NumberOfHeaderRows = sd.NumberOfHeaderRows,
                    ProjectId = sd.ProjectId,
                    ScheduleType = sd.ScheduleType
                };
                ScheduleDataDictionary.SetValue(doc, targetHandle, copy, tr);
            }

            var asd = AdvancedScheduleDataDictionary.GetOrDefault(sourceHandle, null);
            if (asd != null && !AdvancedScheduleDataDictionary.HasKey(targetHandle))
            {
                var copy = new BRANONOAdvancedScheduleData
                {
                    BRANONODrawingId = asd.BRANONODrawingId,
                    FileName = asd.FileName,
                    Handle = targetHandle,
                    CloneOfSubtableId = asd.CloneOfSubtableId,
                    SubtableId = asd.SubtableId,
                    ScheduleType = asd.ScheduleType,
                    NumberOfHeaderRows = asd.NumberOfHeaderRows
                };
                AdvancedScheduleDataDictionary.SetValue(doc, targetHandle, copy, tr);
            }


            var sl = SymbolLinkDataDictionary.GetOrDefault(sourceHandle, null);
            if (sl != null && !SymbolLinkDataDictionary.HasKey(targetHandle))
            {
                var copy = new BRANONOSymbolLinkData
                {
                    BRANONODrawingId = sl.BRANONODrawingId,
                    ConnectionType = sl.ConnectionType,
                    FileName = sl.FileName,
                    Handle = targetHandle,
                    LinkedBlockHandle = sl.LinkedBlockHandle
                };
                SymbolLinkDataDictionary.SetValue(doc, targetHandle, copy, tr);
            }


            var bd = BlockDataDictionary.GetOrDefault(sourceHandle, null);
            if (bd != null && !BlockDataDictionary.HasKey(targetHandle))
            {
                var copy = new BRANONOBlockData
                {
                    BRANONODrawingId = bd.BRANONODrawingId,
                    FileName = bd.FileName,
                    Handle = targetHandle,
                    AutoTaggedLeaderTypes = new List<LeaderPlanTypes>(bd.AutoTaggedLeaderTypes),
                    AutoTaggedSymbolTypes = new List<LeaderPlanTypes>(bd.AutoTaggedSymbolTypes),
                    Depth = bd.Depth,
                    DrawingType = bd.DrawingType,
                    Manufacturer = bd.Manufacturer,
                    Model = bd.Model,
                    ProductId = bd.ProductId,
                    Spec = bd.Spec,
                    Width = bd.Width
                };
                BlockDataDictionary.SetValue(doc, targetHandle, copy, tr);
            }

            var bl = BlockLeaderLinkDataDictionary.GetOrDefault(sourceHandle, null);
            if (bl != null && !BlockLeaderLinkDataDictionary.HasKey(targetHandle))
            {
                var copy = new BRANONOBlockLeaderLink
                {
                    BRANONODrawingId = bl.BRANONODrawingId,
                    FileName = bl.FileName,
                    Handle = targetHandle,
                    LinkedHandles = new List<long>(bl.LinkedHandles),
                    LinkType = bl.LinkType
                };
                BlockLeaderLinkDataDictionary.SetValue(doc, targetHandle, copy, tr);
            }

            var sym = InsertedSymbolDataDictionary.GetOrDefault(sourceHandle, null);
            if (sym != null && !InsertedSymbolDataDictionary.HasKey(targetHandle))
            {
                var copy = new BRANONOSymbolInsertData
                {
                    BRANONODrawingId = sym.BRANONODrawingId,
                    FileName = sym.FileName,
                    Handle = targetHandle,
                    ProjectDataHandle = sym.ProjectDataHandle,
                    SymbolName = sym.SymbolName,
                    SymbolType = sym.SymbolType
                };
                InsertedSymbolDataDictionary.SetValue(doc, targetHandle, copy, tr);
            }

            var at = AdvancedTagDataDictionary.GetOrDefault(sourceHandle, null);
            if (at != null && !AdvancedTagDataDictionary.HasKey(targetHandle))
            {
                // Connections keep their connection and tag types but get SymbolHandle -1, which
                // CheckHandleConsistency treats as missing and strips.
                var copy = new BRANONOAdvancedTagData
                {
                    BRANONODrawingId = at.BRANONODrawingId,
                    ConnectionSettings = at.ConnectionSettings.Select(
                        p => new BRANONOAdvancedConnectionTagData
                        {
                            ConnectionType = p.ConnectionType,
                            SymbolHandle = -1,
                            TagType  = p.TagType
                        }
                        ).ToList(),
                    FileName = at.FileName,
                    Handle = targetHandle
                };
                AdvancedTagDataDictionary.SetValue(doc, targetHandle, copy, tr);
            }

            var md = MLeaderToDescriptionLinkDictionary.GetOrDefault(sourceHandle, null);
            if(md != null && !MLeaderToDescriptionLinkDictionary.HasKey(targetHandle))
            {
                // The description link is two-way. The target gets an entry naming the partner,
                // and the partner's entry is replaced so it names the target, so the partner no
                // longer names the source.
                MLeaderToDescriptionLinkDictionary.SetValue(doc, targetHandle, new AQXMLeaderToDescriptionLinkData
                {
                    Handle = targetHandle,
                    LinkedHandle = md.LinkedHandle,
                    BRANONODrawingId = md.BRANONODrawingId,
                    FileName = md.FileName,
                }, tr);
                MLeaderToDescriptionLinkDictionary.SetValue(doc, md.LinkedHandle, new AQXMLeaderToDescriptionLinkData
                {
                    Handle = md.LinkedHandle,
                    LinkedHandle = targetHandle,
                    BRANONODrawingId = md.BRANONODrawingId,
                    FileName = md.FileName,
                }, tr);
            }

            var ctl = CustomTagLeaderLinkDataDictionary.GetOrDefault(sourceHandle, null);
            if(ctl != null && !CustomTagLeaderLinkDataDictionary.HasKey(targetHandle))
            {
                var copy = new BRANONOBlockLeaderLink
                {
                    BRANONODrawingId = ctl.BRANONODrawingId,
                    FileName = ctl.FileName,
                    Handle = targetHandle,
                    LinkedHandles = new List<long>(ctl.LinkedHandles),
                    LinkType = ctl.LinkType
                };
                CustomTagLeaderLinkDataDictionary.SetValue(doc, targetHandle, copy, tr);
            }

            var _3d = Linked3dBlocksDictionary.GetOrDefault(sourceHandle, null);
            if (_3d != null && !Linked3dBlocksDictionary.HasKey(targetHandle))
            {
                var copy = new BRANONO3dBlockLink();
                // The Clone result is not checked; the handle is set either way.
                copy.Clone(_3d);
                copy.Handle = targetHandle;
                Linked3dBlocksDictionary.SetValue(doc, targetHandle, copy, tr);
            }
        }

        /// <summary>
        /// Reverse lookup: returns the keys of block-leader links whose list contains linkedHandle.
        /// A null value or list counts as no match.
        /// </summary>
        public List<long> GetBaseHandlesForLinkedHandle(long linkedHandle)
        {
            return BlockLeaderLinkDataDictionary.ReadOnlyDictionary
                .Where(p => p.Value?.LinkedHandles?.Contains(linkedHandle) ?? false)
                .Select(p => p.Key)
                .ToList();
        }

        /// <summary>
        /// Project data in the custom-tag store does not count here.
        /// </summary>
        public bool IsBlockOrProjectDataHandle(long handle)
        {
            return BlockDataDictionary.HasKey(handle) || ProjectDataDictionary.HasKey(handle);
        }

        /// <summary>
        /// Decided only by membership in the custom-tag leader store.
        /// </summary>
        public bool IsCustomTagHandle(long handle)
        {
            return CustomTagMLeaderDataDictionary.HasKey(handle);
        }

        /// <summary>
        /// Decided only by membership in the auto-tag leader store.
        /// </summary>
        public bool IsAutoTagHandle(long handle)
        {
            return MLeaderDataDictionary.HasKey(handle);
        }

        /// <summary>
        /// Set the project id
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="projectId"></param>
        /// <param name="tr"></param>
        public void SetProjectId(Document doc, Guid? projectId, Transaction tr)
        {
            // Updates memory and the document together, so the value holds even before the next
            // Save.
            BRANONOProjectId = projectId;
            doc.SetBRANONOProjectID(projectId, tr);
        }

        /// <summary>
        /// Set the cloud id
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="cloudId"></param>
        /// <param name="tr"></param>
        public void SetCloudId(Document doc, Guid? cloudId, Transaction tr)
        {
            // Updates memory and the document together, like SetProjectId.
            BRANONOCloudId = cloudId;
            doc.SetBRANONOCloudID(cloudId, tr);
        }

        /// <summary>
        /// Get the guid of the block from the handle
        /// </summary>
        /// <param name="handle"></param>
        /// <returns></returns>
        public Guid GetUidByHandle(long handle)
        {
            // Returns Guid.Empty when no link names the handle. When several do, the first in the
            // store's enumeration order wins.
            return UidToHandleDataDictionary.ReadOnlyDictionary
                .Where(p => p.Value.Handle == handle)
                .DefaultIfEmpty(new KeyValuePair<Guid, BRANONOUidLinkData>(Guid.Empty, null))
                .First().Key;
        }

        /// <summary>
        /// Gets a list of all known project data elements
        /// </summary>
        /// <returns></returns>
        public List<BRANONOProjectData> GetAllProjectData()
        {
            // Deleted entries from either store are left out.
            return ProjectDataDictionary.ReadOnlyDictionary.Values
                .Union(CustomTagProjectDataDictionary.ReadOnlyDictionary.Values)
                .Where(p => !p.IsDeleted)
                .ToList();
        }

        /// <summary>
        /// Gets the project data for the handle, it is either a 'regular' or customTag
        /// </summary>
        /// <param name="handle"></param>
        /// <returns></returns>
        public BRANONOProjectData GetProjectData(long handle)
        {
            // The custom-tag lookup serves as the default, so regular project data wins when both
            // stores hold the handle.
            return ProjectDataDictionary.GetOrDefault(handle,
                        CustomTagProjectDataDictionary.GetOrDefault(handle, null));
        }

        /// <summary>
        /// Gets the project data of a nested item for the handle
        /// </summary>
        /// <param name="handle"></param>
        /// <returns></returns>
        public BRANONOProjectData GetNestedProjectData(long handle)
        {
            // Returns the first nested item's project data whose Handle equals handle, or null.
            // Items without project data count as handle -1.
            return NestedBlocksDictionary.ReadOnlyDictionary.Values.SelectMany(p => p.NestedProjectData)
                .Where(p => (p?.ProjectData?.Handle ?? -1) == handle)
                .Select(p => p.ProjectData)
                .DefaultIfEmpty(null).First();
        }

        public BRANONOProjectData GetProjectOrNestedProjectData(long handle)
        {
            // Top-level project data comes first; nested copies are used only when none exists.
            return GetProjectData(handle) ?? GetNestedProjectData(handle);
        }

        /// <summary>
        /// Gets the project data for a leader handle, r custom tag will actually find
        /// the line item number
        /// </summary>
        /// <param name="mlHandle"></param>
        /// <returns></returns>
        public BRANONOProjectData GetProjectDataForLeader(long mlHandle)
        {
            BRANONOProjectData retval = null;
            // A custom tag returns its own project data, falling back to the first linked block
            // that has project data. An auto tag always goes through its linked blocks, and any
            // other handle gives null. With several linked blocks, the first with data in the
            // HashSet's order wins.
            if (IsCustomTagHandle(mlHandle))
            {
                retval = CustomTagProjectDataDictionary[mlHandle];
                if (retval == null)
                {
                    foreach (var block in GetLinkedBlocksOrLeaders(mlHandle, BlockLeaderLinkType.LeaderHandleToBlocks))
                    {
                        retval = GetProjectData(block);
                        if (retval != null)
                            break;
                    }
                }
            }
            else if (IsAutoTagHandle(mlHandle))
            {
                foreach (var block in GetLinkedBlocksOrLeaders(mlHandle, BlockLeaderLinkType.LeaderHandleToBlocks))
                {
                    retval = GetProjectData(block);
                    if (retval != null)
                        break;
                }
            }
            return retval;
        }

        /// <summary>
        /// Updated the project data if it hasa   key
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="pd"></param>
        /// <param name="tr"></param>
        public void UpdateProjectData(Document doc, BRANONOProjectData pd, Transaction tr)
        {
            // Writes to whichever stores already hold pd.Handle, possibly both; a handle found in
            // neither adds nothing.
            if (ProjectDataDictionary.HasKey(pd.Handle))
            {
                ProjectDataDictionary.SetValue(doc, pd.Handle, pd, tr);
            }

            if (CustomTagProjectDataDictionary.HasKey(pd.Handle))
            {
                CustomTagProjectDataDictionary.SetValue(doc, pd.Handle, pd, tr);
            }
        }

        /// <summary>
        /// Gets a dictionary of sub line item ids pointing to a list of project data
        /// </summary>
        /// <param name="includeCustom"> if to include custom project datas</param>
        /// <returns></returns>
        public Dictionary<Guid, List<BRANONOProjectData>> GetProjectDataBySubLineItemId(bool includeCustom)
        {
            var RegularProjectDataDictionary = ProjectDataDictionary.ReadOnlyDictionary;
            var custom = includeCustom
                ? CustomTagProjectDataDictionary.ReadOnlyDictionary
                : Enumerable.Empty<KeyValuePair<long, BRANONOProjectData>>();

            // Custom-tag entries are merged in only when includeCustom is true.
            var combo = RegularProjectDataDictionary.Union(custom);

            // Entries without a sub line item id are left out. Several project data can share one
            // id, such as copies of a block, and deleted entries are not filtered.
            return combo
                .Where(p => p.Value.SubLineItemId.HasValue)
                .Select(p => p.Value).GroupBy(p => p.SubLineItemId.Value)
                .ToDictionary(k => k.Key, v => v.ToList());
        }

        /// <summary>
        /// Gets the sub line item ids for the list of block handles
        /// </summary>
        /// <param name="handles"></param>
        /// <returns></returns>
        public List<Guid> GetSubLineItemIdsFromBlockHandles(List<long> handles)
        {
            // Only regular project data is searched. The join yields one id per matching handle,
            // so repeated handles give repeated ids, and handles without a sub line item id are
            // dropped.
            return ProjectDataDictionary.ReadOnlyDictionary.Values
                .Join(handles, p1 => p1.Handle, p2 => p2, 
                        (a,b) => a.SubLineItemId ?? Guid.Empty)
                .Where(p => p != Guid.Empty)
                .ToList();
        }

        /// <summary>
        /// Gets the mleader if it can be found with the handle
        /// </summary>
        /// <param name="handle"></param>
        /// <returns></returns>
        public AQXMLeaderData GetMLeaderData(long handle)
        {
            // Auto-tag data wins when both leader stores hold the handle.
            return MLeaderDataDictionary.GetOrDefault(handle,
                        CustomTagMLeaderDataDictionary.GetOrDefault(handle, null));
        }

        /// <summary>
        /// Gets all mleaders linked to a block
        /// </summary>
        /// <param name="blockHandle"></param>
        /// <returns></returns>
        public List<AQXMLeaderData> GetAllLeaderDataForBlock(long blockHandle)
        {
            // get all linked ml
            return GetLinkedBlocksOrLeaders(blockHandle, BlockLeaderLinkType.BlockHandleToLeaders)
                .Select(p => GetMLeaderData(p)).Where(p => p != null).ToList();
        }

        /// <summary>
        /// Gets the mleader based on the leadertype
        /// </summary>
        /// <param name="blockHandle"></param>
        /// <param name="leaderPlanType"></param>
        /// <returns></returns>
        public AQXMLeaderData GetLeaderDataForBlockByLeaderType(long blockHandle, LeaderPlanTypes leaderPlanType)
        {
            // Null when no linked leader has that plan type; with several, the first is returned.
            return GetAllLeaderDataForBlock(blockHandle).Where(p => p.LeaderPlanType == leaderPlanType)
                .DefaultIfEmpty(null).First();
        }

        /// <summary>
        /// Merges auto-tag data with custom-tag data when asked, drops deleted entries, and only
        /// then applies selector.
        /// </summary>
        private List<AQXMLeaderData> GetFilteredMLeaderData(Func<AQXMLeaderData, bool> selector, bool includeCustomTags)
        {
            var customs = includeCustomTags
                ? CustomTagMLeaderDataDictionary.ReadOnlyDictionary.Values
                : Enumerable.Empty<AQXMLeaderData>();

            return MLeaderDataDictionary.ReadOnlyDictionary.Values
                .Union(customs)
                .Where(p => !p.IsDeleted && selector(p)).ToList();
        }

        /// <summary>
        /// Gets a list of all ml data including commands that are not auto or custom
        /// </summary>
        /// <param name="includeCustomTags"></param>
        /// <returns></returns>
        public List<AQXMLeaderData> GetAllLeaderData(bool includeCustomTags)
        {
            return  GetFilteredMLeaderData(ml => true, includeCustomTags);
        }

        /// <summary>
        /// Dictionary of the mleaders by sub line item id
        /// </summary>
        /// <param name="includeCustomTags"></param>
        /// <returns></returns>
        public Dictionary<Guid, List<AQXMLeaderData>> GetLeaderDataBySubLineItemId(bool includeCustomTags)
        {
            // Leaders whose project data cannot be found, or has no sub line item id, are left
            // out.
            var retval = new Dictionary<Guid, List<AQXMLeaderData>>();
            foreach(var dt in GetAllLeaderData(includeCustomTags))
            {
                var pd = GetProjectDataForLeader(dt.Handle);
                if(pd != null)
                {
                    if(pd.SubLineItemId.HasValue)
                    {
                        Guid k = pd.SubLineItemId.Value;
                        if (!retval.ContainsKey(k))
                            retval.Add(k, new List<AQXMLeaderData>());
                        retval[k].Add(dt);    
                    }
                }
            }
            return retval;
        }

        /// <summary>
        /// Updates the mleader data if it hasa key
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="mld"></param>
        /// <param name="tr"></param>
        public void UpdateMLeaderData(Document doc, AQXMLeaderData mld, Transaction tr)
        {
            // Like UpdateProjectData, this writes to whichever leader stores already hold the
            // handle and adds nothing new.
            if (MLeaderDataDictionary.HasKey(mld.Handle))
            {
                MLeaderDataDictionary.SetValue(doc, mld.Handle, mld, tr);
            }
            if(CustomTagMLeaderDataDictionary.HasKey(mld.Handle))
            {
                CustomTagMLeaderDataDictionary.SetValue(doc, mld.Handle, mld, tr);
            }
        }

        /// <summary>
        /// Gets an returns the
        /// the Annotation Leaders: Technical, Utilities, Custom Non-Auto (Tag Utility), Custom Utility
        /// We are going to call these Non-Structural
        /// </summary>
        /// <param name="blockHandle"></param>
        /// <returns></returns>
        public List<AQXMLeaderData> GetNonStructuralLeaders(long blockHandle, bool includeCustomTags)
        {
            // Returns leaders linked from the block whose plan type is anything but Structural.
            var linked = GetLinkedBlocksOrLeaders(blockHandle, BlockLeaderLinkType.BlockHandleToLeaders);
            return GetFilteredMLeaderData(ml => (ml.LeaderPlanType != LeaderPlanTypes.Structural)
                        && linked.Contains(ml.Handle), includeCustomTags);
        }

        /// <summary>
        ///  Gets a inserted symbol data
        /// </summary>
        /// <param name="handle"></param>
        /// <returns></returns>
        public BRANONOSymbolInsertData GetInsertedSymbolData(long handle)
        {
            return InsertedSymbolDataDictionary.GetOrDefault(handle, null);
        }


        /// <summary>
        /// Gets a list of handles of all the symbol links attached to a block
        /// </summary>
        /// <param name="blockHandle"></param>
        /// <returns></returns>
        public List<long> GetAllSymbolDataHandlesForBlock(long blockHandle)
        {
            // Returns the handles of symbol links whose LinkedBlockHandle equals blockHandle.
            return SymbolLinkDataDictionary.ReadOnlyDictionary.Where(p => p.Value.LinkedBlockHandle == blockHandle)
                .Select(p => p.Key).ToList();
        }

        /// <summary>
        /// Fills each blank ConnectionType with the name of the block reference that the symbol
        /// handle points at, then saves the symbol store without forcing. Handles that do not
        /// resolve, or are not block references, keep a blank type.
        /// </summary>
        public void UpdateUnmatchedSymbols(Document doc, Transaction tr)
        {
            foreach (var item in SymbolLinkDataDictionary.ReadOnlyDictionary
                .Where(p => string.IsNullOrWhiteSpace(p.Value.ConnectionType))
                )
            {
                var data = item.Value;
                if(data != null)
                {
                    var oid = item.Key.ToObjectId(doc);
                    if (oid != ObjectId.Null)
                    {
                        var block = tr.GetObject(oid, OpenMode.ForRead) as BlockReference;
                        if (block != null)
                        {
                            data.ConnectionType = block.Name;
                            SymbolLinkDataDictionary.SetValue(doc, data.Handle, data, tr);
                        }

                    }
                }
            }
            SymbolLinkDataDictionary.Save(doc, tr, BRANONODrawingId, false);
        }

        /// <summary>
        /// Gets an advanced tag based on the handle, tries various ways to access it
        /// </summary>
        /// <param name="handle"></param>
        /// <returns></returns>
        public BRANONOAdvancedTagData GetAdvancedTagData(long handle)
        {
            // Tried in order until one yields data. First the handle's own entry, then, for a
            // leader, the entry of its project data's handle. After that come the first handle in
            // its custom-tag leader link that has an entry, then the first in its block-leader
            // link.
            var retval = AdvancedTagDataDictionary.GetOrDefault(handle, null);

            if (retval == null)
            {
                if (IsAutoTagHandle(handle) || IsCustomTagHandle(handle))
                {
                    var projectDataHandle = GetProjectDataForLeader(handle)?.Handle;
                    if (projectDataHandle != null && projectDataHandle != -1)
                    {
                        var altRv = AdvancedTagDataDictionary.GetOrDefault(projectDataHandle.Value, null);
                        if (altRv != null)
                            retval = altRv;
                    }
                }
            }

            if (retval == null)
            {
                var link = CustomTagLeaderLinkDataDictionary.GetOrDefault(handle, null);
                if (link != null)
                {
                    // Join keeps the order of LinkedHandles, so the earliest listed handle with
                    // advanced tag data is taken; -1 means none has any.
                    var first = link.LinkedHandles.Join(AdvancedTagDataDictionary.ReadOnlyDictionary.Keys,
                        a => a, b => b, (a, b) => a).DefaultIfEmpty(-1).First();

                    retval = first != -1 ? AdvancedTagDataDictionary.GetOrDefault(first, null) : null;
                }
            }

            if (retval == null)
            {
                var link = BlockLeaderLinkDataDictionary.GetOrDefault(handle, null);
                if (link != null)
                {
                    var first = link.LinkedHandles.Join(AdvancedTagDataDictionary.ReadOnlyDictionary.Keys,
                        a => a, b => b, (a, b) => a).DefaultIfEmpty(-1).First();

                    retval = first != -1 ? AdvancedTagDataDictionary.GetOrDefault(first, null) : null;
                }
            }


            return retval;
        }

        /// <summary>
        /// Gets a  list of mleaders or blocks linked
        /// </summary>
        /// <param name="sourceHandle"></param>
        /// <param name="linkType"></param>
        /// <returns></returns>
        public HashSet<long> GetLinkedBlocksOrLeaders(long sourceHandle, BlockLeaderLinkType linkType)
        {
            // Both link stores are consulted and merged. A link is used only if it has links and
            // its type equals linkType, and the HashSet drops handles found in both.
            var retval = new HashSet<long>();
            // check BlockLeaderDictionary
            var data = BlockLeaderLinkDataDictionary.GetOrDefault(sourceHandle, null);
            if (data != null && data.HasLinks && data.LinkType == linkType)
            {
                retval.UnionWith(data.LinkedHandles);
            }

            // check CustomTagLeaderDictionary
            var cdata = CustomTagLeaderLinkDataDictionary.GetOrDefault(sourceHandle, null);
            if (cdata != null && cdata.HasLinks && cdata.LinkType == linkType)
            {
                retval.UnionWith(cdata.LinkedHandles);
            }

            return retval;
        }

        /// <summary>
        /// Adds the handles to an existing link, used by nested links
        /// </summary>
        /// <param name="sourceHandle"></param>
        /// <param name="targetHandle"></param>
        /// <param name="linkType"></param>
        /// <param name="doc"></param>
        /// <param name="tr"></param>
        public void AddBlockLeaderLink(long sourceHandle, long targetHandle, BlockLeaderLinkType linkType, Document doc, Transaction tr)
        {
            // A handle without a link gets a new one of linkType. An existing link keeps its own
            // type and has targetHandle appended.
            var bld = BlockLeaderLinkDataDictionary.GetOrDefault(
                    sourceHandle,
                    new BRANONOBlockLeaderLink(sourceHandle, linkType, new List<long>()));
            bld.LinkedHandles.Add(targetHandle);
            BlockLeaderLinkDataDictionary.SetValue(doc, sourceHandle, bld, tr);
        }

        /// <summary>
        /// Nested items keep their own copy of their project data. After a sub line item was
        /// renumbered or relinked in the drawing, the copies of that sub line item in nested
        /// blocks take the new number and link.
        /// </summary>
        public void UpdateOutdatedBlocks(Document doc)
        {
            // For each nested item with a sub line item id, the first non-deleted top-level
            // project data with that id is the reference. The store is marked changed only when
            // some item differed.
            var current = GetProjectDataBySubLineItemId(true);
            foreach (var item in NestedBlocksDictionary.ReadOnlyDictionary.Values.SelectMany(p => p.NestedProjectData))
            {
                var pd = item?.ProjectData;
                if (pd?.SubLineItemId is Guid id && current.ContainsKey(id))
                {
                    var source = current[id].FirstOrDefault(p => !p.IsDeleted);
                    if (source != null && (pd.LineItemNumber != source.LineItemNumber || pd.LineItemId != source.LineItemId || pd.IsAccessory != source.IsAccessory || pd.ProjectId != source.ProjectId))
                    {
                        pd.LineItemNumber = source.LineItemNumber;
                        pd.LineItemId = source.LineItemId;
                        pd.IsAccessory = source.IsAccessory;
                        pd.ProjectId = source.ProjectId;
                        NestedBlocksDictionary.MarkChanged();
                    }
                }
            }
        }

        /// <summary>
        /// Handles of the blocks whose project data is not yet fully linked to the project.
        /// </summary>
        public List<long> GetUnsyncedProjectDataHandles()
        {
            // Reads NeedsRefresh on each regular project data entry and returns their handles.
            return ProjectDataDictionary.ToList().Where(p => p.NeedsRefresh).Select(p => p.Handle).ToList();
        }

        /// <summary>
        /// The object of a handle in this data's drawing, or null when it does not resolve.
        /// </summary>
        public ObjectId? ObjectIdOfHandle(long handle)
        {
            // Null when the drawing is not open or the handle does not resolve in it.
            var doc = GetDrawing();
            var oid = doc == null ? ObjectId.Null : handle.ToObjectId(doc);
            return oid == ObjectId.Null ? (ObjectId?)null : oid;
        }

        public IEnumerable<long> Get3dBlockHandlesForZAxisEdit()
        {
            // Deferred query over live block data whose drawing type is Cad3D.
            return BlockDataDictionary.ReadOnlyDictionary
                .Where(p => !p.Value.IsDeleted && p.Value.DrawingType == DrawingType.Cad3D)
                .Select(p => p.Key);
        }


        public List<BRANONO3dBlockLink> Get3dBlocksForBlock(long handle, bool includeDeleted)
        {
            // | binds tighter than &&, so this reads as "handle matches and (not deleted or
            // includeDeleted)". Deleted links are returned only when includeDeleted is true.
            return Linked3dBlocksDictionary.ReadOnlyDictionary
                .Where(p => p.Value.LinkedPlanHandle == handle && !p.Value.IsDeleted | includeDeleted)
                .Select(p => p.Value).ToList();
        }

        /// <summary>
        /// Live regular project-data handles minus the plan handles named by live 3D links. Except
        /// also drops duplicate handles.
        /// </summary>
        public IEnumerable<long> GetPlanBlockHandlesWithout3dBlock()
        {
            // get dictionary of plan block handles with no 3D link
            return ProjectDataDictionary.ReadOnlyDictionary.Where(p => !p.Value.IsDeleted).Select(p => p.Key)
                .Except(Linked3dBlocksDictionary.ReadOnlyDictionary.Where(p => !p.Value.IsDeleted)
                    .Select(p => p.Value)
                    .Select(p => p.LinkedPlanHandle));
        }

        public bool HasDynamicChanges()
        {
            // True if any stored dynamic properties entry reports changes.
            return DynamicDataDictionary.ReadOnlyDictionary.Any(p => p.Value.HasChanges);
        }

        public bool GetLayerToggleState(LeaderPlanTypes plan)
        {
            // Without PlanVisibility, every layer reads as off and setting a toggle does nothing.
            return PlanVisibility?.GetToggleState(plan) ?? false;
        }

        public void SetLayerToggleState(LeaderPlanTypes plan, bool val)
        {
            PlanVisibility?.SetToggleState(plan,val);
        }

        public void AddPinnedRow(Guid subtableId, PinnedDataRow row)
        {
            // Removing first keeps a row from being pinned twice. A new subtable gets an empty row
            // set added straight into the store.
            RemovePinnedRow(subtableId, row);
            if (!PinnedRowDataDictionary.HasKey(subtableId))
            {
                PinnedRowDataDictionary.ReadOnlyDictionary.Add(subtableId, new BRANONOPinnedRowsData());
            }

            PinnedRowDataDictionary[subtableId].Rows.Add(row);
            PinnedRowDataDictionary.MarkChanged();
        }

        public void RemovePinnedRow(Guid subtableId, PinnedDataRow row)
        {
            var toRemove = PinnedRowDataDictionary.GetOrDefault(subtableId, null);
            if (toRemove != null)
            {
                // Rows are matched with Equals. The store is marked changed even when nothing was
                // removed.
                toRemove.Rows.RemoveAll(p => p.Equals(row));
            }

            PinnedRowDataDictionary.MarkChanged();
        }

        public IEnumerable<long> GetAllDescriptionHandlesForBlock(long blockHandle)
        {
            // For each leader linked from the block, returns the handle its description link
            // names. Leaders without a description link add nothing.
            return GetLinkedBlocksOrLeaders(blockHandle, BlockLeaderLinkType.BlockHandleToLeaders)
                .SelectMany(p => MLeaderToDescriptionLinkDictionary.ReadOnlyDictionary
                .Where(q => q.Key == p)
                .Select(q => q.Value.LinkedHandle));
        }

        /// <summary>
        /// Example: line item 12, manufacturer Maker and model K2 give "Item 12 : Maker K2". With
        /// only a model it gives "K2", and with nothing it gives an empty string.
        /// </summary>
        public string GetBlockProjectDataDescription(long handle)
        {
            var pd = GetProjectData(handle);
            var bd = BlockDataDictionary.GetOrDefault(handle, null);

            var part1 = !string.IsNullOrWhiteSpace(pd?.LineItemNumber)
                ? "Item " + pd.LineItemNumber : string.Empty;

            var part2 = !string.IsNullOrWhiteSpace(bd?.Manufacturer)
                ? bd.Manufacturer : string.Empty;

            if (!string.IsNullOrWhiteSpace(bd?.Model))
                part2 = $"{part2} {bd.Model}";

            if (!string.IsNullOrWhiteSpace(part1))
            {
                if (!string.IsNullOrWhiteSpace(part2))
                    return $"{part1} : {part2.Trim()}";

                return $"{part1.Trim()}";
            }

            return $"{part2.Trim()}";
        }

        /// <summary>
        /// Used to containerize 
        /// </summary>
        /// <param name="connections"></param>
        /// <param name="doc"></param>
        /// <param name="tr"></param>
        public void ProcessUtilityConnections(Dictionary<long, List<BRANONOAdvancedConnectionTagData>> connections, Document doc, Transaction tr)
        {
            // Appends incoming connections to each handle's advanced tag data until, for each
            // connection type, the stored count reaches the incoming count; stored connections are
            // never removed. Example: two stored Water connections and three incoming give
            // occurrence indexes 0, 1 and 2, and only the third (2 <= 2) is appended.
            var seenCountByType = new Dictionary<string, int>();
            // loop through it all and rebuild it all
            foreach (var kvp in connections)
            {
                // Occurrence counts restart for each handle.
                seenCountByType.Clear();

                // A handle without advanced tag data gets a new entry only if it has project data.
                // The entry takes that data's drawing id, file name and sub line item id, or
                // Guid.Empty when there is none.
                if (!AdvancedTagDataDictionary.HasKey(kvp.Key))
                {
                    var pd = GetProjectData(kvp.Key);
                    if (pd != null)
                    {
                        AdvancedTagDataDictionary.SetValue(doc, kvp.Key, new BRANONOAdvancedTagData(kvp.Key)
                        {
                            BRANONODrawingId = pd.BRANONODrawingId,
                            FileName = pd.FileName,
                            SublineItemId = pd.SubLineItemId ?? Guid.Empty
                        }, tr);
                    }
                }

                var info = AdvancedTagDataDictionary[kvp.Key];
                if (info != null && kvp.Value.Any())
                {
                    bool addedToList = false;
                    var storedCountByType = info.ConnectionSettings.GroupBy(p => p.ConnectionType)
                        .ToDictionary(k => k.Key, v => v.Count());

                    foreach (var connection in kvp.Value)
                    {
                        var type = connection.ConnectionType;
                        var occurrenceIndex = seenCountByType.ContainsKey(type)
                        ? seenCountByType[type] + 1 : 0;
                        seenCountByType[type] = occurrenceIndex;

                        if (!storedCountByType.ContainsKey(type) || storedCountByType[type] <= occurrenceIndex)
                        {
                            addedToList = true;
                            info.ConnectionSettings.Add(connection);
                        }
                    }

                    if (addedToList)
                    {
                        AdvancedTagDataDictionary.SetValue(doc, kvp.Key, info, tr);
                    }
                }
            }
        }

        public Document GetDrawing(bool activate = false)
        {
            // The active drawing wins when its name matches FileName, ignoring case. Otherwise the
            // open drawings are searched, and null means the drawing is not open.
            if (string.Equals(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Name, FileName, StringComparison.OrdinalIgnoreCase))
                return Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.OfType<Document>()
                .Where(p => string.Equals(p?.Name, FileName, StringComparison.OrdinalIgnoreCase))
                .DefaultIfEmpty(null).First();

            // Asked to activate, an open drawing that is not the active one becomes active.
            if (activate && doc != null)
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = doc;

            return doc;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Only .dwg saves update FileName, and not the temporary saves that FileUtils says to
        /// ignore. A null name becomes an empty string with an empty extension, which does not
        /// match.
        /// </summary>
        private void Database_BeginSave(object sender, DatabaseIOEventArgs e)
        {
            var filename = e.FileName ?? string.Empty;
            var ext = Path.GetExtension(filename);

            if (ext.Equals(".dwg", StringComparison.OrdinalIgnoreCase) 
                        && !FileUtils.Instance.IsTempSaveToIgnoreForRenaming(filename))
                FileName = filename;
        }

        /// <summary>
        /// Moves data into a nested item: the item gets live clones while the passed originals are
        /// flagged deleted, so the same data no longer counts as top-level. The Clone results are
        /// not checked.
        /// </summary>
        private static BRANONONestedItemData CreateNestedItem(Guid uid, BRANONOProjectData pd, BRANONOBlockData bd)
        {
            BRANONOBlockData blockData = null;
            if (bd != null)
            {
                blockData = new BRANONOBlockData();
                blockData.Clone(bd);
                blockData.IsDeleted = false;
                bd.IsDeleted = true;
            }

            BRANONOProjectData projectData = null;
            if (pd != null)
            {
                projectData = new BRANONOProjectData();
                projectData.Clone(pd);
                projectData.IsDeleted = false;
                pd.IsDeleted = true;
            }

            return new BRANONONestedItemData
            {
                BlockData = blockData,
                BlockUid = uid,
                ProjectData = projectData
            };
        }
        #endregion
    }
}
