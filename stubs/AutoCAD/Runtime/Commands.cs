// Part of the AutoCAD stand-in (stubs/AutoCAD): stands in for Autodesk.AutoCAD.Runtime CommandMethodAttribute,
// CommandFlags, IExtensionApplication and Interop.
using System;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.Runtime
{
    [Flags]
    public enum CommandFlags
    {
        Modal = 0,
        Transparent = 1,
        UsePickSet = 2,
        Redraw = 4,
        NoPerspective = 8,
        NoMultiple = 0x10,
        NoTileMode = 0x20,
        NoPaperSpace = 0x40,
        NoOem = 0x100,
        Undefined = 0x200,
        InProgress = 0x400,
        Defun = 0x800,
        NoNewStack = 0x10000,
        NoInternalLock = 0x20000,
        DocReadLock = 0x80000,
        DocExclusiveLock = 0x100000,
        Session = 0x200000,
        Interruptible = 0x400000,
        NoHistory = 0x800000,
        NoUndoMarker = 0x1000000,
        NoBlockEditor = 0x2000000,
    }

    /// <summary>Marks a method as the command of the given name; the host registers it by that name.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName)
            : this(null, globalName, null, CommandFlags.Modal)
        {
        }

        public CommandMethodAttribute(string globalName, CommandFlags flags)
            : this(null, globalName, null, flags)
        {
        }

        public CommandMethodAttribute(string groupName, string globalName, string localizedNameId, CommandFlags flags)
        {
            GroupName = groupName;
            GlobalName = globalName;
            LocalizedNameId = localizedNameId;
            Flags = flags;
        }

        public string GroupName { get; }
        public string GlobalName { get; }
        public string LocalizedNameId { get; }
        public CommandFlags Flags { get; }
    }

    /// <summary>What AutoCAD calls on a loaded plug-in: Initialize once loaded, Terminate on the way out.</summary>
    public interface IExtensionApplication
    {
        void Initialize();

        void Terminate();
    }

    public static class Interop
    {
        /// <summary>
        /// Hands an unmanaged object to a managed wrapper. The stand-in holds no unmanaged objects, so there is
        /// nothing to attach.
        /// </summary>
        public static void AttachUnmanagedObject(DisposableWrapper wrapper, IntPtr unmanagedPointer, bool autoDelete)
        {
            throw new Exception(ErrorStatus.NotApplicable, "The stand-in holds no unmanaged objects to attach.");
        }
    }
}
