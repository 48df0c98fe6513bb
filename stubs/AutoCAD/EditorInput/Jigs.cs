// Part of the AutoCAD stand-in (stubs/AutoCAD): stands in for Autodesk.AutoCAD.EditorInput jigs (Jig, EntityJig,
// JigPrompts, JigPromptPointOptions and their enums).
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum SamplerStatus
    {
        OK,
        NoChange,
        Cancel,
    }

    public enum CursorType
    {
        Crosshair,
    }

    [Flags]
    public enum UserInputControls
    {
        NoZeroResponseAccepted = 0x40,
    }

    public abstract class JigPromptOptions : PromptOptions
    {
        protected JigPromptOptions(string message) : base(message) { }

        public CursorType Cursor { get; set; }
        public UserInputControls UserInputControls { get; set; }
    }

    public class JigPromptPointOptions : JigPromptOptions
    {
        public JigPromptPointOptions(string message) : base(message) { }

        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
    }

    /// <summary>What a jig's sampler asks through: each point comes from one line of standard input.</summary>
    public class JigPrompts
    {
        private readonly Editor _editor;

        internal JigPrompts(Editor editor)
        {
            _editor = editor;
        }

        internal PromptStatus LastStatus { get; private set; }
        internal string LastString { get; private set; } = "";

        public PromptPointResult AcquirePoint(JigPromptPointOptions options)
        {
            PromptPointResult result = _editor.GetPoint(new PromptPointOptions(options.Message) { BasePoint = options.BasePoint, UseBasePoint = options.UseBasePoint });
            LastStatus = result.Status;
            LastString = result.StringResult;
            return result;
        }
    }

    public abstract class Jig
    {
        protected abstract SamplerStatus Sampler(JigPrompts prompts);

        internal SamplerStatus RunSampler(JigPrompts prompts) => Sampler(prompts);

        internal abstract void RunUpdate();
    }

    /// <summary>A jig that drags one entity; Update moves the entity to what Sampler read.</summary>
    public abstract class EntityJig : Jig
    {
        protected EntityJig(Entity entity)
        {
            Entity = entity;
        }

        protected Entity Entity { get; }

        protected abstract bool Update();

        internal override void RunUpdate() => Update();
    }
}
