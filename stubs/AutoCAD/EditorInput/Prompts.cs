// Part of the AutoCAD stand-in (stubs/AutoCAD): stands in for Autodesk.AutoCAD.EditorInput prompt options and
// results, keywords, SelectionSet and the point monitor types.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus
    {
        None,
        OK,
        Keyword,
        Cancel,
        Error,
    }

    public class Keyword
    {
        internal Keyword(string globalName, string localName)
        {
            GlobalName = globalName;
            LocalName = localName;
        }

        public string GlobalName { get; }
        public string LocalName { get; }
    }

    public class KeywordCollection
    {
        private readonly List<Keyword> _keywords = new List<Keyword>();

        public void Add(string globalName) => _keywords.Add(new Keyword(globalName, globalName));

        /// <summary>The keyword typed: its whole name or the start of just one name, without regard to case.</summary>
        internal Keyword Match(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                return null;
            }
            input = input.Trim();
            var exact = _keywords.FirstOrDefault(k => string.Equals(k.LocalName, input, StringComparison.OrdinalIgnoreCase)
                                                     || string.Equals(k.GlobalName, input, StringComparison.OrdinalIgnoreCase));
            if (exact != null)
            {
                return exact;
            }
            var starts = _keywords.Where(k => k.LocalName.StartsWith(input, StringComparison.OrdinalIgnoreCase)).ToList();
            return starts.Count == 1 ? starts[0] : null;
        }
    }

    public abstract class PromptOptions
    {
        protected PromptOptions(string message)
        {
            Message = message ?? "";
        }

        public string Message { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();

        internal void SetMessageAndKeywords(string messageAndKeywords, string globalKeywords)
        {
            Message = messageAndKeywords ?? "";
            foreach (string keyword in (globalKeywords ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Keywords.Add(keyword);
            }
        }
    }

    public class PromptStringOptions : PromptOptions
    {
        public PromptStringOptions(string message) : base(message) { }

        public bool AllowSpaces { get; set; }

        /// <summary>With UseDefaultValue, an empty answer gives DefaultValue.</summary>
        public string DefaultValue { get; set; } = "";
        public bool UseDefaultValue { get; set; }
    }

    public class PromptPointOptions : PromptOptions
    {
        public PromptPointOptions(string message) : base(message) { }

        public bool UseBasePoint { get; set; }
        public Point3d BasePoint { get; set; }

        /// <summary>With AllowNone, an empty answer gives status None rather than Cancel.</summary>
        public bool AllowNone { get; set; }
    }

    public class PromptEntityOptions : PromptOptions
    {
        private readonly List<(Type Type, bool ExactMatch)> _allowed = new List<(Type, bool)>();

        public PromptEntityOptions(string message) : base(message) { }

        public PromptEntityOptions(string messageAndKeywords, string globalKeywords) : base("")
        {
            SetMessageAndKeywords(messageAndKeywords, globalKeywords);
        }

        public bool AllowObjectOnLockedLayer { get; set; }
        internal string RejectMessage { get; private set; } = "";

        public void SetRejectMessage(string message) => RejectMessage = message ?? "";

        /// <summary>
        /// No reject message is needed first here; AutoCAD throws when AddAllowedClass is called
        /// before SetRejectMessage.
        /// </summary>
        public void AddAllowedClass(Type type, bool exactMatch) => _allowed.Add((type, exactMatch));

        /// <summary>With no classes given, any entity is allowed.</summary>
        internal bool Allows(DBObject obj) =>
            _allowed.Count == 0 || _allowed.Any(a => a.ExactMatch ? obj.GetType() == a.Type : a.Type.IsInstanceOfType(obj));
    }

    public class PromptSelectionOptions
    {
        public PromptSelectionOptions()
        {
        }

        public string MessageForAdding { get; set; } = "";
        public string MessageForRemoval { get; set; } = "";
        public bool RejectObjectsFromNonCurrentSpace { get; set; }
        public bool RejectObjectsOnLockedLayers { get; set; }
        public bool RejectPaperspaceViewport { get; set; }
        public bool AllowDuplicates { get; set; }
        public bool AllowSubSelections { get; set; }
        public bool ForceSubSelections { get; set; }
        public bool SingleOnly { get; set; }
        public bool SinglePickInSpace { get; set; }
    }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string stringResult)
        {
            Status = status;
            StringResult = stringResult;
        }

        public PromptStatus Status { get; }
        public string StringResult { get; }

        public override string ToString() => "(" + Status + "," + StringResult + ")";
    }

    public class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status, string stringResult, Point3d value) : base(status, stringResult)
        {
            Value = value;
        }

        public Point3d Value { get; }
    }

    public class PromptEntityResult : PromptResult
    {
        internal PromptEntityResult(PromptStatus status, string stringResult, ObjectId objectId) : base(status, stringResult)
        {
            ObjectId = objectId;
        }

        public ObjectId ObjectId { get; }
    }

    public class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value)
        {
            Status = status;
            Value = value;
        }

        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
    }

    /// <summary>The objects a selection gave.</summary>
    public class SelectionSet
    {
        private readonly List<ObjectId> _ids;

        internal SelectionSet(IEnumerable<ObjectId> ids)
        {
            _ids = ids.ToList();
        }

        public int Count => _ids.Count;
        public ObjectId[] GetObjectIds() => _ids.ToArray();
    }

    public class InputPointContext
    {
        /// <summary>
        /// Always empty here; AutoCAD gives the entities under the cursor.
        /// </summary>
        public FullSubentityPath[] GetPickedEntities() => new FullSubentityPath[0];
    }

    public delegate void PointMonitorEventHandler(object sender, PointMonitorEventArgs e);

    /// <summary>What the cursor is over. The stand-in has no cursor, so no point monitor event is raised.</summary>
    public class PointMonitorEventArgs : EventArgs
    {
        private readonly List<string> _toolTips = new List<string>();

        /// <summary>
        /// Always null here; AutoCAD supplies the context of the input point.
        /// </summary>
        public InputPointContext Context { get; }

        /// <summary>
        /// The text is only collected and never shown, whereas AutoCAD shows it as a tooltip by the
        /// cursor.
        /// </summary>
        public void AppendToolTipText(string value) => _toolTips.Add(value);
    }
}
