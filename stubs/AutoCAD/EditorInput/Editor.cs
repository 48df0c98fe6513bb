// Part of the AutoCAD stand-in (stubs/AutoCAD): stands in for Autodesk.AutoCAD.EditorInput.Editor: the command
// line. Prompts write their message to standard output and read the answer from standard input, one line each.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    /// <summary>
    /// Answers read from standard input: a point as x,y[,z]; an entity as its hexadecimal handle; a selection as
    /// ALL or hexadecimal handles separated by spaces; a keyword or string as typed. An empty line or the end of
    /// input cancels the prompt.
    /// </summary>
    public sealed class Editor
    {
        private ObjectId[] _implied = new ObjectId[0];
        private readonly ViewTableRecord _view = new ViewTableRecord { CenterPoint = new Point2d(0, 0), Height = 10, Width = 16 };

        internal Editor(Document document)
        {
            Document = document;
        }

        public Document Document { get; }

#pragma warning disable CS0067 // Not raised: the stand-in has no cursor to move over the drawing.
        /// <summary>Raised as the cursor moves over the drawing.</summary>
        public event PointMonitorEventHandler PointMonitor;
#pragma warning restore CS0067

        /// <summary>
        /// Writes to standard output; AutoCAD writes to its command line.
        /// </summary>
        public void WriteMessage(string message) => Console.Out.Write(message);

        /// <summary>Regenerates the display. The stand-in draws nothing, so there is nothing to regenerate.</summary>
        public void Regen()
        {
        }

        public ViewTableRecord GetCurrentView() => new ViewTableRecord
        {
            CenterPoint = _view.CenterPoint,
            Height = _view.Height,
            Width = _view.Width,
            Target = _view.Target,
            ViewDirection = _view.ViewDirection,
        };

        public void SetCurrentView(ViewTableRecord value)
        {
            _view.CenterPoint = value.CenterPoint;
            _view.Height = value.Height;
            _view.Width = value.Width;
            _view.Target = value.Target;
            _view.ViewDirection = value.ViewDirection;
        }

        // ---- prompts ----

        public PromptResult GetString(string message) => GetString(new PromptStringOptions(message));

        public PromptResult GetString(PromptStringOptions options)
        {
            string line = ReadAnswer(options.Message);
            if (line == "" && options.UseDefaultValue)
            {
                return new PromptResult(PromptStatus.OK, options.DefaultValue);
            }
            if (string.IsNullOrEmpty(line))
            {
                return new PromptResult(PromptStatus.Cancel, "");
            }
            if (!options.AllowSpaces)
            {
                line = line.Split(' ')[0];
            }
            Keyword keyword = options.Keywords.Match(line);
            return keyword != null
                ? new PromptResult(PromptStatus.Keyword, keyword.GlobalName)
                : new PromptResult(PromptStatus.OK, line);
        }

        public PromptPointResult GetPoint(PromptPointOptions options)
        {
            while (true)
            {
                string line = ReadAnswer(options.Message);
                if (line == "" && options.AllowNone)
                {
                    return new PromptPointResult(PromptStatus.None, "", Point3d.Origin);
                }
                if (string.IsNullOrEmpty(line))
                {
                    return new PromptPointResult(PromptStatus.Cancel, "", Point3d.Origin);
                }
                Keyword keyword = options.Keywords.Match(line);
                if (keyword != null)
                {
                    return new PromptPointResult(PromptStatus.Keyword, keyword.GlobalName, Point3d.Origin);
                }
                if (TryParsePoint(line, out Point3d point))
                {
                    return new PromptPointResult(PromptStatus.OK, "", point);
                }
                WriteMessage("\nInvalid point.");
            }
        }

        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            while (true)
            {
                string line = ReadAnswer(options.Message);
                if (string.IsNullOrEmpty(line))
                {
                    return new PromptEntityResult(PromptStatus.Cancel, "", ObjectId.Null);
                }
                Keyword keyword = options.Keywords.Match(line);
                if (keyword != null)
                {
                    return new PromptEntityResult(PromptStatus.Keyword, keyword.GlobalName, ObjectId.Null);
                }
                if (!TryFindEntity(line, out Entity entity))
                {
                    WriteMessage("\n*Invalid selection*");
                    continue;
                }
                if (!options.Allows(entity))
                {
                    WriteMessage("\n" + options.RejectMessage);
                    continue;
                }
                if (!options.AllowObjectOnLockedLayer && entity.LayerId.Target is LayerTableRecord layer && layer.IsLocked)
                {
                    WriteMessage("\nThe object is on a locked layer.");
                    continue;
                }
                return new PromptEntityResult(PromptStatus.OK, "", entity.ObjectId);
            }
        }

        /// <summary>ALL selects every entity of the current space; otherwise handles name the entities. Nothing selected is an error.</summary>
        public PromptSelectionResult GetSelection(PromptSelectionOptions options)
        {
            while (true)
            {
                string line = ReadAnswer(string.IsNullOrEmpty(options.MessageForAdding) ? "\nSelect objects: " : options.MessageForAdding);
                if (string.IsNullOrEmpty(line))
                {
                    return new PromptSelectionResult(PromptStatus.Cancel, null);
                }
                var ids = new List<ObjectId>();
                bool valid = true;
                if (string.Equals(line.Trim(), "ALL", StringComparison.OrdinalIgnoreCase))
                {
                    if (Document.Database.CurrentSpaceId.Target is BlockTableRecord space)
                    {
                        ids.AddRange(space.Cast<ObjectId>());
                    }
                }
                else
                {
                    foreach (string token in line.Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (TryFindEntity(token, out Entity entity))
                        {
                            if (options.RejectObjectsFromNonCurrentSpace && entity.OwnerId != Document.Database.CurrentSpaceId)
                            {
                                continue;
                            }
                            ids.Add(entity.ObjectId);
                        }
                        else
                        {
                            valid = false;
                        }
                    }
                }
                if (!valid)
                {
                    WriteMessage("\n*Invalid selection*");
                    continue;
                }
                if (options.RejectObjectsOnLockedLayers)
                {
                    ids = ids.Where(id => !(((Entity)id.Target).LayerId.Target is LayerTableRecord layer && layer.IsLocked)).ToList();
                }
                if (!options.AllowDuplicates)
                {
                    ids = ids.Distinct().ToList();
                }
                if (options.SingleOnly && ids.Count > 1)
                {
                    ids = ids.Take(1).ToList();
                }
                return ids.Count == 0
                    ? new PromptSelectionResult(PromptStatus.Error, null)
                    : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
            }
        }

        /// <summary>The objects selected before the command (the pickfirst set); an error when there are none.</summary>
        public PromptSelectionResult SelectImplied()
        {
            var ids = _implied.Where(id => id.IsValid && !id.IsErased).ToList();
            return ids.Count == 0
                ? new PromptSelectionResult(PromptStatus.Error, null)
                : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
        }

        /// <summary>Runs a jig: the point read is given to its sampler, and when it accepts it the entity is updated and the drag ends.</summary>
        public PromptResult Drag(Jig jig)
        {
            var prompts = new JigPrompts(this);
            // The sampler runs once, on one typed point, and Update runs once after it; AutoCAD
            // calls them again each time the cursor moves until a point is picked.
            SamplerStatus status = jig.RunSampler(prompts);
            if (status == SamplerStatus.Cancel)
            {
                return new PromptResult(prompts.LastStatus == PromptStatus.Keyword ? PromptStatus.Keyword : PromptStatus.Cancel, prompts.LastString);
            }
            jig.RunUpdate();
            return new PromptResult(PromptStatus.OK, "");
        }

        // ---- reading answers ----

        /// <summary>Shows the prompt and reads one line: "" for an empty line, null when input has ended.</summary>
        internal string ReadAnswer(string prompt)
        {
            // The prompt goes to standard output and the answer comes from standard input, where
            // AutoCAD uses its command line.
            Console.Out.Write(prompt);
            string line = Console.In.ReadLine();
            Console.Out.WriteLine();
            return line?.Trim();
        }

        internal static bool TryParsePoint(string text, out Point3d point)
        {
            point = Point3d.Origin;
            // Only absolute x,y or x,y,z parses here, with a missing z taken as 0; AutoCAD's
            // command line also takes other forms, such as relative @dx,dy input.
            string[] parts = text.Split(',');
            if (parts.Length < 2 || parts.Length > 3)
            {
                return false;
            }
            var values = new double[3];
            for (int i = 0; i < parts.Length; i++)
            {
                if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]))
                {
                    return false;
                }
            }
            point = new Point3d(values[0], values[1], values[2]);
            return true;
        }

        private bool TryFindEntity(string text, out Entity entity)
        {
            entity = null;
            if (!long.TryParse(text.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long handle))
            {
                return false;
            }
            entity = Document.Database.FindEntity(handle);
            return entity != null;
        }
    }
}
