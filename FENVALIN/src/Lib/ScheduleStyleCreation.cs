/*
 * Creates or looks up the text style and table styles that schedules are drawn with, working
 * inside the caller's open transaction. The text-style helper and the table-style helper each
 * return the existing id when the name is already present. They run the caller's setup callback
 * only on a newly created record, so styles already in a drawing keep their settings. The default
 * text style is ensured first so its id can be assigned to each table row type. Per-schedule-type
 * styles copy a user template style when one exists and otherwise take the same unit-based
 * defaults as the temporary style.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using Shared.Cad;
using System;
using System.Linq;

namespace FENVALIN.Lib
{
    public static class ScheduleStyleCreation
    {
        /// <summary>
        /// Callback that fills in a newly created text style record.
        /// </summary>
        public delegate void SetTextStyleTableRecord(TextStyleTableRecord textStyleTableRecord);

        /// <summary>
        /// Ensures the shared Arial text style exists. In a metric drawing it multiplies whatever
        /// text height the new record already carries by 25.
        /// </summary>
        public static ObjectId CreateDefaultTextStyle(Transaction tr, Database db)
        {
            return __CreateTextStyle(tr, db, "CALMELIO-Arial", (textStyleTableRecord) =>
            {
                textStyleTableRecord.Font = new FontDescriptor("Arial", false, false, 0, 0);

                if (db.IsMetric())
                {
                    textStyleTableRecord.TextSize = textStyleTableRecord.TextSize * 25d;
                }
            });
        }

        /// <summary>
        /// Returns the existing id when the name is found, and ObjectId.Null when the text style
        /// table cannot be read as one. The new record is added to the table and to the transaction
        /// before the callback runs, so the callback works on a record already in the database. The
        /// table is opened for write only around this insertion.
        /// </summary>
        private static ObjectId __CreateTextStyle(Transaction tr, Database db, string styleName, SetTextStyleTableRecord setTextStyleTableRecord)
        {
            var textStyleId = ObjectId.Null;
            var ts = tr.GetObject(db.TextStyleTableId,
                                      OpenMode.ForRead) as TextStyleTable;

            if (ts != null)
            {
                if (ts.Has(styleName))
                {
                    textStyleId = ts[styleName];
                }
                else
                {
                    
                    ts.UpgradeOpen();

                    var tsr = new TextStyleTableRecord();
                    tsr.Name = styleName;
                    textStyleId = ts.Add(tsr);
                    tr.AddNewlyCreatedDBObject(tsr, true);
                    
                    setTextStyleTableRecord?.Invoke(tsr);
                    ts.DowngradeOpen();
                    
                }
            }

            return textStyleId;
        }


        private delegate void SetTableStyle(TableStyle tableStyle);
        /// <summary>
        /// Table styles are kept in a dictionary rather than a symbol table, so a new style is
        /// stored by assigning to its key. Its ObjectId is read after AddNewlyCreatedDBObject and
        /// before the callback, and an existing style is returned without running the callback.
        /// </summary>
        private static ObjectId __CreateTableStyle(Transaction tr, Database db, string styleName, SetTableStyle setTableStyle)
        {
        
            var dbDict = (DBDictionary)tr.GetObject(db.TableStyleDictionaryId,
                                                     OpenMode.ForRead);

            ObjectId newTableStyleId;

            if (dbDict.Contains(styleName))
            {
                newTableStyleId = dbDict.GetAt(styleName);
            }
            else
            {
                dbDict.UpgradeOpen();

                var tableStyle = new TableStyle();

                dbDict[styleName] = tableStyle;
                tr.AddNewlyCreatedDBObject(tableStyle, true);
                newTableStyleId = tableStyle.ObjectId;
                setTableStyle?.Invoke(tableStyle);
                dbDict.DowngradeOpen();
            }

            return newTableStyleId;
        }

        /// <summary>
        /// Builds the fallback style used when no schedule type is known. In a metric drawing the
        /// factor is 25, giving title text 150, header and data text 100, a horizontal margin of 30
        /// and a vertical margin of 20. With a factor of 1 these become 6, 4.5, 4.5, 1.5 and 0.75.
        /// </summary>
        public static ObjectId GetTempDefaultTableStyle(Transaction tr, Database db)
        {
            ObjectId textstyle = CreateDefaultTextStyle(tr, db);
            return __CreateTableStyle(tr, db, "CALMELIO-DefaultTableStyle", (tableStyle) =>
            {

                var conversionfactor = db.IsMetric() ? 25d : db.Insunits.GetConversionFactor();
                // The metric layout is chosen whenever the factor is exactly 25, so a non-metric
                // unit whose conversion factor is 25 also gets the metric heights and margins.
                var isMetricSF = conversionfactor == 25d;
                var scheduletextHeight = isMetricSF ? 100d : conversionfactor * 4.5;
                
                tableStyle.SetTextHeight(6 * conversionfactor, (int)RowType.TitleRow);
                tableStyle.SetTextHeight(scheduletextHeight, (int)RowType.HeaderRow);
                tableStyle.SetTextHeight(scheduletextHeight, (int)RowType.DataRow);
                tableStyle.SetBackgroundColorNone(true, (int)RowType.TitleRow);
                tableStyle.SetBackgroundColorNone(true, (int)RowType.HeaderRow);
                tableStyle.SetBackgroundColorNone(true, (int)RowType.DataRow);
                tableStyle.SetColor(CadUtil.ColorByLayer, (int)RowType.TitleRow);
                tableStyle.SetColor(CadUtil.ColorByLayer, (int)RowType.HeaderRow);
                tableStyle.SetColor(CadUtil.ColorByLayer, (int)RowType.DataRow);
                tableStyle.HorizontalCellMargin = isMetricSF ? 1.2 * conversionfactor : 1.5 * conversionfactor;
                tableStyle.VerticalCellMargin = isMetricSF ? 20 : 0.75 * conversionfactor;
                // The row types are combined into one mask, so a single call sets the alignment of
                // all three.
                tableStyle.SetAlignment(CellAlignment.MiddleCenter, (int)(RowType.TitleRow | RowType.HeaderRow | RowType.DataRow));
                // With title and header rows hidden, only data rows show by default.
                tableStyle.IsTitleSuppressed = true;
                tableStyle.IsHeaderSuppressed = true;

                tableStyle.SetTextStyle(textstyle, (int)RowType.TitleRow);//title
                tableStyle.SetTextStyle(textstyle, (int)RowType.HeaderRow);//header
                tableStyle.SetTextStyle(textstyle, (int)RowType.DataRow);//data

            });
        }

        /// <summary>
        /// Creates one style per schedule type, named from the enum value; copies the user's
        /// CALMELIO-TableStyle when present, else uses the same defaults as the fallback style.
        /// </summary>
        public static ObjectId CreateNewTableStyle(Transaction tr, Database db, ScheduleType type)
        {
            // The default text style is ensured even when a template is copied below, because the
            // fallback branch needs its id.
            ObjectId textstyle = CreateDefaultTextStyle(tr, db);
            // The style name includes the schedule type, so each type gets its own style. Once
            // that style exists the callback is skipped, so later edits to the template style are
            // not carried into it.
            return __CreateTableStyle(tr, db, $"CALMELIO-{type}TableStyle", (tableStyle) =>
            {
                // Template text heights and cell margins are multiplied by this drawing scale.
                // Heights are held to at least 1, so with a scale of 2 a template height of 0.25
                // becomes 1 while 3 becomes 6; margins have no such floor.
                double tableScaleForDB = CadUtil.GetTableScaleForDB(db);
                var tablestyleDict = (DBDictionary)tr.GetObject(db.TableStyleDictionaryId, OpenMode.ForRead);

                const string TABLE_STYLE_NAME = "CALMELIO-TableStyle";

                // Stays true when the template entry is missing or is not a TableStyle, so either
                // case takes the unit-based defaults.
                var createNewDefaultTableStyle = true;
                if (tablestyleDict.Contains(TABLE_STYLE_NAME))
                {
                    ObjectId schedTableStyleID = tablestyleDict.GetAt(TABLE_STYLE_NAME);
                    if (tr.GetObject(schedTableStyleID, OpenMode.ForRead) is TableStyle customizedTableStyle)
                    {
                        tableStyle.SetTextHeight(Math.Max(1, tableScaleForDB * customizedTableStyle.TextHeight(RowType.TitleRow)), (int)RowType.TitleRow);
                        tableStyle.SetTextHeight(Math.Max(1, tableScaleForDB * customizedTableStyle.TextHeight(RowType.HeaderRow)), (int)RowType.HeaderRow);
                        tableStyle.SetTextHeight(Math.Max(1, tableScaleForDB * customizedTableStyle.TextHeight(RowType.DataRow)), (int)RowType.DataRow);

                        // Colours, alignment, suppression flags and text style ids are copied
                        // unchanged, without scaling.
                        tableStyle.SetBackgroundColor(customizedTableStyle.BackgroundColor(RowType.TitleRow), (int)RowType.TitleRow);
                        tableStyle.SetBackgroundColor(customizedTableStyle.BackgroundColor(RowType.HeaderRow), (int)RowType.HeaderRow);
                        tableStyle.SetBackgroundColor(customizedTableStyle.BackgroundColor(RowType.DataRow), (int)RowType.DataRow);

                        tableStyle.SetColor(customizedTableStyle.Color(RowType.TitleRow), (int)RowType.TitleRow);
                        tableStyle.SetColor(customizedTableStyle.Color(RowType.HeaderRow), (int)RowType.HeaderRow);
                        tableStyle.SetColor(customizedTableStyle.Color(RowType.DataRow), (int)RowType.DataRow);

                        tableStyle.HorizontalCellMargin = tableScaleForDB * customizedTableStyle.HorizontalCellMargin;
                        tableStyle.VerticalCellMargin = tableScaleForDB * customizedTableStyle.VerticalCellMargin;

                        tableStyle.SetAlignment(customizedTableStyle.Alignment(RowType.TitleRow), (int)RowType.TitleRow);
                        tableStyle.SetAlignment(customizedTableStyle.Alignment(RowType.HeaderRow), (int)RowType.HeaderRow);
                        tableStyle.SetAlignment(customizedTableStyle.Alignment(RowType.DataRow), (int)RowType.DataRow);

                        tableStyle.IsTitleSuppressed = customizedTableStyle.IsTitleSuppressed;
                        tableStyle.IsHeaderSuppressed = customizedTableStyle.IsHeaderSuppressed;

                        tableStyle.SetTextStyle(customizedTableStyle.TextStyle(RowType.TitleRow), (int)RowType.TitleRow);
                        tableStyle.SetTextStyle(customizedTableStyle.TextStyle(RowType.HeaderRow), (int)RowType.HeaderRow);
                        tableStyle.SetTextStyle(customizedTableStyle.TextStyle(RowType.DataRow), (int)RowType.DataRow);

                        createNewDefaultTableStyle = false;
                    }
                }

                // These values repeat the defaults in GetTempDefaultTableStyle; keep both in step
                // so the per-type and temporary styles match.
                if (createNewDefaultTableStyle)
                {
                    var conversionfactor = db.IsMetric() ? 25d : db.Insunits.GetConversionFactor();
                    var isMetricSF = conversionfactor == 25d;
                    var scheduletextHeight = isMetricSF ? 100d : conversionfactor * 4.5;
                    tableStyle.SetTextHeight(6 * conversionfactor, (int)RowType.TitleRow);
                    tableStyle.SetTextHeight(scheduletextHeight, (int)RowType.HeaderRow);
                    tableStyle.SetTextHeight(scheduletextHeight, (int)RowType.DataRow);
                    tableStyle.SetBackgroundColorNone(true, (int)RowType.TitleRow);
                    tableStyle.SetBackgroundColorNone(true, (int)RowType.HeaderRow);
                    tableStyle.SetBackgroundColorNone(true, (int)RowType.DataRow);
                    tableStyle.SetColor(CadUtil.ColorByLayer, (int)RowType.TitleRow);
                    tableStyle.SetColor(CadUtil.ColorByLayer, (int)RowType.HeaderRow);
                    tableStyle.SetColor(CadUtil.ColorByLayer, (int)RowType.DataRow);
                    tableStyle.HorizontalCellMargin = isMetricSF ? 1.2 * conversionfactor : 1.5 * conversionfactor;
                    tableStyle.VerticalCellMargin = isMetricSF ? 20 : 0.75 * conversionfactor;
                    tableStyle.SetAlignment(CellAlignment.MiddleCenter, (int)(RowType.TitleRow | RowType.HeaderRow | RowType.DataRow));
                    tableStyle.IsTitleSuppressed = true;
                    tableStyle.IsHeaderSuppressed = true;

                    tableStyle.SetTextStyle(textstyle, (int)RowType.TitleRow);//title
                    tableStyle.SetTextStyle(textstyle, (int)RowType.HeaderRow);//header
                    tableStyle.SetTextStyle(textstyle, (int)RowType.DataRow);//data
                }
            });
        }
    }
}
