/*
 * Indexes the extents of model-space entities on the given wall layers in a quad tree, then
 * answers which indexed entities cross a given entity and at which points. Block references to
 * external references are not indexed themselves; the entities of their definitions are, with
 * extents shifted by the reference position so they line up with the host drawing. The tree is
 * filled by the constructor and by any further CheckForWallLayer calls. Queries need an open
 * transaction, and they briefly move xref entities and may unlock their layers, putting both back
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using FENVALIN.Lib.QuadTree;

namespace FENVALIN.Lib
{
    public class IntersectionChecker
    {
        Document __doc;
        QuadTree<TreeData> __quadTree;

        Database __db => __doc?.Database;

        public IntersectionChecker(Document doc, Transaction tr, IEnumerable<ObjectId> wallLayers)
        {
            __doc = doc;

            // The tree bounds come from the host database's Extmin and Extmax at construction
            // time.
            __quadTree = new QuadTree<TreeData>(new RectangleD(__db.Extmin, __db.Extmax));
            foreach (Entity e in __db.GetModelSpaceEntities(tr))
            {
                CheckForWallLayer(tr, e, wallLayers);
            }
        }

        /// <summary>
        /// Adds e to the tree when its extents can be read and its layer matches one of wallLayers
        /// by handle value, first recursing into the entities of any xref definition that e
        /// references; the reference itself is then skipped. Without a transaction the xref
        /// definition is not searched.
        /// </summary>
        public void CheckForWallLayer(Transaction tr, Entity e, IEnumerable<ObjectId> wallLayers)
        {
            bool hasXrefEntities = false;
            // if we're looking for doors, windows or walls we're going to be referencing in xrefs
            // we need to add these to the quadtree too
            if (tr != null && e is BlockReference blockRef && blockRef.BlockTableRecord.IsValid)
            {
                var btr = tr.GetObject(blockRef.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                if (btr != null && btr.IsFromExternalReference)
                {
                    hasXrefEntities = true;
                    foreach (Entity se in btr.GetEntities(tr))
                    {
                        CheckForWallLayer(tr, se, wallLayers);
                    }
                }
            }

            bool geomError = false;
            try
            {
                // Reading GeometricExtents throws for entities that have none, so it is probed
                // here and such entities stay out of the tree.
                var _ = e.GeometricExtents;
                var __ = e.GeometricExtents.MinPoint;
                var ___ = e.GeometricExtents.MaxPoint;
                geomError = false;
            }
            catch
            {
                geomError = true;
            }

            if (!geomError && !hasXrefEntities && wallLayers.Any(r => r.Handle.Value == e.LayerId.Handle.Value))
            {
                // An entity from an xref database gets its extents shifted into host coordinates;
                // a host entity uses its extents as they are.
                if (e.Database.XrefBlockId != ObjectId.Null)
                {
                    var o_xbtr = (BlockTableRecord)tr.GetObject(e.Database.XrefBlockId, OpenMode.ForRead);
                    var i_insbase = o_xbtr.Origin;
                    var pt1 = e.GeometricExtents.MinPoint;
                    var pt2 = e.GeometricExtents.MaxPoint;

                    // Every reference of the xref overwrites i_insbase, so the last one listed
                    // sets the offset; with none, the definition's Origin stays.
                    foreach (var xref_id in o_xbtr.GetBlockReferenceIds(true, false))
                    {
                        var br = tr.GetObject(xref_id, OpenMode.ForRead) as BlockReference;
                        if (br != null)
                        {
                            i_insbase = br.Position;
                        }
                    }

                    if (o_xbtr.IsFromExternalReference && i_insbase != __db.Insbase)
                    {
                        // Shifts by reference position minus host Insbase; e.g. a reference at
                        // (100,50,0) with Insbase at the origin moves the extents by (100,50,0).
                        pt1 += (i_insbase - __db.Insbase);
                        pt2 += (i_insbase - __db.Insbase);
                    }

                    __quadTree.Insert(new TreeData(e.ObjectId, new Extents3d(pt1, pt2)));
                }
                else
                {
                    __quadTree.Insert(new TreeData(e.ObjectId, e.GeometricExtents));
                }
            }
        }

        /// <summary>
        /// Looks up tree candidates whose rectangles meet the extents of intersectsWith, then runs
        /// a true IntersectWith on each, keying results by ObjectId so a candidate met twice is
        /// tested once. Entities with no crossing points are left out of the result.
        /// </summary>
        public Dictionary<ObjectId, IEnumerable<Point3d>> GetIntersectingEntities(Transaction tr, Entity intersectsWith)
        {
            List<TreeData> candidates = __quadTree.Query(new RectangleD(intersectsWith.GeometricExtents));
            Dictionary<ObjectId, IEnumerable<Point3d>> results = new Dictionary<ObjectId, IEnumerable<Point3d>>();

            foreach (TreeData td in candidates)
            {
                if (!results.ContainsKey(td.ObjectId))
                {
                    var e = tr.GetObject(td.ObjectId, OpenMode.ForRead) as Entity;
                    if (e.Database.XrefBlockId != ObjectId.Null)
                    {
                        var o_xbtr = (BlockTableRecord)tr.GetObject(e.Database.XrefBlockId, OpenMode.ForRead);
                        var i_insbase = o_xbtr.Origin;
                        var pt1 = e.GeometricExtents.MinPoint;
                        var pt2 = e.GeometricExtents.MaxPoint;

                        foreach (var xref_id in o_xbtr.GetBlockReferenceIds(true, false))
                        {
                            var br = tr.GetObject(xref_id, OpenMode.ForRead) as BlockReference;
                            if (br != null)
                            {
                                i_insbase = br.Position;
                            }
                        }

                        if (o_xbtr.IsFromExternalReference && i_insbase != __db.Insbase)
                        {
                            pt1 += (i_insbase - __db.Insbase);
                            pt2 += (i_insbase - __db.Insbase);
                        }

                        // transformB moves the xref entity into host position for the test and
                        // transformF is its inverse, applied afterwards, so the entity ends where
                        // it started.
                        var transformB = Matrix3d.Displacement(__db.Insbase.GetVectorTo(i_insbase));
                        var transformF = Matrix3d.Displacement(i_insbase.GetVectorTo(__db.Insbase));

                        bool isLayerLocked = false;
                        var layer = __db.GetLayers(tr).Where(p => p.Name == e.Layer).First();
                        isLayerLocked = layer?.IsLocked ?? false;

                        // Opening an entity for write on a locked layer fails in AutoCAD, so the
                        // layer is unlocked around the move and relocked only after the entity is
                        // moved back.
                        if (isLayerLocked)
                        {
                            layer.UpgradeOpen();
                            layer.IsLocked = false;
                            layer.DowngradeOpen();
                        }

                        e.UpgradeOpen();
                        e.TransformBy(transformB);

                        var points_xref = new Point3dCollection();

                        // A failure in IntersectWith is swallowed so the move back and the relock
                        // below still run.
                        try
                        {
                            e.IntersectWith(intersectsWith, Intersect.OnBothOperands, points_xref, IntPtr.Zero, IntPtr.Zero);
                        }
                        catch
                        {

                        }
                        
                        if (points_xref.Count > 0)
                        {
                            results.Add(e.ObjectId, points_xref.OfType<Point3d>());
                        }

                        e.TransformBy(transformF);

                        if (isLayerLocked)
                        {
                            layer.UpgradeOpen();
                            layer.IsLocked = isLayerLocked;
                            layer.DowngradeOpen();
                        }
                    }
                    else
                    {
                        var points_main = new Point3dCollection();

                        try
                        {
                            e.IntersectWith(intersectsWith, Intersect.OnBothOperands, points_main, IntPtr.Zero, IntPtr.Zero);
                        }
                        catch
                        {

                        }

                        if (points_main.Count > 0)
                        {
                            results.Add(e.ObjectId, points_main.OfType<Point3d>());
                        }
                        else if (e is Solid3d s)
                        {
                            // mostly to catch IfcWall which are 3D extrusions and may not intersect within the wall
                            s.BoundingBoxIntersectWith(intersectsWith, Intersect.OnBothOperands, points_main, IntPtr.Zero, IntPtr.Zero);
                            // These points come from the solid's bounding box rather than its
                            // surface.
                            if (points_main.Count > 0)
                            {
                                results.Add(e.ObjectId, points_main.OfType<Point3d>());
                            }
                        }
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Pairs an ObjectId with its XY rectangle, satisfying IHasRect for the quad tree.
        /// </summary>
        class TreeData : IHasRect
        {
            public ObjectId ObjectId { get; }
            public RectangleD Rectangle { get; }

            public TreeData(ObjectId objectId, Extents3d ext)
            {
                this.ObjectId = objectId;
                this.Rectangle = new RectangleD(ext);
            }
        }
    }
}
