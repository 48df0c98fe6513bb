// Part of the AutoCAD stand-in (stubs/AutoCAD): stands in for Autodesk.AutoCAD.Runtime CommandMethodAttribute,
// CommandFlags, IExtensionApplication and Interop.
using System;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.Runtime
{
    [Flags]
    public enum CommandFlags
    {
        UsePickSet = 2,
        Session = 0x200000,
        NoUndoMarker = 0x1000000,
    }

    /// <summary>Marks a method as the command of the given name; the host registers it by that name.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName)
        {
            GlobalName = globalName;
        }

        public CommandMethodAttribute(string globalName, CommandFlags flags)
            : this(globalName)
        {
        }

        public string GlobalName { get; }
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
