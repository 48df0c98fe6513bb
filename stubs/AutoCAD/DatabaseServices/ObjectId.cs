// Part of the AutoCAD stand-in (stubs/AutoCAD): stands in for Autodesk.AutoCAD.DatabaseServices.ObjectId and Handle.
using System;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>A drawing object's handle: a number unique within its database, shown in hexadecimal.</summary>
    public struct Handle : IEquatable<Handle>, IComparable<Handle>
    {
        private readonly long _value;

        public Handle(long value)
        {
            _value = value;
        }

        public long Value => _value;

        public bool Equals(Handle other) => _value == other._value;
        public override bool Equals(object obj) => obj is Handle h && Equals(h);
        public override int GetHashCode() => _value.GetHashCode();
        public int CompareTo(Handle other) => _value.CompareTo(other._value);
        public override string ToString() => _value.ToString("X");
    }

    /// <summary>
    /// Names one object of one database: the database and the object's handle. Two ids are equal when both are.
    /// </summary>
    public struct ObjectId : IEquatable<ObjectId>, IComparable<ObjectId>
    {
        private readonly Database _database;
        private readonly long _handle;

        internal ObjectId(Database database, long handle)
        {
            _database = database;
            _handle = handle;
        }

        public static ObjectId Null => default;

        public bool IsNull => _database == null;
        public Handle Handle => new Handle(_handle);
        public Database Database => _database;

        /// <summary>True while the id names an object its database holds (erased objects included).</summary>
        public bool IsValid => _database != null && _database.Find(_handle) != null;

        public bool IsErased => Target?.IsErased ?? false;

        /// <summary>Erased itself, or owned (through any number of owners) by an erased object.</summary>
        public bool IsEffectivelyErased
        {
            get
            {
                DBObject obj = Target;
                while (obj != null)
                {
                    if (obj.IsErased)
                    {
                        return true;
                    }
                    obj = obj.OwnerId.Target;
                }
                return false;
            }
        }

        public RXClass ObjectClass => Target?.GetRXClass();

        internal DBObject Target => _database?.Find(_handle);

        public bool Equals(ObjectId other) => ReferenceEquals(_database, other._database) && _handle == other._handle;
        public override bool Equals(object obj) => obj is ObjectId id && Equals(id);
        public override int GetHashCode() => _handle.GetHashCode();
        public int CompareTo(ObjectId other) => _handle.CompareTo(other._handle);
        public override string ToString() => "(" + _handle + ")";

        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
    }
}
