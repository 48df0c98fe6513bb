/*
 * Places tag leaders (MLeaders) and connection symbol blocks on project blocks in the drawing, and
 * records every placed object, link and tag flag in the drawing data store. The constructor fixes
 * the per-plan measures: leader length, tag offset, leader style and an intersection checker.
 * AdvancedTagAQBlocks drives a full pass in a set order. GetConnectionDetails pairs visible
 * attributes with utility counts, SortConnections inserts the symbols, HandleCollisions spreads
 * them along the block's edge, GetNextAdvancedData maps them to tag entries, and CreateTag builds
 * each leader. TagBlockForRenumberer tags a single block, and FlipTags rebuilds an existing tag on
 * the other side of its block. Methods that touch the database work inside the Transaction the
 * caller passes in.
 */
using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using System.Runtime.CompilerServices;
using Shared.Cad;
using Autodesk.AutoCAD.EditorInput;
using System.Reflection.Metadata.Ecma335;
using Autodesk.AutoCAD.ApplicationServices;
using FENVALIN.Settings;
using FENVALIN.Data;
using FENVALIN.Serialization;

namespace FENVALIN.Lib
{
    /// <summary>
    /// Holds the state for one tagging run against one document. The plan settings decide the plan
    /// type, layers, side and lollipop style. Data is the store that every new tag, symbol and link
    /// is written to, through SetValue with the document and the transaction. The constructor
    /// resolves the leader style and the intersection checker with the transaction it receives, so
    /// those values belong to that transaction's database.
    /// </summary>
    public class AutoTagger
    {
        #region Properties
        /// <summary>
        /// Base distance, in drawing units, from a front's midpoint to the line where a plain tag's
        /// dogleg sits. GetAdjustedLeaderLength scales it for lollipop tags, and both CreateTag and
        /// FlipTags measure along the tag direction with it.
        /// </summary>
        public double LeaderLength { get; set; }
        public double RowTolerance { get; set; }
        /// <summary>
        /// Kept in radians. The constructor converts 2 degrees, which gives about 0.0349 radians.
        /// </summary>
        public double SlantTolerance { get; set; }
        /// <summary>
        /// Extra distance added past half the block extents when a block has no usable edge.
        /// TagBlockForRenumberer, the last loop of AdvancedTagAQBlocks and FlipTags all add it to
        /// the extents-based tag vector before applying the block rotation.
        /// </summary>
        public double TagOffsetFromStructureTag { get; set; }
        /// <summary>
        /// MLeader style that CreateTag assigns to every tag it builds. It is resolved once in the
        /// constructor from the plan settings.
        /// </summary>
        public ObjectId LeaderStyle { get; set; }
        /// <summary>
        /// Layer id that the edge finders accept, besides layers named "0" and "200", when they
        /// choose which block geometry outlines the block.
        /// </summary>
        public ObjectId StructureLayer { get; set; }
        private Document __doc { get; set; }
        /// <summary>
        /// Null when no document is set. __HandleCollisionForConnection then uses a conversion
        /// factor of 1 for its spacing.
        /// </summary>
        private Database __db { get { return __doc?.Database; } }
        /// <summary>
        /// Built from the wall layer ids in the constructor. The pass that branches tags off
        /// structural leaders runs only while this is not null.
        /// </summary>
        public IntersectionChecker IntersectChecker { get; set; }

        public BRANONODrawingData Data { get; set; }
        public BRANONOPlanSettings PlanSettings { get; set; }
        public BRANONOAdvancedTagSettings AdvancedTagSettings { get; set; }
        /// <summary>
        /// Set by AdvancedTagAQBlocks and already filtered to LeaderPlanType. GetNextAdvancedData
        /// finds each block's entry here by handle and changes that entry's ConnectionSettings list
        /// in place before saving it.
        /// </summary>
        public List<BRANONOAdvancedTagData> AdvancedTagData { get; set; }

        /// <summary>
        /// Utility counts per sub line item. GetConnectionDetails takes the first entry whose
        /// SubLineItemId matches. With no match it produces connections from visible attributes
        /// alone.
        /// </summary>
        public List<LineItemUtils> LineItemUtils { get; set; }

        /// <summary>
        /// Reads PlanSettings directly, unlike LeaderPlanType, so PlanSettings must be set before a
        /// leader layer is resolved.
        /// </summary>
        public string LeaderLayerName { get { return PlanSettings.LeaderLayerName; } }

        public string SymbolLayerName { get { return PlanSettings.LayerName; } }

        /// <summary>
        /// Falls back to Structural when PlanSettings is null. Structural then skips the branching
        /// pass and the search for a structural parent leader.
        /// </summary>
        public LeaderPlanTypes LeaderPlanType { get { return PlanSettings?.PlanType ?? LeaderPlanTypes.Structural; } }
        #endregion
        #region Constructor
        /// <summary>
        /// Order matters here: __doc must be set first because __db reads it for the leader style
        /// call. structuralLeaderLayerId becomes StructureLayer for the edge filters, and
        /// wallLayerIds feed only the intersection checker.
        /// </summary>
        public AutoTagger(Document doc, BRANONOPlanSettings plansettings, BRANONODrawingData data, ObjectId structuralLeaderLayerId, List<ObjectId> wallLayerIds, Transaction tr)
        {
            __doc = doc;
            this.PlanSettings = plansettings;
            this.Data = data;
            this.StructureLayer = structuralLeaderLayerId;
            IntersectChecker = new IntersectionChecker(doc, tr, wallLayerIds);
            LeaderStyle = __db.GetAQMLeaderStyle(plansettings, tr);
            // 14 drawing units scaled by the unit conversion factor. Example: with a factor of 1
            // the leader is 14 units long.
            LeaderLength = 14 * UnitOfMeasurementConversionLib.GetConversionFactor(doc.Database.Insunits);
            // Starts empty. Until entries are added, GetConnectionDetails finds no utility counts
            // and works from attributes alone.
            LineItemUtils = new List<LineItemUtils>();
            RowTolerance = 12.0;
            SlantTolerance = GeometryUtils.ToRadian(2.0);
            // The base of 1 unit is scaled by the same insertion-units factor as LeaderLength.
            // Example: with a factor of 12 and a plumbing plan, the switch below turns 12 into an
            // offset of 36 units.
            TagOffsetFromStructureTag = 1.0 * UnitOfMeasurementConversionLib.GetConversionFactor(doc.Database.Insunits);
            // Each plan type gets its own multiple of the base offset (electrical 2, conditions 4,
            // plumbing 3, others 5) so tags of different types sit at different distances.
            switch (plansettings.PlanType)
            {
                case LeaderPlanTypes.Electrical:
                    TagOffsetFromStructureTag *= 2.0;
                    break;
                case LeaderPlanTypes.Conditions:
                    TagOffsetFromStructureTag *= 4.0;
                    break;
                case LeaderPlanTypes.PlumbingMechanical:
                    TagOffsetFromStructureTag *= 3.0;
                    break;
                default:
                    TagOffsetFromStructureTag *= 5.0;
                    break;
            }
        }
        #endregion Constructor
        #region Helpers

        /// <summary>
        /// Step, in plain drawing units with no unit conversion, that FlipTags uses to shift a
        /// child tag's end away from the structural leader's end. Electrical, plumbing and
        /// conditions tags get 1, 2 and 3, so they land apart from one another. Any other type gets
        /// 0 and ends where the structural leader ends.
        /// </summary>
        public short GetBaseOffsetForTagType(LeaderPlanTypes tagType)
        {
            switch (tagType)
            {
                case LeaderPlanTypes.Electrical:
                    return 1;
                case LeaderPlanTypes.PlumbingMechanical:
                    return 2;
                case LeaderPlanTypes.Conditions:
                    return 3;
                default:
                    return 0;
            }
        }

        public double GetAdjustedLeaderLength()
        {
            // Lollipop tags get a leader 1.5 times as long. Example: a 14-unit base length becomes
            // 21 units.
            return LeaderLength * ((PlanSettings?.LollipopTag ?? false) ? 1.5 : 1.0);
        }

        /// <summary>
        /// Resolves the plan's leader layer by name. The callback returns the plan type's default
        /// plan or tag layer, and GetLayerId receives it with the name.
        /// </summary>
        public ObjectId GetLeaderLayer(Transaction tr)
        {
            return __doc.GetLayerId(LeaderLayerName, tr, () => { return __doc.Database.GetDefaultPlanOrTagLayer(tr, PlanSettings.PlanType, true); });
        }

        /// <summary>
        /// Same lookup as GetLeaderLayer, but by the plan's symbol layer name, with the same
        /// default-layer callback.
        /// </summary>
        public ObjectId GetSymbolLayer(Transaction tr)
        {
            return __doc.GetLayerId(SymbolLayerName, tr, () => { return __doc.Database.GetDefaultPlanOrTagLayer(tr, PlanSettings.PlanType, true); });
        }

        /// <summary>
        /// Returns the center of the entity's geometric extents with Z set to 0, or null when the
        /// handle does not open as an entity or any step throws. Callers use the null to fall back
        /// to the front midpoint, the structural start or the block center.
        /// </summary>
        public Point3d? GetSymbolMidpoint(long handle, Transaction tr)
        {
            try
            {
                var ent = tr.GetObject(handle.ToObjectId(__doc), OpenMode.ForRead) as Entity;
                if (ent == null) return null;

                // GeometricExtents can throw for entities that have no extents, and the catch
                // below turns that into null. Z is zeroed so the point matches the flat 2D
                // geometry the tag builders use.
                return (ent).GeometricExtents.Center().ZeroZ();
            }
            catch
            {
                return null;
            }
        }
        #endregion Helpers
        #region CalcFront

        public LineSegment3d CalcFront(BlockReference br, Transaction tr)
        {
            // Only geometry on layer "0", on the structure layer or on layer "200" counts as the
            // block's outline.
            return br.CalcFront((layerName, layerId) => layerName == "0" || layerId == StructureLayer || layerName == "200", tr);
        }

        /// <summary>
        /// Same edge search as CalcFront, but the predicate accepts geometry on every layer.
        /// </summary>
        public LineSegment3d CalcFrontRegardlessOfLayer(BlockReference br, Transaction tr)
        {
            return br.CalcFront((layerName, layerId) => true, tr);
        }

        /// <summary>
        /// Back edge with the same layer filter as CalcFront. The tag passes and FlipTags use it
        /// for plan blocks when tags go on the back.
        /// </summary>
        public LineSegment3d CalcBack(BlockReference br, Transaction tr)
        {
            return br.CalcBack((layerName,layerId) => layerName == "0" || layerId == StructureLayer || layerName == "200", tr);
        }

        /// <summary>
        /// Top edge with the same layer filter. It stands in for the front on elevation and side
        /// blocks when tags go on the front.
        /// </summary>
        public LineSegment3d CalcTop(BlockReference br, Transaction tr)
        {
            return br.CalcTop((layerName, layerId) => layerName == "0" || layerId == StructureLayer || layerName == "200", tr);
        }

        /// <summary>
        /// Bottom edge with the same layer filter. It stands in for the back on elevation and side
        /// blocks when tags go on the back.
        /// </summary>
        public LineSegment3d CalcBottom(BlockReference br, Transaction tr)
        {
            return br.CalcBottom((layerName, layerId) => layerName == "0" || layerId == StructureLayer || layerName == "200", tr);
        }

        /// <summary>
        /// Adds one new leader for each point. An empty list adds nothing. Any exception is
        /// swallowed and leaves the lines added so far in place. A leader with no indexes makes Min
        /// throw, so nothing is added.
        /// </summary>
        public void CreateMultilineTag(MLeader baseLeader, List<Point3d> additionalSymbolPoints)
        {
            try
            {
                // New lines join at the lowest-index leader's last vertex and use its dogleg, so
                // every branch ends at the same tag content.
                int baseLeaderIndex = baseLeader.GetLeaderIndexes().Cast<int>().Min();
                var lv = baseLeader.GetLastVertex_SAFE(baseLeaderIndex);
                var dl = baseLeader.GetDogleg(baseLeaderIndex);
                foreach (var p in additionalSymbolPoints)
                {
                    // Each point gets its own leader, with one leader line, rather than an extra
                    // line on the base leader, so SetDogleg below applies to that new leader
                    // alone.
                    int leaderIndex = baseLeader.AddLeader();
                    baseLeader.AddLeaderLine(leaderIndex);
                    // The symbol point becomes the arrow end and the shared landing vertex becomes
                    // the line's end, giving one straight segment from each symbol to the common
                    // tag.
                    baseLeader.AddFirstVertex(leaderIndex, p);
                    baseLeader.AddLastVertex(leaderIndex, lv);
                    baseLeader.SetDogleg(leaderIndex, dl);
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns null when any required input is missing or no valid start and dogleg point can
        /// be found. With a front, the leader goes from the symbol (or the front midpoint) along
        /// the tag direction to a line perpendicular to it, placed GetAdjustedLeaderLength past the
        /// front midpoint. Without a front, the structural leader's path is copied, shifted by the
        /// symbol's offset from its start.
        /// </summary>
        public MLeader CreateTag(BlockTableRecord modelSpace, BRANONOAdvancedConnectionTagData symbolToTag, Vector3d tagDirection, BRANONOProjectData pd, LineSegment3d front, MLeader structMleader, Transaction tr)
        {
            MLeader mleader = null;
            // Any failed check returns null. Model space must already be open for write because
            // the new leader is appended to it. A zero-length direction would leave nothing to
            // normalise.
            if (pd != null && !tagDirection.IsZeroLength() && symbolToTag != null && modelSpace != null && modelSpace.IsWriteEnabled)
            {
                // ErrorPoint marks a point not found yet. A leader is created only after both
                // points have been replaced by real ones.
                Point3d midPoint = CadGeometryAndEntityExtensions.ErrorPoint, dogLegPoint = CadGeometryAndEntityExtensions.ErrorPoint;
                var additionalSymbolPoints = new List<Point3d>();
                // Normalised so that distances along it are in drawing units. Example: (3, 4, 0)
                // becomes (0.6, 0.8, 0).
                tagDirection = tagDirection / tagDirection.Length;
                // Example for the left test below: a direction of (-1, 0, 0) lies beyond 95
                // degrees and counts as pointing left. (0, 1, 0), at 90 degrees, counts as
                // pointing right, so near-vertical tags keep a right-hand dogleg.
                double angle = tagDirection.GetAngleFromXAxis();
                // Directions beyond plus or minus 95 degrees point left, so the dogleg is flipped
                // and the content is moved left by its width plus twice the dogleg length.
                bool pointsLeft = angle > GeometryUtils.ToRadian(95) || angle < GeometryUtils.ToRadian(-95);
                if (front != null && (front).StartPoint != (front).EndPoint)
                {
                    // A SymbolHandle of -1 marks a plain tag with no symbol, so the start sits on
                    // the front midpoint. A symbol whose midpoint cannot be read falls back to
                    // that midpoint too.
                    midPoint = symbolToTag.SymbolHandle == -1L ? (front).MidPoint : GetSymbolMidpoint(symbolToTag.SymbolHandle, tr) ?? (front).MidPoint;
                    // Example: a front midpoint of (10, 0), a direction of (0, -1, 0) and a length
                    // of 14 give a dogleg line through (10, -14), perpendicular to the direction.
                    var leaderLine = new Line3d((front).MidPoint + GetAdjustedLeaderLength() * tagDirection, tagDirection.GetPerpendicularVector());
                    // The dogleg point is where the line from the start along the tag direction
                    // crosses the dogleg line, so a symbol off the midpoint keeps its sideways
                    // offset. Example: a start of (12, 0) with the line above gives (12, -14).
                    var intersections = new Line3d(midPoint, tagDirection).IntersectWith(leaderLine);
                    if (intersections != null && intersections.Any())
                        dogLegPoint = (intersections.First());
                }
                else
                {
                    // With no front, the path comes from the structural leader. A null or empty
                    // structural leader leaves both points as ErrorPoint, and no tag is made.
                    var structureVertices = structMleader?.GetLeaderIndexes();
                    if (structureVertices != null && structureVertices.Count > 0 && structMleader?.GetLeaderLineIndexes((int)structureVertices[0]) is ArrayList lIndexes && lIndexes.Count > 0)
                    {
                        var structureStart = structMleader.GetFirstVertex_SAFE(0).ZeroZ();
                        midPoint = symbolToTag.SymbolHandle == -1L ? structureStart : GetSymbolMidpoint(symbolToTag.SymbolHandle, tr) ?? structureStart;
                        // Example: a structural start of (0, 0) and a symbol at (3, 1) give an
                        // offset of (3, 1), so a structural end at (10, 5) becomes a dogleg point
                        // of (13, 6).
                        var offset = midPoint - structureStart;
                        // Middle vertices of the structural leader are copied, and its first and
                        // last vertices are replaced by midPoint and dogLegPoint.
                        for (int x = structMleader.VerticesCount(0), i = 1; i < x - 1; i++)
                            additionalSymbolPoints.Add(structMleader.GetVertex_SAFE(0, i).ZeroZ() + offset);
                        dogLegPoint = structMleader.GetLastVertex_SAFE(0).ZeroZ() + offset;
                    }
                }

                // Nothing is added to the drawing unless both points were found, so a null return
                // leaves model space unchanged.
                if (!(midPoint.IsErrorPoint() || dogLegPoint.IsErrorPoint()))
                {
                    mleader = new MLeader();
                    // The leader must be in the database before SetUID and ToHandle below, because
                    // they need its ObjectId and handle.
                    modelSpace.AppendEntity(mleader); tr.AddNewlyCreatedDBObject(mleader, true);
                    var index = mleader.AddLeader();
                    var leaderLineIndex = mleader.AddLeaderLine(index);

                    try
                    {
                        // A new leader line can come with default vertices, which are cleared so
                        // that the points below are its only ones.
                        for (int vertexIndex = mleader.VerticesCount(leaderLineIndex); vertexIndex > 0; vertexIndex--)
                            mleader.RemoveLastVertex(leaderLineIndex);
                    }
                    catch
                    {
                    }
                    // Vertices run from the arrow end to the landing: the start point, then any
                    // copied structural vertices, then the dogleg point where the content
                    // attaches.
                    mleader.AddFirstVertex(leaderLineIndex, midPoint);
                    foreach (var vert in additionalSymbolPoints)
                        mleader.AddLastVertex(leaderLineIndex, vert);
                    mleader.AddLastVertex(leaderLineIndex, dogLegPoint);
                    try
                    {
                        // Style, layer and dogleg are set inside one try, so a failure here leaves
                        // a leader with default formatting, and its UID is still recorded below.
                        mleader.MLeaderStyle = LeaderStyle;
                        mleader.LayerId = GetLeaderLayer(tr);
                        if (PlanSettings.LollipopTag)
                        {
                            // Lollipop tags have no dogleg and no landing gap, so the content sits
                            // directly on the last vertex.
                            mleader.SetDoglegLength(index, 0.0);
                            mleader.LandingGap = 0.0;
                        }
                        else
                        {
                            // The dogleg points along -X for left-pointing tags and +X otherwise,
                            // so the landing continues the leader's horizontal heading.
                            mleader.SetDogleg(index, new Vector3d((pointsLeft ? -1 : 1), 0, 0));
                            // The structural leader's dogleg length is reused when it is over 0.1,
                            // otherwise 2.0.
                            mleader.SetDoglegLength(index, structMleader?.DoglegLength is double len && len > 0.1 ? len : 2.0);
                            if (pointsLeft)
                            {
                                var bbox = mleader.GetContentGeomExtents();
                                // Example: content extents 10 units wide with a dogleg length of 2
                                // give a move of (-14, 0, 0).
                                mleader.MoveMLeader(new Vector3d(bbox.MinPoint.X - bbox.MaxPoint.X - 2 * mleader.DoglegLength, 0, 0), MoveType.MoveContentAndDoglegPoints);
                            }
                        }

                    }
                    catch { }
                    var uid = Guid.NewGuid();
                    // The same GUID is set on the leader and used as the dictionary key below,
                    // which pairs the two.
                    mleader.SetUID(uid, tr);
                    // Each tag gets a new GUID recorded against its handle so it can be found
                    // again later.
                    Data.UidToHandleDataDictionary.SetValue(__doc, uid, new BRANONOUidLinkData(uid, mleader.ObjectId.ToHandle() ?? -1L), tr);
                }
            }
            // Null when the inputs were rejected or no points were found. Callers then write no
            // tag records.
            return mleader;
        }

        /// <summary>
        /// Tags a single block from the front or back edge chosen by TagFromBack. For elevation
        /// drawings only, the bottom or top edge is used instead.
        /// </summary>
        public ObjectId TagBlockForRenumberer(ObjectId brId, Transaction tr)
        {
            // Besides picking the edge, isBack negates the computed direction below, so the tag
            // leaves the back edge outward.
            bool isBack = PlanSettings.TagFromBack;
            var br = tr.GetObject(brId, OpenMode.ForRead) as BlockReference;
            var handle = brId.ToHandle() ?? -1L;
            var bd = Data.BlockDataDictionary[handle];
            // Project data is looked up by the block handle. When it is missing, CreateTag returns
            // null and no tag is made.
            var pd = Data.GetProjectData(bd.Handle);
            // CreateTag refuses a model space that is not write-enabled, so this record must come
            // back open for write.
            var modelSpace = __doc.Database.GetModelSpace(tr, true);

            // ZeroZ is applied only to the plan branch of this expression.
            LineSegment3d front = (bd != null && bd.DrawingType == DrawingType.CadElevation) ? (isBack ? CalcBottom(br, tr) : CalcTop(br, tr)) : (isBack ? CalcBack(br, tr) : CalcFront(br, tr)).ZeroZ();
            Vector3d tagDirection;
            if (front != null)
            {
                // Example: a front running along +X gives a direction of (0, -1, 0). Tagging from
                // the back turns it into (0, 1, 0).
                tagDirection = CalcFrontDirection(front);
                if (isBack)
                    tagDirection = tagDirection.Negate();
            }
            else
            {
                // With no edge found, the direction comes from half the extents plus the tag
                // offset, taken along the block rotation, and a two-unit front is built
                // perpendicular to it.
                tagDirection = new Vector3d((((br).GeometricExtents.MaxPoint.X - (br).GeometricExtents.MinPoint.X) / 2.0 + TagOffsetFromStructureTag) * Math.Cos(br.Rotation), (((br).GeometricExtents.MaxPoint.Y - (br).GeometricExtents.MinPoint.Y) / 2.0 + TagOffsetFromStructureTag) * Math.Sin(br.Rotation), 0);
                var ctr = (br).GeometricExtents.Center();
                var perp = tagDirection.GetPerpendicularVector();
                front = new LineSegment3d(new Point3d(ctr.X - perp.X, ctr.Y - perp.Y, 0), new Point3d(ctr.X + perp.X, ctr.Y + perp.Y, 0));
            }
            // A SymbolHandle of -1 makes CreateTag start at the front midpoint. Passing no
            // structural leader means it never copies a structural path, so a front is always
            // supplied here.
            var newMLeader = CreateTag(modelSpace, new BRANONOAdvancedConnectionTagData() { SymbolHandle = -1L }, tagDirection, pd, front, null, tr);
            if (newMLeader != null)
            {
                // Recorded as the auto-tag pass records its tags, so the renumberer finds the
                // leader's data and the block counts as tagged.
                var h = newMLeader.ObjectId.ToHandle() ?? -1L;
                // TagDirection records which side the tag was placed on. FlipTags updates the same
                // field when it moves a tag.
                var adtdata = new AQXMLeaderData() { BRANONODrawingId = pd.BRANONODrawingId, FileName = pd.FileName, Handle = h, LeaderPlanType = LeaderPlanType, MLeaderId = Guid.NewGuid(), TagDirection = isBack ? TagLocation.Back : TagLocation.Front };
                adtdata.AutoTaggedLeaderTypes.Add(LeaderPlanType);
                Data.MLeaderDataDictionary.SetValue(__doc, h, adtdata, tr);
                // Links are written both ways, block to leaders and leader to blocks, so either
                // handle finds the other. They use the project data's handle for the block side.
                Data.AddBlockLeaderLink(pd.Handle, h, BlockLeaderLinkType.BlockHandleToLeaders, __doc, tr);
                Data.AddBlockLeaderLink(h, pd.Handle, BlockLeaderLinkType.LeaderHandleToBlocks, __doc, tr);
                // Both the leader flag and the symbol flag are set even though no symbol was
                // inserted, so ShouldTagBlock treats this block as fully tagged for this plan
                // type.
                bd.AddTaggedLeaderType(LeaderPlanType);
                bd.AddTaggedSymbolType(LeaderPlanType);
                Data.BlockDataDictionary.SetValue(__doc, bd.Handle, bd, tr);
            }
            // ObjectId.Null when no tag was made.
            return newMLeader?.ObjectId ?? ObjectId.Null;
        }

        /// <summary>
        /// Runs the whole auto-tag pass. For non-structural plans it first adds tags that branch
        /// off existing structural leaders. Then it tags blocks that have a front or back edge.
        /// Then it tags blocks with no such edge from their extents and rotation. Symbol blocks
        /// rejected by the callbacks are erased at the end.
        /// </summary>
        public void AdvancedTagAQBlocks(bool tagBlocksWithoutConnections, BRANONOAdvancedTagSettings advancedTagSettings, List<BRANONOAdvancedTagData> advancedTagData, Func<BRANONOPlanSettings, string, IEnumerable<BRANONOConnectionSettings>> getAttribConnection, Action<MLeader, Transaction> afterMLeaderAdded, Transaction tr)
        {
            // Tag data is filtered to the current plan type before use, because
            // GetNextAdvancedData reads this property.
            AdvancedTagData = advancedTagData.Select(p => p.GetFiltered(LeaderPlanType)).ToList();
            AdvancedTagSettings = advancedTagSettings;
            var blockTable = tr.GetObject(__db.BlockTableId, OpenMode.ForRead) as BlockTable;
            // Model space is opened for write because SortConnections and CreateTag both append to
            // it.
            var modelSpace = tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;
            // Leader data grouped by sub line item. The branching pass uses it to skip structural
            // leaders whose item already has a top-level tag of this plan type.
            var idsToReuse = Data.GetLeaderDataBySubLineItemId(true);
            var allPds = Data.GetAllProjectData().Where(p => !p.IsDeleted).ToList();
            // Chosen edge per block handle. It is filled by the first edge loop and consumed by
            // the second.
            var emptySpaceLookup = new Dictionary<long, LineSegment3d>();
            // Caches each handle's block reference, or null when the handle is invalid or is not a
            // block, so repeated lookups do not reopen the object.
            var handleToBlockReferenceLookup = new Dictionary<long, BlockReference>();

            var handleToMLeaderLookup = new Dictionary<long, MLeader>();
            // Filled by the afterSymbolAdded callbacks in the edge loop and in the no-edge loop.
            var brsToRemoveFromTrans = new List<BlockReference>();
            // Blocks whose edge search returned null. The last loop tags them from their extents
            // and rotation.
            var blocksWithoutFront = new List<BlockReference>();
            // Maps a sub line item to its first new tag while SingleTagForLineItem is on. It is
            // shared by the edge loop and the no-edge loop, so a block with no edge can join a tag
            // made for a block that had one.
            var firstTagBySubLineItem = new Dictionary<Guid, MLeader>();

            BlockReference getBlockReference(long handle)
            {
                if (!handleToBlockReferenceLookup.ContainsKey(handle))
                {
                    var id = handle.ToObjectId(__doc);
                    handleToBlockReferenceLookup[handle] = id != ObjectId.Null && tr.GetObject(id, OpenMode.ForRead) is BlockReference br ? br : null;
                }
                return handleToBlockReferenceLookup[handle];
            }

            MLeader getMLeader(long handle)
            {
                // This checks the block-reference cache rather than the MLeader cache.
                if (!handleToBlockReferenceLookup.ContainsKey(handle))
                {
                    var id = handle.ToObjectId(__doc);
                    handleToMLeaderLookup[handle] = id != ObjectId.Null && tr.GetObject(id, OpenMode.ForRead) is MLeader ml ? ml : null;
                }
                return handleToMLeaderLookup[handle];
            }

            // Structural and elevation plans are the parents other leaders come from, so they have
            // no structural leaders to branch from.
            if (LeaderPlanType != LeaderPlanTypes.Structural && LeaderPlanType != LeaderPlanTypes.Elevation && IntersectChecker != null)
            {
                // Only live structural leaders that have not yet been auto-tagged for this plan
                // type are picked.
                var mldList = Data.CustomTagMLeaderDataDictionary.ReadOnlyDictionary.Values.Where(p => !p.IsDeleted && p.Handle != -1L && p.LeaderPlanType == LeaderPlanTypes.Structural && !p.AutoTaggedLeaderTypes.Contains(LeaderPlanType)).ToList();
                // Per-leader working sets: placed symbols keyed by symbol handle, candidate
                // connections, and the inserted symbols in order for collision handling.
                var connectionHandlesToMatchingPds = new Dictionary<long, ConnectionDetails>();
                var connectionUtilityDetails = new List<ConnectionDetails>();
                var trackedConnectionPointsInOrder = new List<SymbolDetails>();
                foreach (var mld in mldList)
                {
                    // These collections are shared across iterations and are cleared for every
                    // leader.
                    connectionHandlesToMatchingPds.Clear();
                    connectionUtilityDetails.Clear();
                    trackedConnectionPointsInOrder.Clear();
                    var pd = Data.GetProjectDataForLeader(mld.Handle);
                    var mleaderid = mld.Handle.ToObjectId(__doc);
                    var leader = mleaderid.IsNull ? null : tr.GetObject(mleaderid, OpenMode.ForRead) as MLeader;
                    // A sub line item is required because the connection lookup and the skip check
                    // below are both keyed by it.
                    if (leader == null || pd == null || pd.ProjectId == null || pd.SubLineItemId == null)
                        continue;
                    // The leader is skipped when its sub line item already has a top-level leader
                    // of this plan type.
                    if (idsToReuse.ContainsKey(pd.SubLineItemId ?? Guid.Empty) && idsToReuse[pd.SubLineItemId ?? Guid.Empty].Any(p => p.LeaderPlanType == LeaderPlanType && p.ParentMLeaderId == Guid.Empty))
                        continue;
                    var startPoint = leader.GetFirstVertex_SAFE(0);
                    var endPoint = leader.GetVertex_SAFE(0, 1);
                    if (!startPoint.IsErrorPoint() && !endPoint.IsErrorPoint())
                    {
                        // Passed to CreateTag without normalising, because CreateTag normalises
                        // it.
                        var dir = endPoint - startPoint;
                        var fromFrontRay = new Ray3d(startPoint, endPoint);
                        var stackDirection = fromFrontRay.Direction;
                        var perpStackDirection = stackDirection.GetPerpendicularVector();
                        var halfPerpVector = perpStackDirection.DivideBy(2);

                        try
                        {
                            // Connections here use the leader start as their default point and
                            // have no block. Only utility counts can produce them, since
                            // attributes are read from a block.
                            if (pd.SubLineItemId is Guid g)
                                connectionUtilityDetails.AddRange(GetConnectionDetails(g, getAttribConnection, startPoint, null, tr));
                        }
                        catch { }
                        // With no connections, nothing is inserted or tagged and the leader is not
                        // marked, so it is picked up again by a later pass.
                        if (connectionUtilityDetails.Any())
                        {
                            // Symbols are rotated to the angle of the structural leader's first
                            // segment.
                            SortConnections(connectionUtilityDetails, connectionHandlesToMatchingPds, trackedConnectionPointsInOrder, pd, (cd) => GeometryUtils.Angle(fromFrontRay) ?? (fromFrontRay.Direction.GetAngleTo(new Vector3d(0, 1, 0)) - Math.PI / 2), (symbolBR) => true, modelSpace, tr);
                            try
                            {
                                // The front used for collisions is a segment of unit length
                                // centered on the leader start, perpendicular to the first
                                // segment.
                                HandleCollisions(trackedConnectionPointsInOrder, new LineSegment3d(startPoint.Subtract(halfPerpVector), startPoint.Add(halfPerpVector)), tr);
                            }
                            catch { }
                            if (connectionHandlesToMatchingPds.Any())
                            {
                                // Marks the structural leader's data for this plan type. This is
                                // the flag the selection at the top of this pass tests.
                                mld.AutoTaggedLeaderTypes.Add(LeaderPlanType);
                                var nextAdvancedData = GetNextAdvancedData(pd, connectionHandlesToMatchingPds, tr);
                                foreach (var symbolToTag in nextAdvancedData)
                                {
                                    // front is null, so CreateTag copies the structural leader's
                                    // path, shifted to each symbol's midpoint.
                                    var newMLeader = CreateTag(modelSpace, symbolToTag, dir, pd, null, leader, tr);
                                    if (newMLeader != null)
                                    {
                                        var h = newMLeader.ObjectId.ToHandle() ?? -1;
                                        // ParentMLeaderId ties the new tag to the structural
                                        // leader. Such child tags are excluded by the idsToReuse
                                        // check, which looks only for top-level tags.
                                        var adtdata = new AQXMLeaderData() { BRANONODrawingId = mld.BRANONODrawingId, FileName = mld.FileName, Handle = h, LeaderPlanType = LeaderPlanType, MLeaderId = Guid.NewGuid(), ParentMLeaderId = mld.MLeaderId };
                                        adtdata.AutoTaggedLeaderTypes.Add(LeaderPlanType);
                                        var id = Guid.NewGuid();
                                        newMLeader.SetUID(id, tr);

                                        Data.UidToHandleDataDictionary.SetValue(__doc, id, new BRANONOUidLinkData(id, h), tr);
                                        // Recorded in CustomTagMLeaderDataDictionary, the same
                                        // store the structural leaders were read from, rather than
                                        // in MLeaderDataDictionary.
                                        Data.CustomTagMLeaderDataDictionary.SetValue(__doc, h, adtdata, tr);
                                        // Leader and block links are written only for tags tied to
                                        // a symbol. A plain tag with handle -1 gets none.
                                        if (symbolToTag.SymbolHandle != -1L)
                                        {
                                            // A new leader-to-blocks link is built for the new
                                            // handle and replaces any entry stored under it.
                                            var link = new BRANONOBlockLeaderLink(h) { LinkType = BlockLeaderLinkType.LeaderHandleToBlocks };
                                            link.LinkedHandles.Add(pd.Handle);

                                            Data.CustomTagLeaderLinkDataDictionary.SetValue(__doc, link.Handle, link, tr);

                                            // An existing block-to-leaders link is reused so
                                            // earlier leaders stay listed, and the new handle is
                                            // appended to it.
                                            link = Data.CustomTagLeaderLinkDataDictionary.HasKey(pd.Handle) ? Data.CustomTagLeaderLinkDataDictionary[pd.Handle] : new BRANONOBlockLeaderLink(pd.Handle, BlockLeaderLinkType.BlockHandleToLeaders, new List<long>());
                                            link.LinkedHandles.Add(h);

                                            Data.CustomTagLeaderLinkDataDictionary.SetValue(__doc, pd.Handle, link, tr);

                                            var tagData = Data.GetAdvancedTagData(pd.Handle);
                                            Data.AdvancedTagDataDictionary.SetValue(__doc, pd.Handle, tagData, tr);
                                        }
                                        // Runs after the tag's records are saved, so the callback
                                        // sees its data.
                                        if (afterMLeaderAdded != null)
                                            afterMLeaderAdded(newMLeader, tr);
                                        if (AdvancedTagSettings.LineForEachSymbol)
                                        {
                                            CreateMultilineTag(newMLeader, nextAdvancedData.Where(p => p.SymbolHandle != -1L && p.SymbolHandle != symbolToTag.SymbolHandle).Select(p => GetSymbolMidpoint(p.SymbolHandle, tr)).Where(p => p.HasValue).Select(p => p.Value).ToList());
                                            // After LineForEachSymbol has joined all the other
                                            // symbols to this tag, no further tags are made for
                                            // this leader.
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // First pass: the tagging edge of each block is found, the bottom or top edge for
            // elevation and side drawings and the back or front otherwise. Blocks with no such
            // edge are handled in the last loop.
            foreach (var bd in Data.BlockDataDictionary.ReadOnlyDictionary.Values.Where(p => ShouldTagBlock(p)))
            {
                // Blocks whose handle no longer opens as a block reference are dropped from both
                // lists.
                var br = getBlockReference(bd.Handle);
                if (br != null)
                {
                    var next = PlanSettings.TagFromBack ? (EnumExtensions.IsIn(bd.DrawingType, DrawingType.CadElevation, DrawingType.CadSide) ? CalcBottom(br, tr).ZeroZ() : CalcBack(br, tr).ZeroZ()) : (EnumExtensions.IsIn(bd.DrawingType, DrawingType.CadElevation, DrawingType.CadSide) ? CalcTop(br, tr).ZeroZ() : CalcFront(br, tr).ZeroZ());
                    if (next != null)
                        emptySpaceLookup.Add(bd.Handle, next);
                    else
                        blocksWithoutFront.Add(br);
                }
            }
            // Second set of working collections. It is shared by the edge loop and the no-edge
            // loop and cleared for each block.
            var connectionHandlesToMatchingPds2 = new Dictionary<long, ConnectionDetails>();
            var connectionUtilityDetails2 = new List<ConnectionDetails>();
            var trackedConnectionPointsInOrder2 = new List<SymbolDetails>();
            foreach (var handleSetInfo in emptySpaceLookup)
            {
                var handle = handleSetInfo.Key;
                // Project data is looked up by block handle, and blocks without it are not tagged.
                var pd = Data.GetProjectData(handle);
                // Accessories are tagged only when TagSublineItems is on.
                if (pd != null && (PlanSettings.TagSublineItems || (!PlanSettings.TagSublineItems && pd.IsAccessory != true)))
                {
                    connectionHandlesToMatchingPds2.Clear();
                    connectionUtilityDetails2.Clear();
                    trackedConnectionPointsInOrder2.Clear();
                    var front = handleSetInfo.Value;
                    // When tagging from the back, the tag direction is reversed while the ray used
                    // for symbol rotation still uses the front direction.
                    var dir = PlanSettings.TagFromBack ? CalcFrontDirection(front).Negate() : CalcFrontDirection(front);
                    var fromFrontRay = new Ray3d(front.PointOnLine.ZeroZ(), CalcFrontDirection(front));
                    var br = getBlockReference(handle);
                    var blockData = Data.BlockDataDictionary.GetOrDefault(handle, null);
                    Point3d? firstPointFromSymbol = null;
                    // The block center is the default point for connections with no attribute.
                    // Unpaired utility connections all start there until HandleCollisions spreads
                    // them.
                    var defaultConnectionPoint = br.GeometricExtents.Center();
                    // A null sub line item matches only LineItemUtils entries whose id is also
                    // null.
                    connectionUtilityDetails2.AddRange(GetConnectionDetails(pd?.SubLineItemId, getAttribConnection, defaultConnectionPoint, br, tr));
                    // firstPointFromSymbol stays null when there are no connections and
                    // tagBlocksWithoutConnections is off. It serves only as a fallback start in
                    // the single-tag branch.
                    if (tagBlocksWithoutConnections || connectionUtilityDetails2.Any())
                        firstPointFromSymbol = front.MidPoint;

                    SortConnections(connectionUtilityDetails2, connectionHandlesToMatchingPds2, trackedConnectionPointsInOrder2, pd, (cd) => GeometryUtils.Angle(fromFrontRay) ?? (fromFrontRay.Direction.GetAngleTo(new Vector3d(0, 1, 0)) - Math.PI / 2), (symbolBR) =>
                    {
                        // Blocks that already have symbols of this type get no new symbols, and
                        // the symbol just inserted is queued for erasure.
                        if (blockData.AutoTaggedSymbolTypes.Contains(LeaderPlanType))
                        {
                            brsToRemoveFromTrans.Add(symbolBR);
                            return false;
                        }
                        return true;
                    }, modelSpace, tr);

                    HandleCollisions(trackedConnectionPointsInOrder2, front, tr);


                    // A block gets a tag when a symbol was placed, or when blocks without
                    // connections are to be tagged as well.
                    bool addTag = connectionHandlesToMatchingPds2.Any() || tagBlocksWithoutConnections;
                    // With no placed symbols, the list comes back empty. Unless addTag forces a
                    // plain entry below, the loop then does nothing.
                    var nextAdvancedData = GetNextAdvancedData(pd, connectionHandlesToMatchingPds2, tr);
                    // When there are no symbols but tagging is still required, one plain tag with
                    // no symbol handle is made.
                    if (addTag && !nextAdvancedData.Any())
                        nextAdvancedData.Add(new BRANONOAdvancedConnectionTagData() { SymbolHandle = -1L });
                    foreach (var symbolToTag in nextAdvancedData)
                    {
                        // Non-structural plans find the block's structural leader, so CreateTag
                        // can reuse its dogleg length and the new tag can record it as its parent.
                        var structureLeaderData = LeaderPlanType.IsIn(LeaderPlanTypes.Structural, LeaderPlanTypes.Elevation) ? null : Data.GetLeaderDataForBlockByLeaderType(pd.Handle, LeaderPlanTypes.Structural);
                        // A structural record that is not valid is not opened, and the tag then
                        // has no parent leader.
                        var structureMleader = structureLeaderData?.IsValid == true ? getMLeader(structureLeaderData.Handle) : null;
                        // With SingleTagForLineItem on, later blocks of the same sub line item add
                        // leader lines to the first tag instead of making a new one.
                        if (AdvancedTagSettings.SingleTagForLineItem && firstTagBySubLineItem.ContainsKey(pd.SubLineItemId ?? Guid.Empty))
                        {
                            // The start falls back from the symbol's midpoint to the front
                            // midpoint, and then to the block center.
                            var midPoint = GetSymbolMidpoint(symbolToTag.SymbolHandle, tr) ?? firstPointFromSymbol ?? defaultConnectionPoint;
                            var additionalPoints = new List<Point3d>() { midPoint };
                            if (AdvancedTagSettings.LineForEachSymbol)
                                additionalPoints.AddRange(nextAdvancedData.Where(p => p.SymbolHandle != -1L && p.SymbolHandle != symbolToTag.SymbolHandle).Select(p => GetSymbolMidpoint(p.SymbolHandle, tr)).Where(p => p.HasValue).Select(p => p.Value));
                            CreateMultilineTag(firstTagBySubLineItem[pd.SubLineItemId ?? Guid.Empty], additionalPoints);
                            // break stops after one branch for this block, so with
                            // LineForEachSymbol off, only the first symbol gets a line to the
                            // shared tag.
                            break;
                        }
                        else
                        {
                            // dir already points out of the back when tagging from the back, and
                            // front is the edge chosen in the first loop.
                            var newMLeader = CreateTag(modelSpace, symbolToTag, dir, pd, front, structureMleader, tr);
                            if (newMLeader != null)
                            {
                                // Only the first tag of each sub line item is recorded, so later
                                // blocks of that item reach the branch above.
                                if (AdvancedTagSettings.SingleTagForLineItem && pd.SubLineItemId is Guid g2)
                                    firstTagBySubLineItem.Add(g2, newMLeader);
                                var h = newMLeader.ObjectId.ToHandle() ?? -1L;
                                // ParentMLeaderId is the structural leader's id when one exists.
                                // Otherwise it is Guid.Empty, which makes the tag top-level.
                                var adtdata = new AQXMLeaderData() { BRANONODrawingId = pd.BRANONODrawingId, FileName = pd.FileName, Handle = h, LeaderPlanType = LeaderPlanType, MLeaderId = Guid.NewGuid(), ParentMLeaderId = structureLeaderData?.MLeaderId ?? Guid.Empty, TagDirection = PlanSettings.TagFromBack ? TagLocation.Back : TagLocation.Front };
                                adtdata.AutoTaggedLeaderTypes.Add(LeaderPlanType);
                                Data.MLeaderDataDictionary.SetValue(__doc, h, adtdata, tr);
                                Data.AddBlockLeaderLink(pd.Handle, h, BlockLeaderLinkType.BlockHandleToLeaders, __doc, tr);
                                Data.AddBlockLeaderLink(h, pd.Handle, BlockLeaderLinkType.LeaderHandleToBlocks, __doc, tr);
                                // blockData may be null when the block has no entry. The leader
                                // links above are still written.
                                if (blockData != null)
                                {
                                    blockData.AddTaggedLeaderType(LeaderPlanType);
                                    blockData.AddTaggedSymbolType(LeaderPlanType);
                                    Data.BlockDataDictionary.SetValue(__doc, blockData.Handle, blockData, tr);
                                }
                                if (afterMLeaderAdded != null)
                                    afterMLeaderAdded(newMLeader, tr);
                                // With LineForEachSymbol, the first tag takes a branch to every
                                // other placed symbol and the loop stops, so one tag covers them
                                // all.
                                if (AdvancedTagSettings.LineForEachSymbol)
                                {
                                    CreateMultilineTag(newMLeader, nextAdvancedData.Where(p => p.SymbolHandle != -1L && p.SymbolHandle != symbolToTag.SymbolHandle).Select(p => GetSymbolMidpoint(p.SymbolHandle, tr)).Where(p => p.HasValue).Select(p => p.Value).ToList());
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            // Blocks without an edge are tagged from their center and rotation. They get an extra
            // check that also looks for existing leader data of this plan type.
            foreach (var br in blocksWithoutFront)
            {
                connectionHandlesToMatchingPds2.Clear();
                trackedConnectionPointsInOrder2.Clear();
                var handle = br.ObjectId.ToHandle() ?? -1L;
                var blockData = Data.BlockDataDictionary.GetOrDefault(handle, null);
                var pd = Data.GetProjectData(handle);
                // A block counts as already tagged if either its flag is set or leader data of
                // this type exists for it.
                var alreadyTagged = blockData?.AutoTaggedLeaderTypes?.Contains(LeaderPlanType) ?? false;
                if (!alreadyTagged)
                    alreadyTagged = Data.GetLeaderDataForBlockByLeaderType(handle, LeaderPlanType) != null;
                if (!alreadyTagged && pd != null)
                {
                    // A block with no extents leaves center as ErrorPoint and is skipped.
                    var center = CadGeometryAndEntityExtensions.ErrorPoint;
                    try
                    {
                        center = br.GeometricExtents.Center();
                    }
                    catch { }
                    if (!center.IsErrorPoint())
                    {
                        var connectionDetails = GetConnectionDetails(pd?.SubLineItemId, getAttribConnection, center, br, tr);
                        // Symbols here take the block's own rotation rather than an angle taken
                        // from a front.
                        SortConnections(connectionDetails, connectionHandlesToMatchingPds2, trackedConnectionPointsInOrder2, pd, (cd) => br.Rotation, (symbolBR) =>
                        {
                            if (blockData.AutoTaggedSymbolTypes.Contains(LeaderPlanType))
                            {
                                brsToRemoveFromTrans.Add(symbolBR);
                                return false;
                            }
                            return true;
                        }, modelSpace, tr);
                        try
                        {
                            // Example: extents 10 by 4 with a rotation of 0 give a segment from
                            // the center to the center plus (5, 0, 0). It serves only as a
                            // direction line for projecting the symbols.
                            HandleCollisions(trackedConnectionPointsInOrder2, new LineSegment3d(center, center.Add(new Vector3d(((br).GeometricExtents.MaxPoint.X - (br).GeometricExtents.MinPoint.X) / 2.0 * Math.Cos(br.Rotation), ((br).GeometricExtents.MaxPoint.Y - (br).GeometricExtents.MinPoint.Y) / 2.0 * Math.Sin(br.Rotation), 0))), tr);
                        }
                        catch { }
                        bool addTag = connectionHandlesToMatchingPds2.Any() || tagBlocksWithoutConnections;
                        var nextAdvancedData = GetNextAdvancedData(pd, connectionHandlesToMatchingPds2, tr);
                        if (addTag && !nextAdvancedData.Any())
                            nextAdvancedData.Add(new BRANONOAdvancedConnectionTagData() { SymbolHandle = -1L });
                        // Example: extents 10 by 4, a rotation of 0 and an offset of 5 give (10,
                        // 0, 0). At 90 degrees the same numbers give about (0, 7, 0).
                        var tagDirection = new Vector3d((((br).GeometricExtents.MaxPoint.X - (br).GeometricExtents.MinPoint.X) / 2.0 + TagOffsetFromStructureTag) * Math.Cos(br.Rotation), (((br).GeometricExtents.MaxPoint.Y - (br).GeometricExtents.MinPoint.Y) / 2.0 + TagOffsetFromStructureTag) * Math.Sin(br.Rotation), 0);
                        var perp = tagDirection.GetPerpendicularVector();
                        var unitPerp = perp.DivideBy(perp.Length);
                        // The front is a short segment, 0.2 units long, centered on the block
                        // center and perpendicular to the tag direction.
                        var front = new LineSegment3d(center - unitPerp.DivideBy(10.0), center + unitPerp.DivideBy(10.0));
                        foreach (var symbolToTag in nextAdvancedData)
                        {
                            var structureLeaderData = LeaderPlanType.IsIn(LeaderPlanTypes.Structural, LeaderPlanTypes.Elevation) ? null : Data.GetLeaderDataForBlockByLeaderType(pd.Handle, LeaderPlanTypes.Structural);
                            var structureMleader = structureLeaderData != null ? getMLeader(structureLeaderData.Handle) : null;
                            if (AdvancedTagSettings.SingleTagForLineItem && firstTagBySubLineItem.ContainsKey(pd.SubLineItemId ?? Guid.Empty))
                            {
                                // The start falls back to the block center when the symbol's
                                // midpoint cannot be read.
                                var midPoint = GetSymbolMidpoint(symbolToTag.SymbolHandle, tr) ?? center;
                                var additionalPoints = new List<Point3d>() { midPoint };
                                if (AdvancedTagSettings.LineForEachSymbol)
                                    additionalPoints.AddRange(nextAdvancedData.Where(p => p.SymbolHandle != -1L && p.SymbolHandle != symbolToTag.SymbolHandle).Select(p => GetSymbolMidpoint(p.SymbolHandle, tr)).Where(p => p.HasValue).Select(p => p.Value));
                                CreateMultilineTag(firstTagBySubLineItem[pd.SubLineItemId ?? Guid.Empty], additionalPoints);
                                break;
                            }
                            // CreateTag normalises tagDirection, so only its angle matters. The
                            // dogleg line sits GetAdjustedLeaderLength beyond the short front's
                            // midpoint.
                            var newMLeader = CreateTag(modelSpace, symbolToTag, tagDirection, pd, front, structureMleader, tr);
                            if (newMLeader != null)
                            {
                                if (AdvancedTagSettings.SingleTagForLineItem && pd.SubLineItemId is Guid g3)
                                    firstTagBySubLineItem.Add(g3, newMLeader);
                                var h = newMLeader.ObjectId.ToHandle() ?? -1L;
                                var adtdata = new AQXMLeaderData() { BRANONODrawingId = pd.BRANONODrawingId, FileName = pd.FileName, Handle = h, LeaderPlanType = LeaderPlanType, MLeaderId = Guid.NewGuid(), ParentMLeaderId = structureLeaderData?.MLeaderId ?? Guid.Empty, TagDirection = PlanSettings.TagFromBack ? TagLocation.Back : TagLocation.Front };
                                adtdata.AutoTaggedLeaderTypes.Add(LeaderPlanType);
                                Data.MLeaderDataDictionary.SetValue(__doc, h, adtdata, tr);
                                Data.AddBlockLeaderLink(pd.Handle, h, BlockLeaderLinkType.BlockHandleToLeaders, __doc, tr);
                                Data.AddBlockLeaderLink(h, pd.Handle, BlockLeaderLinkType.LeaderHandleToBlocks, __doc, tr);
                                if (blockData != null)
                                {
                                    blockData.AddTaggedLeaderType(LeaderPlanType);
                                    blockData.AddTaggedSymbolType(LeaderPlanType);
                                    Data.BlockDataDictionary.SetValue(__doc, blockData.Handle, blockData, tr);
                                }
                                if (afterMLeaderAdded != null)
                                    afterMLeaderAdded(newMLeader, tr);
                                if (AdvancedTagSettings.LineForEachSymbol)
                                {
                                    CreateMultilineTag(newMLeader, nextAdvancedData.Where(p => p.SymbolHandle != -1L && p.SymbolHandle != symbolToTag.SymbolHandle).Select(p => GetSymbolMidpoint(p.SymbolHandle, tr)).Where(p => p.HasValue).Select(p => p.Value).ToList());
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            // Rejected symbols were appended to model space but never added to the transaction, so
            // they are erased here.
            foreach (var rejectedSymbol in brsToRemoveFromTrans)
                rejectedSymbol.Erase(true);
        }

        /// <summary>
        /// Builds, for each project block, the list of connection tags it needs for the given
        /// symbol types. Attribute definitions are paired with line-item utility counts per
        /// connection setting, and each pair takes the attribute's position. Unpaired ones are kept
        /// with the block-side or default point. Blocks whose symbols of all the given types are
        /// already placed are skipped.
        /// </summary>
        public static Dictionary<long, List<BRANONOAdvancedConnectionTagData>> GetNeededConnectionDetails(Document doc, BRANONODrawingData data, BRANONODrawingSettings settings, List<LineItemUtils> utils, LeaderPlanTypes[] symbolTypes, Transaction tr)
        {
            // Keyed by block handle. Blocks that need nothing are left out.
            var ret = new Dictionary<long, List<BRANONOAdvancedConnectionTagData>>();
            // With no utilities the result is empty, even for blocks that have matching
            // attributes.
            if (utils.Any())
            {
                var connectionUtilityDetails = new List<ConnectionDetails>();
                var attributeConnections = new Dictionary<BRANONOConnectionSettings, List<AttributeDefinition>>();
                var tagConnectionDetails = new Dictionary<BRANONOConnectionSettings, List<ConnectionDetails>>();
                // Finds the live connection settings of the requested symbol types whose attribute
                // test matches the given tag.
                Func<string, IEnumerable<BRANONOConnectionSettings>> getPlanConnSettings = (tag) =>
                {
                    return settings.ConnectionSettings.ReadOnlyDictionary.Values.Where(p => !p.IsDeleted && EnumExtensions.IsIn(p.PlanType, symbolTypes) && p.DoesAttributeMatch(tag));
                };
                // Distinct so each block handle is processed once.
                foreach (var handle in data.GetAllProjectData().Select(p => p.Handle).Distinct())
                {
                    connectionUtilityDetails.Clear();
                    attributeConnections.Clear();
                    tagConnectionDetails.Clear();
                    var bd = data.BlockDataDictionary.GetOrDefault(handle, null);
                    // A block with no block data still counts as needing connections.
                    if (bd == null || !symbolTypes.All(p => bd.AutoTaggedSymbolTypes.Contains(p)))
                    {
                        var pd = data.GetProjectData(handle);
                        if (pd != null)
                        {
                            var br = tr.GetObject(handle.ToObjectId(doc), OpenMode.ForRead) as BlockReference;
                            if (br != null)
                            {
                                // Yields the first matching utility record or null. Blocks without
                                // one are skipped, so attributes alone never produce entries here.
                                LineItemUtils lineItemUtil = utils.Where(p => p.SubLineItemId == pd.SubLineItemId).DefaultIfEmpty(null).First();
                                if (lineItemUtil != null)
                                {
                                    // The default point is the origin here, unlike in
                                    // GetConnectionDetails. Only the connection type and the tag
                                    // type reach the result, so positions do not matter.
                                    var defaultConnectionPoint = Point3d.Origin;
                                    // Only visible attribute definitions count. One attribute can
                                    // match several connection settings and is then listed under
                                    // each.
                                    foreach (var a in br.GetAttributeDefinitions(tr).Where(r => r.Visible))
                                    {
                                        foreach (var connection in getPlanConnSettings(a.Tag))
                                        {
                                            if (!attributeConnections.ContainsKey(connection))
                                                attributeConnections.Add(connection, new List<AttributeDefinition>());
                                            attributeConnections[connection].Add(a);
                                        }
                                    }

                                    // Adds count placeholder entries under every connection
                                    // setting that matches key. A count of 0 still registers the
                                    // setting, with an empty list.
                                    void forEachPlan(string key, int count)
                                    {
                                        foreach (var plan in getPlanConnSettings(key))
                                        {
                                            if (!tagConnectionDetails.ContainsKey(plan))
                                                tagConnectionDetails.Add(plan, new List<ConnectionDetails>());
                                            // One entry per connection, as for the electrical
                                            // entries below.
                                            for (int x = 0; x < count; x++)
                                                tagConnectionDetails[plan].Add(new ConnectionDetails(br, defaultConnectionPoint, plan));
                                        }
                                    }

                                    // Electrical entries come from each electrical detail, one per
                                    // unit of ElectricalCount, and carry the electrical type as
                                    // their value. Example: two details with counts 2 and 1 give
                                    // three entries.
                                    if (symbolTypes.Contains(LeaderPlanTypes.Electrical))
                                    {
                                        foreach (var plan in getPlanConnSettings("AQSL-E"))
                                        {
                                            if (!tagConnectionDetails.ContainsKey(plan))
                                                tagConnectionDetails.Add(plan, new List<ConnectionDetails>());
                                            foreach (var elecDetail in lineItemUtil.Electricals)
                                            {
                                                for (int x = 0; x < elecDetail.ElectricalCount; x++)
                                                    tagConnectionDetails[plan].Add(new ConnectionDetails(br, defaultConnectionPoint, plan, elecDetail.ElectricalType));
                                            }
                                        }
                                    }

                                    if (symbolTypes.Contains(LeaderPlanTypes.PlumbingMechanical))
                                    {
                                        forEachPlan("AQSL-CW", lineItemUtil.ColdWaterCount);
                                        forEachPlan("AQSL-HW", lineItemUtil.HotWaterCount);
                                        forEachPlan("AQSL-DW", lineItemUtil.DirectWasteCount);
                                        forEachPlan("AQSL-IW", lineItemUtil.IndirectWasteCount);
                                        forEachPlan("AQSL-CONDWTRIN", lineItemUtil.FilteredWaterInCount);
                                        forEachPlan("AQSL-CONDWTROUT", lineItemUtil.FilteredWaterOutCount);
                                        forEachPlan("AQSL-CHLWIN", lineItemUtil.ChilledWaterInCount);
                                        forEachPlan("AQSL-CHLWOUT", lineItemUtil.ChilledWaterOutCount);
                                        forEachPlan("AQSL-G", lineItemUtil.GasCount);
                                        forEachPlan("AQSL-CR", lineItemUtil.CondensateReturnCount);
                                        forEachPlan("AQSL-SS", lineItemUtil.SteamSupplyCount);
                                    }

                                    if (symbolTypes.Contains(LeaderPlanTypes.Conditions))
                                    {
                                        forEachPlan("AQSL-CA", lineItemUtil.CompressedAirCount);
                                        forEachPlan("AQSL-EX", lineItemUtil.ExhaustCount);
                                        forEachPlan("AQSL-MUA", lineItemUtil.MakeUpAirCount);
                                    }
                                    // Each setting found through attributes, counts or both is
                                    // merged once.
                                    foreach (var x in attributeConnections.Keys.Concat(tagConnectionDetails.Keys).Distinct())
                                    {
                                        var attrib = attributeConnections.GetOrDefault(x, null);
                                        var connDetail = tagConnectionDetails.GetOrDefault(x, null);
                                        int z = 0;
                                        // Example: 3 attributes and 2 counted entries pair the
                                        // first two. The third attribute becomes an entry of its
                                        // own with no connection value.
                                        if (attrib != null && connDetail != null)
                                        {
                                            // Paired entries take the attribute's alignment point,
                                            // transformed to world space, and drop the
                                            // default-point flag so collision handling leaves them
                                            // in place.
                                            for (; z < attrib.Count && z < connDetail.Count; z++)
                                            {
                                                connDetail[z].DefaultPoint = false;
                                                connDetail[z].AttribPoint = (attrib[z].AlignmentPoint.TransformBy(br.BlockTransform)).ZeroZ();
                                                connectionUtilityDetails.Add(connDetail[z]);
                                            }
                                        }

                                        if (attrib != null && z < attrib.Count)
                                        {
                                            for (int y = z; y < attrib.Count; y++)
                                            {
                                                // These extra attribute entries keep the
                                                // DefaultPoint default of true, so collision
                                                // handling may move them.
                                                connectionUtilityDetails.Add(new ConnectionDetails(br, (attrib[y].AlignmentPoint.TransformBy(br.BlockTransform)).ZeroZ(), x));
                                            }
                                        }
                                        else if (connDetail != null && z < connDetail.Count)
                                        {
                                            // Example: 1 attribute and 3 counted entries pair one.
                                            // The other two are kept at the default point.
                                            for (int y = z; y < connDetail.Count; y++)
                                            {
                                                connectionUtilityDetails.Add(connDetail[y]);
                                            }
                                        }
                                    }
                                    if (connectionUtilityDetails.Any())
                                        ret.Add(handle, connectionUtilityDetails.Select(p => new BRANONOAdvancedConnectionTagData() { ConnectionType = GetConnectionType(p), TagType = p.Connection.PlanType }).ToList());
                                }
                            }
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Same pairing as GetNeededConnectionDetails, but using the plan settings callback and the
        /// default connection point. The result keeps only connections of the current plan type.
        /// </summary>
        private List<ConnectionDetails> GetConnectionDetails(Guid? subLineItemId, Func<BRANONOPlanSettings, string, IEnumerable<BRANONOConnectionSettings>> getAttribConnection, Point3d defaultConnectionPoint, BlockReference br, Transaction tr)
        {
            var connectionUtilityDetails = new List<ConnectionDetails>();
            var attributeConnections = new Dictionary<BRANONOConnectionSettings, List<AttributeDefinition>>();

            // With no block, no attributes are read, so every connection stays at the default
            // point.
            if (br != null)
            {
                foreach (var a in br.GetAttributeDefinitions(tr).Where(r => r.Visible))
                {
                    foreach (var connection in getAttribConnection(PlanSettings, a.Tag))
                    {
                        if (!attributeConnections.ContainsKey(connection))
                            attributeConnections.Add(connection, new List<AttributeDefinition>());
                        attributeConnections[connection].Add(a);
                    }
                }
            }

            var connectionUtilityDetails2 = new Dictionary<BRANONOConnectionSettings, List<ConnectionDetails>>();
            // With no matching utility record, only the attribute connections remain.
            var lineItemUtil = LineItemUtils.Where(r => r.SubLineItemId == subLineItemId).FirstOrDefault();
            if (lineItemUtil != null)
            {
                // Unlike GetNeededConnectionDetails, every utility key is tried whatever the plan
                // type. The filter at the end drops the other plan types.
                foreach (var plan in getAttribConnection(PlanSettings, "AQSL-E"))
                {
                    if (!connectionUtilityDetails2.ContainsKey(plan))
                        connectionUtilityDetails2.Add(plan, new List<ConnectionDetails>());
                    foreach (var elecDetail in lineItemUtil.Electricals)
                    {
                        for (int x = 0; x < elecDetail.ElectricalCount; x++)
                            connectionUtilityDetails2[plan].Add(new ConnectionDetails(br, defaultConnectionPoint, plan, elecDetail.ElectricalType));
                    }
                }

                void forEachPlan(string key, int count)
                {
                    foreach (var plan in getAttribConnection(PlanSettings, key))
                    {
                        if (!connectionUtilityDetails2.ContainsKey(plan))
                            connectionUtilityDetails2.Add(plan, new List<ConnectionDetails>());
                        for (int x = 0; x < count; x++)
                            connectionUtilityDetails2[plan].Add(new ConnectionDetails(br, defaultConnectionPoint, plan));
                    }
                }

                forEachPlan("AQSL-CW", lineItemUtil.ColdWaterCount);
                forEachPlan("AQSL-HW", lineItemUtil.HotWaterCount);
                forEachPlan("AQSL-DW", lineItemUtil.DirectWasteCount);
                forEachPlan("AQSL-IW", lineItemUtil.IndirectWasteCount);
                forEachPlan("AQSL-CONDWTRIN", lineItemUtil.FilteredWaterInCount);
                forEachPlan("AQSL-CONDWTROUT", lineItemUtil.FilteredWaterOutCount);
                forEachPlan("AQSL-CHLWIN", lineItemUtil.ChilledWaterInCount);
                forEachPlan("AQSL-CHLWOUT", lineItemUtil.ChilledWaterOutCount);
                forEachPlan("AQSL-G", lineItemUtil.GasCount);
                forEachPlan("AQSL-CR", lineItemUtil.CondensateReturnCount);
                forEachPlan("AQSL-SS", lineItemUtil.SteamSupplyCount);

                forEachPlan("AQSL-CA", lineItemUtil.CompressedAirCount);
                forEachPlan("AQSL-EX", lineItemUtil.ExhaustCount);
                forEachPlan("AQSL-MUA", lineItemUtil.MakeUpAirCount);
            }
            foreach (var x in attributeConnections.Keys.Concat(connectionUtilityDetails2.Keys).Distinct())
            {
                var attrib = attributeConnections.GetOrDefault(x, null);
                var connDetail = connectionUtilityDetails2.GetOrDefault(x, null);
                int z = 0;
                if (attrib != null && connDetail != null)
                {
                    for (; z < attrib.Count && z < connDetail.Count; z++)
                    {
                        connDetail[z].DefaultPoint = false;
                        // When attributes exist br is not null, because attributes are read only
                        // from br.
                        connDetail[z].AttribPoint = (attrib[z].AlignmentPoint.TransformBy(br.BlockTransform)).ZeroZ();
                        connectionUtilityDetails.Add(connDetail[z]);
                    }
                }

                if (attrib != null && z < attrib.Count)
                {
                    for (int y = z; y < attrib.Count; y++)
                    {
                        connectionUtilityDetails.Add(new ConnectionDetails(br, (attrib[y].AlignmentPoint.TransformBy(br.BlockTransform)).ZeroZ(), x));
                    }
                }
                else if (connDetail != null && z < connDetail.Count)
                {
                    for (int y = z; y < connDetail.Count; y++)
                    {
                        connectionUtilityDetails.Add(connDetail[y]);
                    }
                }
            }

            // Filtered last, so pairing is done per setting before connections of other plan types
            // are dropped.
            return connectionUtilityDetails?.Where(p => p.Connection.PlanType == LeaderPlanType)?.ToList() ?? new List<ConnectionDetails>();
        }

        /// <summary>
        /// Moves an existing tag to the front or back of its block and rebuilds its vertices.
        /// Leaders that follow a structural leader are built from that leader. Others are built
        /// from the block's edge, or from its extents when it has none. Nothing changes when the
        /// structural leader's endpoints cannot be read.
        /// </summary>
        public void FlipTags(long leaderHandle, TagLocation toTag, bool useStraightLine, Transaction tr)
        {
            // Set when the structural leader's endpoints cannot be read. It skips the vertex
            // rewrite, the dogleg reset and the data save below.
            var forceEarlyExit = false;
            // Project data is reached from the leader handle, and block data from the project's
            // handle. A miss at any step leaves the drawing untouched.
            var pd = Data.GetProjectDataForLeader(leaderHandle);
            if (pd != null)
            {
                var bd = Data.BlockDataDictionary.GetOrDefault(pd.Handle, null);
                if (bd != null)
                {
                    var blockId = bd.Handle.ToObjectId(__doc);
                    if (blockId != ObjectId.Null)
                    {
                        var mld = Data.GetMLeaderData(leaderHandle);
                        if (mld != null)
                        {
                            var br = tr.GetObject(blockId, OpenMode.ForRead) as BlockReference;
                            AQXMLeaderData fromStructuralLeader = null;
                            var handle = -1L;
                            MLeader structMleader = null;
                            bool isBack = toTag == TagLocation.Back;
                            var bt = tr.GetObject(__doc.Database.BlockTableId, OpenMode.ForRead) as BlockTable;
                            var modelSpace = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;
                            var otherLeaders = new List<AQXMLeaderData>();
                            // Leaders are opened for write and cached, so the structural leader
                            // and the flipped leader are each opened once.
                            var MLeaderCache = new Dictionary<long, MLeader>();

                            MLeader GetMLeader(long handle)
                            {
                                if (!MLeaderCache.ContainsKey(handle))
                                    MLeaderCache[handle] = tr.GetObject(handle.ToObjectId(__doc), OpenMode.ForWrite) as MLeader;
                                return MLeaderCache[handle];
                            }

                            // Elevation and side blocks use the bottom or top edge, and plan
                            // blocks the back or front, as in the tagging passes.
                            LineSegment3d front = EnumExtensions.IsIn(bd.DrawingType, DrawingType.CadElevation, DrawingType.CadSide) ? (isBack ? CalcBottom(br, tr) : CalcTop(br, tr)) : (isBack ? CalcBack(br, tr) : CalcFront(br, tr));
                            // Structural and elevation leaders have no parent. Others look up the
                            // block's structural leader so the rebuilt path can follow it.
                            fromStructuralLeader = EnumExtensions.IsIn(mld.LeaderPlanType, LeaderPlanTypes.Structural, LeaderPlanTypes.Elevation) ? null : Data.GetLeaderDataForBlockByLeaderType(pd.Handle, LeaderPlanTypes.Structural);
                            if (fromStructuralLeader != null)
                            {
                                handle = fromStructuralLeader.Handle;
                                structMleader = GetMLeader(handle);
                            }

                            var verts = new List<Point3d>();
                            Vector3d dlVector = new Vector3d(0, 0, 0);
                            Vector3d dlStructVector = new Vector3d(0, 0, 0);
                            var thisLeader = GetMLeader(mld.Handle);
                            var dir = new Vector3d(0, 0, 0);
                            // Saved before the dogleg is zeroed below. It is restored afterwards
                            // and also used to size the content shift.
                            var originalDoglegLength = thisLeader.DoglegLength;
                            var originalDoglegLeaderIndex = -1;
                            {
                                var indexes = thisLeader.GetLeaderIndexes();
                                if (indexes != null && indexes.Count > 0)
                                {
                                    originalDoglegLeaderIndex = (int)indexes[0];
                                    dir = thisLeader.GetDogleg(originalDoglegLeaderIndex);
                                    // The dogleg is zeroed while the vertices are rewritten, and
                                    // the original length is restored afterwards.
                                    thisLeader.DoglegLength = 0.0;
                                }
                            }
                            if (front != null)
                            {
                                var angle = GeometryUtils.Angle(front).Value;
                                // The front is rebuilt as an averaged line through its Y
                                // intercept, so the direction and the ray below come from that
                                // line rather than from the segment.
                                var unRotatedFront = CalcLeaderLine(new List<LineSegment3d>() { front });
                                var tagDirection = isBack ? CalcFrontDirection(unRotatedFront).Negate() : CalcFrontDirection(unRotatedFront);
                                var ray = new Ray3d(GeometryUtils.ZeroZ(unRotatedFront.PointOnLine), GeometryUtils.ZeroZ(tagDirection));
                                // The tag point lies GetAdjustedLeaderLength along the ray from
                                // the line's base point. The line through it, parallel to the
                                // front, is where tags without a parent end.
                                var newPoint = GeometryUtils.GetPointOnLine(ray, GetAdjustedLeaderLength());
                                var newLine = new Line3d(newPoint, unRotatedFront.Direction);
                                var startPoint = GeometryUtils.GetPointOnLine(front.MidPoint, ray.Direction, 0);

                                // Child leaders keep their current first vertex, the symbol point.
                                // Structural, elevation and side leaders restart at the front
                                // midpoint.
                                Point3d? startPointPoint = !(EnumExtensions.IsIn(mld.LeaderPlanType, LeaderPlanTypes.Structural, LeaderPlanTypes.Elevation, LeaderPlanTypes.SideView)) ? thisLeader.GetFirstVertex_SAFE(0) : startPoint;
                                if (startPointPoint != null)
                                {
                                    var startPointLine = new Line3d(startPointPoint.Value, tagDirection);
                                    var startPointStart = startPointPoint.Value;
                                    // verts starts with the arrow end. Later steps append the bend
                                    // points and the end where the content attaches.
                                    verts.Add(startPointStart);
                                    var verticalDirection = tagDirection;
                                    bool usedIntersectionPoint = false;
                                    // Child tags follow the structural leader. All others go
                                    // straight along the tag direction to newLine.
                                    if (mld.LeaderPlanType != LeaderPlanTypes.Structural && mld.LeaderPlanType != LeaderPlanTypes.Elevation && fromStructuralLeader != null && structMleader != null)
                                    {
                                        var structLeaderIndexes = structMleader.GetLeaderIndexes();
                                        if (structMleader.GetLeaderLineIndexes((int)structLeaderIndexes[0]).Count > 0)
                                        {
                                            var structStart = structMleader.GetFirstVertex_SAFE(0).ZeroZ();
                                            var structSmallEnd = structMleader.GetVertex_SAFE(0, 1).ZeroZ();
                                            var structLargeEnd = structMleader.GetLastVertex_SAFE(0).ZeroZ();
                                            if (!structStart.IsErrorPoint() && !structLargeEnd.IsErrorPoint())
                                            {
                                                var structDir = new Ray3d(structStart, structLargeEnd).Direction;
                                                // The leg direction is snapped to whichever of the
                                                // four axis directions around the tag ray lies
                                                // closest to the structural leader's direction.
                                                verticalDirection = new[] { ray.Direction, ray.Direction.Negate(), ray.Direction.GetPerpendicularVector(), ray.Direction.GetPerpendicularVector().Negate() }.OrderBy(r => Math.Abs(structDir.GetAngleTo(r))).First();
                                                // The new end is offset along the front from the
                                                // structural leader's end by 1, 2 or 3 units per
                                                // plan type, so tags of different types do not stack
                                                // on one another.
                                                var newDogLegStart = GeometryUtils.GetPointOnLine(new Ray3d(structLargeEnd, unRotatedFront.Direction), GetBaseOffsetForTagType(mld.LeaderPlanType)).ZeroZ();
                                                // Example for the offset above: a structural end of
                                                // (20, 10), a front direction of (1, 0, 0) and a
                                                // plumbing offset of 2 give a new end of (22, 10).
                                                var newVerticalLine = new Line3d(startPointStart.ZeroZ(), verticalDirection.ZeroZ());
                                                // Straight mode adds one end point from
                                                // GetLollipopTagLine, giving a two-vertex leader.
                                                // When that returns null, only the start remains.
                                                if (useStraightLine)
                                                {
                                                    var lollipopLine = startPointStart.GetLollipopTagLine(structStart.GetVectorTo(structSmallEnd), structLargeEnd);
                                                    if (lollipopLine != null)
                                                    {
                                                        verts.Add(lollipopLine.EndPoint);
                                                    }
                                                }
                                                else if (verticalDirection.IsRight() || verticalDirection.IsLeft())
                                                {
                                                    // Horizontal legs get two bends, 6 units back from
                                                    // the new end. Example: start (0, 0), leg (1, 0, 0),
                                                    // end (22, 10) give vertices (0, 0), (16, 0), (16,
                                                    // 10) and (22, 10).
                                                    var newestStart = new Line3d(newDogLegStart.ZeroZ(), verticalDirection.ZeroZ());
                                                    var verticalLineforPerp = new Line3d(GeometryUtils.GetPointOnLine(newestStart, -6.0).ZeroZ(), verticalDirection.GetPerpendicularVector());
                                                    verts.Add(newVerticalLine.IntersectWith(verticalLineforPerp).First());
                                                    verts.Add(newestStart.IntersectWith(verticalLineforPerp).First());
                                                    verts.Add(newDogLegStart);
                                                }
                                                else
                                                {
                                                    // Vertical legs get one bend, where the leg from the
                                                    // start meets the line through the new end. Example:
                                                    // start (0, 0), leg (0, 1, 0), end (22, 10) put the
                                                    // bend at (0, 10).
                                                    var basedVerticalLine = new Line3d(newDogLegStart.ZeroZ(), verticalDirection.GetPerpendicularVector());

                                                    verts.Add(newVerticalLine.IntersectWith(basedVerticalLine).First());
                                                    verts.Add(newDogLegStart);
                                                    // The final segment, from the bend to the end, then
                                                    // decides the dogleg side. In the example it runs
                                                    // along +X, so the dogleg points right.
                                                    verticalDirection = new Ray3d(verts[1], verts[2]).Direction;
                                                }
                                                usedIntersectionPoint = true;
                                            }
                                            else
                                            {
                                                forceEarlyExit = true;
                                            }
                                        }
                                    }
                                    if (!forceEarlyExit)
                                    {
                                        if (!usedIntersectionPoint)
                                        {
                                            // Tags without a parent end where the line from the
                                            // start along the tag direction meets newLine.
                                            var newEndPt = startPointLine.IntersectWith(newLine).First();
                                            verts.Add(newEndPt);
                                        }
                                        var bbox = thisLeader.GetContentGeomExtents();
                                        // The content shift is minus the content width plus the
                                        // original dogleg length. Example: a width of 10 and a
                                        // dogleg of 2 give (-12, 0, 0).
                                        dlVector = new Vector3d((bbox.MinPoint.X - bbox.MaxPoint.X) - originalDoglegLength, 0, 0);
                                        var finalAngle = GeometryUtils.GetAngleFromXAxis(verticalDirection);
                                        if (!useStraightLine)
                                            dlStructVector = new Vector3d(finalAngle > GeometryUtils.ToRadian(95.0) || finalAngle < GeometryUtils.ToRadian(-95.0) ? -1 : 1, 0.0, 0.0);
                                    }
                                }
                            }
                            else
                            {
                                Point3d? symbolStart = null;
                                var newStartIndex = -1;
                                var leaderLineIndex = -1;

                                var indexes = thisLeader.GetLeaderIndexes();
                                if (indexes != null && indexes.Count > 0)
                                {
                                    newStartIndex = (int)indexes[0];
                                    var li = thisLeader.GetLeaderLineIndexes(newStartIndex);
                                    if (li != null && li.Count > 0)
                                    {
                                        leaderLineIndex = (int)li[0];
                                        // symbolStart is the first vertex of the leader's first
                                        // line, where its symbol sits.
                                        symbolStart = thisLeader.GetFirstVertex(leaderLineIndex).ZeroZ();
                                    }
                                }
                                if (symbolStart != null)
                                {
                                    if (mld.LeaderPlanType != LeaderPlanTypes.Structural && mld.LeaderPlanType != LeaderPlanTypes.Elevation && fromStructuralLeader != null && structMleader != null)
                                    {
                                        if (structMleader.GetLeaderIndexes() is ArrayList baseIndexes && baseIndexes.Count > 0)
                                        {
                                            var structStart = structMleader.GetFirstVertex_SAFE(0);
                                            var structSmallEnd = structMleader.GetVertex_SAFE(0, 1);
                                            var structLargeEnd = structMleader.GetLastVertex_SAFE(0);
                                            if (!structStart.IsErrorPoint() && !structLargeEnd.IsErrorPoint())
                                            {
                                                // In lollipop mode the child leader is redrawn from
                                                // the structural start to the lollipop line's end,
                                                // replacing its own start.
                                                if (PlanSettings.LollipopTag)
                                                {
                                                    var lollipopLine = structStart.GetLollipopTagLine(structStart.GetVectorTo(structSmallEnd), structLargeEnd);
                                                    if (lollipopLine != null)
                                                    {
                                                        verts.Add(structStart);
                                                        verts.Add(lollipopLine.EndPoint);
                                                    }
                                                }
                                                else
                                                {
                                                    var structAngle = GeometryUtils.GetAngleFromXAxis(structStart.GetVectorTo(structLargeEnd));
                                                    if (structAngle > GeometryUtils.ToRadian(95.0) || structAngle < GeometryUtils.ToRadian(-95.0))
                                                    {
                                                        // Left-pointing structural leaders have their end
                                                        // pushed by the dogleg's X times its length, out to
                                                        // the far end of the landing. Example: a dogleg of
                                                        // (-1, 0, 0) and a length of 2 move the end by (-2,
                                                        // 0, 0).
                                                        var structDogleg = structMleader.GetDogleg(newStartIndex);
                                                        structLargeEnd = structLargeEnd.Add(new Vector3d(structDogleg.X * structMleader.GetDoglegLength(newStartIndex), 0, 0));
                                                    }
                                                    structLargeEnd = GeometryUtils.GetPointOnLine(structLargeEnd, new Vector3d(structStart.X, structStart.Y, structStart.Z), GetBaseOffsetForTagType(mld.LeaderPlanType));
                                                    verts.Add(structStart);
                                                    verts.Add(structLargeEnd);
                                                }
                                            }
                                            else
                                            {
                                                forceEarlyExit = true;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Example: an offset of (10, 0, 0) gives vertices at the
                                        // start, at start plus (5, 0, 0) and at start plus (10, 0,
                                        // 0).
                                        var leaderOffset = new Vector3d((((br).GeometricExtents.MaxPoint.X - (br).GeometricExtents.MinPoint.X) / 2.0 + TagOffsetFromStructureTag) * Math.Cos(br.Rotation), (((br).GeometricExtents.MaxPoint.Y - (br).GeometricExtents.MinPoint.Y) / 2.0 + TagOffsetFromStructureTag) * Math.Sin(br.Rotation), 0);
                                        verts.Add(symbolStart.Value);
                                        verts.Add(symbolStart.Value + leaderOffset / 2);
                                        verts.Add(symbolStart.Value.Add(leaderOffset));
                                    }
                                    if (!forceEarlyExit)
                                    {
                                        if (!PlanSettings.LollipopTag)
                                        {
                                            var bbox = thisLeader.GetContentGeomExtents();
                                            dlVector = new Vector3d((bbox.MinPoint.X - bbox.MaxPoint.X) - originalDoglegLength, 0, 0);
                                            // The dogleg side is taken from the overall direction,
                                            // from the start to the last vertex.
                                            var finalAngle = GeometryUtils.GetAngleFromXAxis(symbolStart.Value.GetVectorTo(verts.Last()));
                                            if (finalAngle > GeometryUtils.ToRadian(95.0) || finalAngle < GeometryUtils.ToRadian(-95.0))
                                            {
                                                dlStructVector = new Vector3d(-1, 0, 0);
                                            }
                                            else
                                            {
                                                dlStructVector = new Vector3d(1, 0, 0);
                                            }
                                        }
                                    }

                                }
                            }
                            if (!forceEarlyExit)
                            {
                                var indexes = thisLeader.GetLeaderIndexes();
                                int leaderLineIndex = -1;
                                if (indexes != null && indexes.Count > 0)
                                {
                                    var leaderLineIndices = thisLeader.GetLeaderLineIndexes((int)indexes[0]);
                                    if (leaderLineIndices != null && leaderLineIndices.Count > 0)
                                    {
                                        leaderLineIndex = (int)leaderLineIndices[0];
                                    }
                                }
                                if (leaderLineIndex > -1)
                                {
                                    // Example: 3 new points on a leader with 5 vertices overwrite
                                    // the first 3 and remove the last 2. On a leader with 2
                                    // vertices, they overwrite 2 and add 1.
                                    var vertsCount = thisLeader.VerticesCount(leaderLineIndex);
                                    // Existing vertices are overwritten in place, extra ones
                                    // appended and, when a new path was found, surplus old ones
                                    // removed.
                                    for (int x = 0; x < verts.Count; x++)
                                    {
                                        if (x >= vertsCount)
                                        {
                                            thisLeader.AddLastVertex(leaderLineIndex, verts[x]);
                                        }
                                        else
                                        {
                                            thisLeader.SetVertex(leaderLineIndex, x, verts[x]);
                                        }
                                    }
                                    // When verts is empty nothing is removed, so a leader with no
                                    // new path keeps its old vertices.
                                    for (int x = vertsCount; x > verts.Count && verts.Any(); x--)
                                    {
                                        thisLeader.RemoveLastVertex(leaderLineIndex);
                                    }
                                }

                                if (!useStraightLine)
                                {
                                    // The dogleg is set to the chosen side and the saved length is
                                    // restored.
                                    thisLeader.SetDogleg(originalDoglegLeaderIndex, dlStructVector);
                                    thisLeader.DoglegLength = originalDoglegLength;

                                    // The content is shifted across only when the dogleg side
                                    // actually changed.
                                    if (dlStructVector.X != 0 && dir.X != 0 && dlStructVector.X != dir.X && dlVector.X != 0)
                                    {
                                        if (dlStructVector.X > 0 && !isBack)
                                        {
                                            dlVector = dlVector.Negate();
                                        }
                                        else if (dlStructVector.X > 0 && isBack)
                                        {
                                            dlVector = dlVector.Negate();
                                        }
                                        thisLeader.MoveMLeader(dlVector, MoveType.MoveContentAndDoglegPoints);
                                    }
                                }
                                else
                                {
                                    // Straight-line mode drops the dogleg and the landing gap, as
                                    // CreateTag does for lollipop tags.
                                    thisLeader.DoglegLength = 0.0;
                                    thisLeader.LandingGap = 0.0;
                                }

                                mld.TagDirection = toTag;
                                // A linked description MText, when it is present, not deleted and
                                // valid, is repositioned against the moved leader.
                                if (Data.MLeaderToDescriptionLinkDictionary.HasKey(mld.Handle))
                                {
                                    var link = Data.MLeaderToDescriptionLinkDictionary[mld.Handle];
                                    if (!link.IsDeleted && link.IsValid && link.LinkedHandle != -1)
                                    {
                                        var linkedId = link.LinkedHandle.ToObjectId(__doc);
                                        if (linkedId.IsValid)
                                        {
                                            var linkedMText = tr.GetObject(linkedId, OpenMode.ForWrite) as MText;
                                            if (linkedMText != null)
                                                thisLeader.SetDescriptionLocation(linkedMText);
                                        }
                                    }

                                }

                                // Saved under the leader's handle whether or not a description
                                // link exists.
                                Data.MLeaderDataDictionary.SetValue(__doc, mld.Handle, mld, tr);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Projects each symbol's attribute point onto the front line and measures a signed
        /// distance from the average of those projections. It then orders the symbols: MoveToWall
        /// first, then by signed distance, then by attribute prefix so equal positions sort the
        /// same way every time. Symbols are moved only when there are at least two.
        /// </summary>
        private void HandleCollisions(List<SymbolDetails> symbols, LineSegment3d frontSeg, Transaction tr)
        {
            Vector3d dirOffset;
            {
                // dirOffset is perpendicular to the front in the XY plane and is used to project
                // each symbol onto the front.
                var frontLine = (frontSeg.ZeroZ()).ToLine();
                var frontDirection = frontSeg.ZeroZ().Direction;
                dirOffset = frontDirection.GetPerpendicularVector();
                var sortVectors = new List<CollisionDetails>();
                foreach (var symbol in symbols)
                {
                    // The projection is the point where a line through the symbol's point,
                    // perpendicular to the front, meets the front line.
                    var closestPointOnFront = frontLine.IntersectWith(new Line3d(symbol.ConnectionDetails.AttribPoint.ZeroZ(), dirOffset)).First();
                    sortVectors.Add(new CollisionDetails() { ConnectionDetails = symbol.ConnectionDetails, ClosestPointToFront = closestPointOnFront, SymbolBR = symbol.SymbolBR });
                }
                // Example: projections at (0, 0) and (6, 0) average to (3, 0), giving distances of
                // 3 and 3 with opposite signs.
                var averagePoint = GeometryUtils.ZeroZ(GeometryUtils.AveragePoint(sortVectors.Select(r => r.ClosestPointToFront)));
                {
                    var infiniteCrossAxis = new Line3d(averagePoint, dirOffset);
                    foreach (var connection in sortVectors)
                    {
                        connection.DistanceFromCenter = averagePoint.DistanceTo(connection.ClosestPointToFront);
                        // The sign says which side of the perpendicular through the average point
                        // the projection lies on. This lets the collision pass push symbols
                        // outward, away from the center.
                        connection.DistanceFromCenter *= GeometryUtils.HasIntersection(infiniteCrossAxis, new Ray3d(connection.ClosestPointToFront, frontLine.Direction)) ? 1 : -1;
                        // Fitted extents over every layer, or empty extents when none can be
                        // fitted.
                        var symSize = connection.SymbolBR.GeometryExtentsBestFitForLayer((layerName, layerId) => true, tr) ?? new Extents3d();
                        symSize.TransformBy(connection.SymbolBR.BlockTransform);
                        // Bounds are preferred when present. The fitted extents, transformed into
                        // world space, are used only when Bounds is null.
                        connection.SymbolSize = connection.SymbolBR.Bounds ?? symSize;
                    }
                    // MoveToWall symbols sort first, so the collision loop moves them before the
                    // others are tested.
                    sortVectors.Sort((x, y) =>
                    {
                        var comp = 0;
                        if (x.ConnectionDetails.Connection.MoveToWall)
                            comp = y.ConnectionDetails.Connection.MoveToWall ? 0 : -1;
                        else
                            comp = y.ConnectionDetails.Connection.MoveToWall ? 1 : 0;
                        if (comp == 0)
                            comp = x.DistanceFromCenter.CompareTo(y.DistanceFromCenter);
                        if (comp == 0)
                            comp = string.CompareOrdinal(x.ConnectionDetails.Connection.AttributePrefix, y.ConnectionDetails.Connection.AttributePrefix);
                        return comp;
                    });
                    if (sortVectors.Count > 1)
                        __HandleCollisionForConnection(frontLine, sortVectors);
                }
            }
        }

        /// <summary>
        /// Runs for two or more symbols. Only connections that are MoveToWall or still at their
        /// default point are moved. Each one steps 2.0 units along the front line, away from the center side
        /// given by the sign of DistanceFromCenter, until it no longer overlaps any other symbol's
        /// extents expanded by symbolSpacing.
        /// </summary>
        private void __HandleCollisionForConnection(Line3d frontLine, List<CollisionDetails> cds)
        {
            // A null list counts as -1 and fails the test.
            if ((cds?.Count ?? -1) > 1)
            {
                CollisionDetails firstCD = null;
                try { firstCD = cds.First(); } catch (Exception) { firstCD = null; }
                if (firstCD != null)
                {
                    // The spacing is 2 drawing units scaled by the insertion-units conversion
                    // factor. It falls back to a factor of 1 when there is no database.
                    var symbolSpacing = 2.0 * (__db == null ? 1 : UnitOfMeasurementConversionLib.GetConversionFactor(__db.Insunits));
                    for (int x = 0; x < cds.Count; x++)
                    {
                        var curCD = cds[x];
                        // A distance of exactly 0 moves toward the negative side.
                        var moveDir = curCD.DistanceFromCenter > 0.0 ? 1 : -1;
                        if (curCD.ConnectionDetails.Connection.MoveToWall || curCD.ConnectionDetails.DefaultPoint)
                        {
                            var collisions = cds.Where(p => p.SymbolBR.ObjectId != curCD.SymbolBR.ObjectId && p.SymbolSize.ExpandedAreaContains(curCD.SymbolSize, symbolSpacing)).ToList();

                            // Caps the moves at 100 steps per symbol, so a symbol boxed in on both
                            // sides cannot loop forever. Example: 100 steps of 2.0 units is at
                            // most 200 units of travel.
                            int remainingSteps = 100;
                            while (collisions.Count > 0 && remainingSteps > 0)
                            {
                                remainingSteps--;
                                // Example: a symbol with a positive distance moves by (2, 0, 0)
                                // per step along a front that runs along +X.
                                MoveConnection(frontLine.Direction, curCD, 2.0 * moveDir);
                                // The bounds are read again after each move so the next overlap
                                // test sees the new position.
                                curCD.SymbolSize = curCD.SymbolBR.Bounds.Value;
                                collisions = cds.Where(p => p.SymbolBR.ObjectId != curCD.SymbolBR.ObjectId && p.SymbolSize.ExpandedAreaContains(curCD.SymbolSize, symbolSpacing)).ToList();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Shifts the symbol block along the normalised direction by distance, which may be
        /// negative, and clears IsMovable. UpgradeOpen is called only when the connection's block
        /// is not already open for write, because UpgradeOpen throws on an object that is.
        /// </summary>
        private static void MoveConnection(Vector3d direction, CollisionDetails cd, double distance)
        {
            if (cd.ConnectionDetails.BlockReference != null && !cd.ConnectionDetails.BlockReference.IsWriteEnabled)
                cd.ConnectionDetails.BlockReference.UpgradeOpen();
            // Example: a direction of (3, 4, 0) and a distance of -2 give a displacement of (-1.2,
            // -1.6, 0).
            var moveMat = Matrix3d.Displacement(direction.GetNormal().MultiplyBy(distance));
            cd.SymbolBR.TransformBy(moveMat);
            cd.IsMovable = false;
        }

        private static Vector3d CalcFrontDirection(LinearEntity3d ls)
        {
            // Crossing the front direction with +Z gives a vector perpendicular to the front in
            // the XY plane, pointing out from the front. Example: a front running along +X gives
            // (0, -1, 0).
            return ls.Direction.CrossProduct(new Vector3d(0, 0, 1));
        }

        private static Line3d CalcLeaderLine(IEnumerable<LineSegment3d> fronts)
        {
            // Builds one line averaged over several fronts. Each front contributes its Y
            // intercept, or a point on the X axis when it has no Y intercept, and the direction is
            // the average of their directions.
            return new Line3d(GeometryUtils.AveragePoint(fronts.Select(p => (p.GetYIntercept() is var y && y != null) ? new Point3d(0, y.Value, 0) : new Point3d(p.PointOnLine.X, 0, 0))), GeometryUtils.AverageVector(fronts.Select(r => r.Direction)));
        }

        private static string GetConnectionType(ConnectionDetails cd)
        {
            if (cd.Connection.PlanType != LeaderPlanTypes.Electrical)
                return cd.Connection.Name;
            // Electrical connections are keyed by their electrical value, and fall back to the
            // first symbol's editable name when the value is blank. Other connection types use the
            // connection name.
            return !string.IsNullOrWhiteSpace(cd.ConnectionValue) ? cd.ConnectionValue : cd.Connection.Symbols.FirstOrDefault().EditableName;
        }

        /// <summary>
        /// For each connection this picks a symbol definition, inserts a block reference at the
        /// attribute point and appends it to model space. It then asks afterSymbolAdded whether to
        /// keep it. Only kept symbols are recorded in drawing data, added to the transaction,
        /// rotated, layered and scaled, and put into emptyConnections keyed by their handle.
        /// </summary>
        private void SortConnections(List<ConnectionDetails> matchingTags, Dictionary<long, ConnectionDetails> emptyConnections, List<SymbolDetails> symbolDetails, BRANONOProjectData pd, Func<ConnectionDetails, double?> getAngleFunc, Func<BlockReference, bool> afterSymbolAdded, BlockTableRecord modelSpace, Transaction tr)
        {
            foreach (var cd in matchingTags)
            {
                BlockReference symbolBR = null;
                // The default symbol is the first one whose definition resolves. A connection
                // value such as an electrical type can override it with a symbol of the same
                // ConnectionType, compared ignoring case, and falls back to the default when none
                // resolves.
                var symbolSettings = cd.Connection.Symbols.Where(r => GetSymbolId(r, tr) is var id && !id.IsNull).FirstOrDefault();
                if (!string.IsNullOrWhiteSpace(cd.ConnectionValue))
                    symbolSettings = cd.Connection.Symbols.Where(p => string.Equals(p.ConnectionType, cd.ConnectionValue, StringComparison.OrdinalIgnoreCase)).Where(p => !GetSymbolId(p, tr).IsNull).DefaultIfEmpty(symbolSettings).First();
                var symbolId = GetSymbolId(symbolSettings, tr);
                if (!symbolId.IsNull)
                {
                    // Inserted at the connection's point with default rotation and scale. Both are
                    // adjusted only after the callback keeps the symbol.
                    symbolBR = new BlockReference(cd.AttribPoint, symbolId);

                    var uid = Guid.NewGuid();
                    // The symbol is appended before the callback so that it already has an
                    // ObjectId and a handle. A rejected symbol stays appended but is never added
                    // to the transaction. The callers collect rejected ones and erase them at the
                    // end.
                    modelSpace.AppendEntity(symbolBR);
                    // -1 when the handle cannot be read.
                    var symbolHandle = symbolBR.ObjectId.ToHandle() ?? -1L;
                    if (afterSymbolAdded(symbolBR))
                    {
                        // SymbolType uses the connection name first, and the chosen symbol's
                        // connection type second.
                        Data.InsertedSymbolDataDictionary.SetValue(__doc, symbolHandle, new BRANONOSymbolInsertData() { BRANONODrawingId = Data.BRANONODrawingId, FileName = Data.FileName, Handle = symbolHandle, ProjectDataHandle = pd.Handle, SymbolName = symbolSettings?.EditableName, SymbolType = cd.Connection?.Name ?? symbolSettings?.ConnectionType }, tr);
                        // The link records which project block the symbol serves, so the symbol
                        // can be traced back to that block.
                        Data.SymbolLinkDataDictionary.SetValue(__doc, symbolHandle, new BRANONOSymbolLinkData() { BRANONODrawingId = Data.BRANONODrawingId, ConnectionType = string.IsNullOrWhiteSpace(symbolSettings.ConnectionType) ? cd.Connection.Name : symbolSettings.ConnectionType, FileName = Data.FileName, Handle = symbolHandle, LinkedBlockHandle = pd.Handle }, tr);
                        Data.UidToHandleDataDictionary.SetValue(__doc, uid, new BRANONOUidLinkData(uid, symbolHandle), tr);
                        symbolBR.SetUID(uid, tr);
                        tr.AddNewlyCreatedDBObject(symbolBR, true);
                        var x = symbolBR.Position.X;
                        var y = symbolBR.Position.Y;
                        // Symbols flagged DoNotRotateSymbol keep their default orientation.
                        if (!symbolSettings.DoNotRotateSymbol)
                        {
                            var newAngle = getAngleFunc(cd);
                            if (newAngle.HasValue)
                            {
                                // Rotation is about the insertion point, so the symbol stays
                                // anchored on its connection point.
                                symbolBR.TransformBy(Matrix3d.Rotation(newAngle.Value, new Vector3d(0, 0, 1), new Point3d(x, y, 0)));
                            }
                        }

                        symbolBR.LayerId = __doc.GetLayerId(symbolSettings.LayerName, tr, () => { return __doc.Database.GetDefaultPlanOrTagLayer(tr, PlanSettings.PlanType, true); });
                        // Scale is multiplied by the unit conversion factor so symbol size follows
                        // the drawing's insertion units.
                        symbolBR.ScaleFactors *= UnitOfMeasurementConversionLib.GetConversionFactor(symbolBR.Database.Insunits);
                        // Keyed by symbol handle. GetNextAdvancedData then assigns a tag entry to
                        // each of these.
                        emptyConnections[symbolHandle] = cd;
                        // The list keeps insertion order for HandleCollisions.
                        symbolDetails.Add(new SymbolDetails() { ConnectionDetails = cd, SymbolBR = symbolBR });
                    }
                }
            }
        }

        /// <summary>
        /// Matches each newly placed symbol to the block's advanced tag settings. Within one
        /// connection type, symbols take the existing tag entries in order, as counted by
        /// sortedTags. Once the entries run out, new entries are appended. The settings are saved
        /// after every symbol.
        /// </summary>
        private List<BRANONOAdvancedConnectionTagData> GetNextAdvancedData(BRANONOProjectData pd, Dictionary<long, ConnectionDetails> addedSymbols, Transaction tr)
        {
            var ret = new List<BRANONOAdvancedConnectionTagData>();
            if (addedSymbols?.Any() == true)
            {
                var tagSettings = AdvancedTagData.Where(p => p.Handle == pd.Handle).DefaultIfEmpty(null).FirstOrDefault();
                if (tagSettings != null)
                {
                    // Every connection type that already exists starts with a count of 0, which
                    // marks how many of its entries have been used.
                    var sortedTags = tagSettings.ConnectionSettings.GroupBy(p => p.ConnectionType).ToDictionary(p => p.Key, p => 0);
                    foreach (var symbolToSelect in addedSymbols)
                    {
                        BRANONOAdvancedConnectionTagData newTag;
                        var connector = symbolToSelect.Value;
                        // Symbols are matched by connection type: the electrical value, or the
                        // connection name for other types.
                        var connValue = GetConnectionType(connector);
                        // A value of -1 means this type has no entry yet, so a new tag entry is
                        // created for it.
                        var num = sortedTags.ContainsKey(connValue) ? sortedTags[connValue] : -1;
                        // Example: settings with two entries of one type and three symbols of that
                        // type. The first two symbols reuse those entries in order, and the third
                        // appends a new entry.
                        if (num < 0 || !tagSettings.ConnectionSettings.GroupBy(p => p.ConnectionType).Any(p => p.Key == connValue))
                        {
                            newTag = new BRANONOAdvancedConnectionTagData() { ConnectionType = connValue, SymbolHandle = symbolToSelect.Key, TagType = LeaderPlanType };
                            tagSettings.ConnectionSettings.Add(newTag);
                        }
                        else
                        {
                            var f = tagSettings.ConnectionSettings.GroupBy(p => p.ConnectionType).Where(p => p.Key == connValue).First();
                            // All existing entries of this type are used up, so another one is
                            // appended instead of reusing one.
                            if (f.Count() <= num)
                            {
                                newTag = new BRANONOAdvancedConnectionTagData() { ConnectionType = connValue, SymbolHandle = symbolToSelect.Key, TagType = LeaderPlanType };
                                tagSettings.ConnectionSettings.Add(newTag);
                            }
                            else
                            {
                                newTag = f.ElementAt(num);
                                newTag.SymbolHandle = symbolToSelect.Key;
                                num++;
                                sortedTags[connValue] = num;
                            }
                        }
                        Data.AdvancedTagDataDictionary.SetValue(__doc, tagSettings.Handle, tagSettings, tr);
                        // With neither TagBySymbol nor LineForEachSymbol set, only the first
                        // symbol's tag is returned, giving one tag per block.
                        if (AdvancedTagSettings.TagBySymbol || AdvancedTagSettings.LineForEachSymbol || !ret.Any())
                            ret.Add(newTag);
                    }
                    // When settings exist but nothing is returned, a single entry with no symbol
                    // handle (-1) is added so the block still gets one plain tag. With no placed
                    // symbols, or no settings for this block, the list stays empty.
                    if (ret.Count == 0)
                        ret.Add(new BRANONOAdvancedConnectionTagData() { SymbolHandle = -1L });
                }
            }
            return ret;
        }

        /// <summary>
        /// Null symbol settings give ObjectId.Null.
        /// </summary>
        private ObjectId GetSymbolId(BRANONOSymbolSettings symbol, Transaction tr)
        {
            return symbol?.GetSymbol(__doc, tr) ?? ObjectId.Null;
        }

        /// <summary>
        /// A block is tagged only when it is not deleted and it either lacks a leader of the
        /// current plan type, or is not a plan or elevation block and lacks symbols of that type.
        /// </summary>
        private bool ShouldTagBlock(BRANONOBlockData testedBlock)
        {
            // A null record counts as deleted and is never tagged.
            if (!(testedBlock?.IsDeleted ?? true) && (!testedBlock.AutoTaggedLeaderTypes.Contains(LeaderPlanType) || (!testedBlock.IsPlanOrElevation && !testedBlock.AutoTaggedSymbolTypes.Contains(LeaderPlanType))))
            {
                // Elevation and side-view plan types tag only blocks of the matching drawing type.
                if (LeaderPlanType == LeaderPlanTypes.Elevation && testedBlock.DrawingType == DrawingType.CadElevation)
                    return true;
                if (LeaderPlanType == LeaderPlanTypes.SideView && testedBlock.DrawingType == DrawingType.CadSide)
                    return true;
                // Other plan types skip elevation, 3D and side-view blocks.
                return !LeaderPlanType.IsIn(LeaderPlanTypes.Elevation, LeaderPlanTypes.SideView) && !(testedBlock.DrawingType.IsIn(DrawingType.CadElevation, DrawingType.Cad3D, DrawingType.CadSide));
            }
            return false;
        }
        #endregion
        #region Structs
        /// <summary>
        /// One needed connection: its block (null for connections built from a leader), its point,
        /// its settings and an optional value such as an electrical type. DefaultPoint stays true
        /// until the connection is paired with an attribute, and while true it lets collision
        /// handling move the symbol.
        /// </summary>
        private class ConnectionDetails
        {
            public BlockReference BlockReference { get; }
            /// <summary>
            /// Settable because pairing overwrites it with the attribute's world-space alignment
            /// point.
            /// </summary>
            public Point3d AttribPoint { get; set; }
            public BRANONOConnectionSettings Connection { get; }
            public string ConnectionValue { get; }
            public bool DefaultPoint { get; set; } = true;
            public ConnectionDetails(BlockReference br, Point3d attribPoint, BRANONOConnectionSettings connection) : this(br, attribPoint, connection, null) { }

            public ConnectionDetails(BlockReference br, Point3d attribPoint, BRANONOConnectionSettings connection, string connectionValue)
            {
                BlockReference = br;
                AttribPoint = attribPoint;
                Connection = connection;
                ConnectionValue = connectionValue;
            }
        }

        /// <summary>
        /// Pairs an inserted symbol with the connection it serves, kept in insertion order.
        /// </summary>
        private class SymbolDetails
        {
            public ConnectionDetails ConnectionDetails { get; set; }
            public BlockReference SymbolBR { get; set; }
        }

        /// <summary>
        /// Per-symbol working state for collision handling: the signed distance along the front,
        /// the projected point and the current extents.
        /// </summary>
        private class CollisionDetails
        {
            public ConnectionDetails ConnectionDetails { get; set; }
            public BlockReference SymbolBR { get; set; }
            public double DistanceFromCenter { get; set; }
            public Point3d ClosestPointToFront { get; set; }
            public Extents3d SymbolSize { get; set; }
            public bool IsMovable { get; set; }
            public CollisionDetails() { IsMovable = true; }
        }
        #endregion
    }
}
