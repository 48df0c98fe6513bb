/*
 * Lets the user drag a wireframe of a table's grid to choose where the table goes. A temporary
 * block definition is filled with lines tracing the table's border and its row and column
 * dividers. A block reference to that block is dragged as the jig entity, and each sampled point
 * moves both the preview and the real table. If the drag ends with any status other than OK the
 * table returns to its starting point, and the temporary block definition is erased in every case.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace FENVALIN.Lib
{
    public class TableOutlineLocationJig : EntityJig
    {
        /// <summary>
        /// These fields hold the table being moved, the last sampled point and the document whose
        /// editor runs the drag; a null document means the active one.
        /// </summary>
        Table __tab;
        Point3d __position;
        Document __doc;

        public TableOutlineLocationJig(BlockReference br, Table tab, Document doc) : base(br)
        {
            __tab = tab;
            __position = tab.Position;
            __doc = doc;
        }

        /// <summary>
        /// Applies the last sampled point to both the table and the preview block reference;
        /// returning true reports the entity as updated.
        /// </summary>
        protected override bool Update()
        {
            // The table's position is changed on every update; the original position is restored
            // if the drag is cancelled.
            __tab.Position = __position;
            ((BlockReference)Entity).Position = __position;
            return true;
        }

        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            // Prompts for a point with a crosshair, rejects a zero response and uses the origin as
            // the base point.
            var jigPtOpts = new JigPromptPointOptions("\nSelect insertion point:");
            jigPtOpts.Cursor = CursorType.Crosshair;
            jigPtOpts.BasePoint = new Point3d(0, 0, 0);
            jigPtOpts.UserInputControls = (UserInputControls.NoZeroResponseAccepted);

            var ptRes = prompts.AcquirePoint(jigPtOpts);


            var sampleStatus = SamplerStatus.Cancel;

            if (ptRes.Status == PromptStatus.OK)
            {
                // Reporting NoChange for a repeated point avoids a redundant Update; any prompt
                // status other than OK ends the sample as Cancel.
                sampleStatus = (__position == ptRes.Value) ? SamplerStatus.NoChange : SamplerStatus.OK;
                __position = ptRes.Value;

            }

            return sampleStatus;
        }

        private PromptStatus Run()
        {
            return (__doc ?? AcAp.DocumentManager.MdiActiveDocument).Editor.Drag(this).Status;
        }

        /// <summary>
        /// The GUID in the block name makes a name clash unlikely; if that name already existed,
        /// nothing is dragged and Cancel is returned. The jig's block reference is never added to
        /// the database, so only the table's Position remains after the drag. The completion
        /// message is written whatever the drag result.
        /// </summary>
        public static PromptStatus RunTableOutlineLocationJig(Transaction tr, Document doc, Database db,Table tab)
        {
            string blockName = $"CALMELIO-{System.Guid.NewGuid()}-T";

            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);

            PromptStatus resPromptStatus = PromptStatus.Cancel;

            ObjectId btrID;
            if (!bt.Has(blockName))
            {

                bt.UpgradeOpen();

                // Prepare a new block table record

                BlockTableRecord btr = new BlockTableRecord();

                btr.Name = blockName;

                // Add the new block to the block table
                btrID = bt.Add(btr);

                tr.AddNewlyCreatedDBObject(btr, true);

                DrawTableOutline(tr, btr, tab);

                var originalPosition = tab.Position;
                var tableOutlineLocationJig = new TableOutlineLocationJig(new BlockReference(tab.Position, btrID), tab, doc);

                resPromptStatus = tableOutlineLocationJig.Run();
                if (resPromptStatus != PromptStatus.OK)
                    tab.Position = originalPosition;

                btr.Erase();
                bt.DowngradeOpen();


                doc.Editor.WriteMessage("Done." + Environment.NewLine);

            }
            return resPromptStatus;
        }

        /// <summary>
        /// Lines are drawn in block coordinates with the table position at the origin and the table
        /// extending right and down, matching a block reference placed at that position. Only rows
        /// and columns before the last get a divider, because the last edge is the border. Rows of
        /// heights 2, 1 and 1 give dividers at y -2 and -3, and columns of widths 4 and 3 give one
        /// at x 4.
        /// </summary>
        private static void DrawTableOutline(Transaction tr, BlockTableRecord blockTableRecord, Table tab)
        {
            //draw the table outline
            var line = new Line(new Point3d(0, 0, 0), new Point3d(tab.Width, 0, 0));
            blockTableRecord.AppendEntity(line);
            tr.AddNewlyCreatedDBObject(line, true);

            line = new Line(new Point3d(tab.Width, 0, 0), new Point3d(tab.Width, tab.Height * -1, 0));
            blockTableRecord.AppendEntity(line);
            tr.AddNewlyCreatedDBObject(line, true);

            line = new Line(new Point3d(tab.Width, tab.Height * -1, 0), new Point3d(0, tab.Height * -1, 0));
            blockTableRecord.AppendEntity(line);
            tr.AddNewlyCreatedDBObject(line, true);

            line = new Line(new Point3d(0, tab.Height * -1, 0), new Point3d(0, 0, 0));
            blockTableRecord.AppendEntity(line);
            tr.AddNewlyCreatedDBObject(line, true);


            //draw the divider lines
            var yVal = 0d;
            for (int row = 0; row < tab.Rows.Count - 1; row++)
            {

                yVal -= tab.Rows[row].Height;
                line = new Line(new Point3d(0, yVal, 0), new Point3d(tab.Width, yVal, 0));
                blockTableRecord.AppendEntity(line);
                tr.AddNewlyCreatedDBObject(line, true);

            }

            var xVal = 0d;
            for (int col = 0; col < tab.Columns.Count - 1; col++)
            {

                xVal += tab.Columns[col].Width;
                line = new Line(new Point3d(xVal, 0, 0), new Point3d(xVal, tab.Height * -1, 0));
                blockTableRecord.AppendEntity(line);
                tr.AddNewlyCreatedDBObject(line, true);

            }

        }
    }
}
