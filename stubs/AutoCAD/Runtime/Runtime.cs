// Part of the AutoCAD stand-in (stubs/AutoCAD): stands in for Autodesk.AutoCAD.Runtime
// (DisposableWrapper, RXObject, RXClass, Exception, ErrorStatus).
using System;
using System.Collections.Concurrent;

namespace Autodesk.AutoCAD.Runtime
{
    /// <summary>Base of the wrapped AutoCAD objects. Nothing unmanaged stands behind the stand-in's objects.</summary>
    public abstract class DisposableWrapper : MarshalByRefObject, IDisposable
    {
        public bool IsDisposed { get; private set; }

        public void Dispose()
        {
            if (!IsDisposed)
            {
                IsDisposed = true;
                DeleteUnmanagedObject();
            }
            GC.SuppressFinalize(this);
        }

        /// <summary>What disposing means for the object; most of the stand-in's objects hold nothing to release.</summary>
        protected virtual void DeleteUnmanagedObject()
        {
        }
    }

    public abstract class RXObject : DisposableWrapper
    {
        public static RXClass GetClass(Type type) => RXClass.For(type);

        public virtual RXClass GetRXClass() => RXClass.For(GetType());
    }

    /// <summary>The runtime class of an AutoCAD object: one instance per .NET type.</summary>
    public sealed class RXClass : RXObject
    {
        private static readonly ConcurrentDictionary<Type, RXClass> Classes = new ConcurrentDictionary<Type, RXClass>();

        private RXClass(Type type)
        {
            ManagedType = type;
        }

        internal static RXClass For(Type type) => Classes.GetOrAdd(type, t => new RXClass(t));

        internal Type ManagedType { get; }
        public string Name => "AcDb" + ManagedType.Name;

        public override string ToString() => Name;
    }

    public enum ErrorStatus
    {
        NotImplementedYet,
        InvalidInput,
        InvalidIndex,
        KeyNotFound,
        DuplicateKey,
        WasErased,
        NullObjectId,
        NullExtents,
        WrongDatabase,
        DuplicateRecordName,
        InvalidKey,
        NotInDatabase,
        AlreadyInDb,
        ReturnOnEntry,
        FileNotFound,
        WrongObjectType,
        FilerError,
        NotApplicable,
    }

    /// <summary>The exception AutoCAD throws for a failed call, carrying its ErrorStatus.</summary>
    public class Exception : System.Exception
    {
        public Exception(ErrorStatus errorStatus) : base(errorStatus.ToString())
        {
            ErrorStatus = errorStatus;
        }

        public Exception(ErrorStatus errorStatus, string message) : base(message)
        {
            ErrorStatus = errorStatus;
        }

        public ErrorStatus ErrorStatus { get; }

        public override string Message => "e" + ErrorStatus + (base.Message == ErrorStatus.ToString() ? "" : ": " + base.Message);
    }
}
