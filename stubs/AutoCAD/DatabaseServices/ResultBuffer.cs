// Part of the AutoCAD stand-in (stubs/AutoCAD): stands in for Autodesk.AutoCAD.DatabaseServices
// TypedValue, ResultBuffer and DxfCode.
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>DXF group codes (the numbers are those of the DXF format).</summary>
    public enum DxfCode
    {
        /// <summary>
        /// Only three group codes are defined in this stub, while AutoCAD's DxfCode names many
        /// more.
        /// </summary>
        Text = 1,
        BinaryChunk = 310,
        SoftPointerId = 330,
    }

    /// <summary>One value with its DXF group code.</summary>
    public struct TypedValue : IEquatable<TypedValue>
    {
        public TypedValue(int typeCode, object value)
        {
            TypeCode = (short)typeCode;
            Value = value;
        }

        public short TypeCode { get; }
        public object Value { get; }

        public bool Equals(TypedValue other) => TypeCode == other.TypeCode && Equals(Value, other.Value);
        public override bool Equals(object obj) => obj is TypedValue t && Equals(t);
        public override int GetHashCode() => HashCode.Combine(TypeCode, Value);
        public override string ToString() => "(" + TypeCode + "," + Value + ")";
    }

    /// <summary>A list of typed values, kept in order.</summary>
    public sealed class ResultBuffer : DisposableWrapper, IEnumerable
    {
        /// <summary>
        /// The values are kept in a managed list here, whereas AutoCAD's ResultBuffer wraps a
        /// native chain of result buffers.
        /// </summary>
        private readonly List<TypedValue> _values = new List<TypedValue>();

        public ResultBuffer()
        {
        }

        public ResultBuffer(params TypedValue[] values)
        {
            _values.AddRange(values);
        }

        public void Add(TypedValue value) => _values.Add(value);

        public TypedValue[] AsArray() => _values.ToArray();

        public IEnumerator GetEnumerator() => _values.GetEnumerator();

        public override bool Equals(object obj) => obj is ResultBuffer other && StructuralEquals(other);
        public override int GetHashCode() => _values.Count;

        private bool StructuralEquals(ResultBuffer other)
        {
            if (other._values.Count != _values.Count)
            {
                return false;
            }
            for (int i = 0; i < _values.Count; i++)
            {
                if (!_values[i].Equals(other._values[i]))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
