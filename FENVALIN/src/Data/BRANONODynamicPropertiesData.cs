/*
 * Tracks a drawing object's dynamic property values by name, each keeping an initial and a current
 * string so that edits can be detected. The constructor seeds the values through UpdateProperties.
 * Later calls with fresh values update the current value of known names and add unseen names as
 * unchanged. HasChanges is true once any entry's current value differs from its initial one.
 */
using FENVALIN.Data;
using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Linq;
using FENVALIN.Serialization;
using System.Xml.Serialization;
using FENVALIN.Lib;
using System.Xaml;

namespace FENVALIN.Data
{
    [Serializable]
    public class BRANONODynamicPropertiesData : BRANONORecordBase
    {
        public SerializableDictionary<string, BRANONODynamicPropertyValue> PropertyValues { get; set; } = new SerializableDictionary<string, BRANONODynamicPropertyValue>();

        [XmlIgnore]
        public bool HasChanges => PropertyValues?.Values?.Any(p => p.IsChanged) == true;
        public BRANONODynamicPropertiesData() : base() { }
        public BRANONODynamicPropertiesData(ObjectId oid, Dictionary<string, string> initial) : base(oid)
        {
            UpdateProperties(initial);
        }

        public void UpdateProperties(Dictionary<string, string> current)
        {
            // Null input is treated as empty, and names missing from current are kept, not
            // removed.
            foreach (var kvp in current ?? new Dictionary<string, string>())
            {
                if (PropertyValues.ContainsKey(kvp.Key))
                {
                    PropertyValues[kvp.Key].UpdatePropertyValue(kvp.Value);
                }
                else
                {
                    // A name seen for the first time gets the same initial and current value, so
                    // it starts unchanged: {Width:10} and then {Width:12} leaves Width changed.
                    PropertyValues.Add(kvp.Key, new BRANONODynamicPropertyValue(kvp));
                }
            }
        }
        public override bool Clone(DrawingDataBase copy)
        {
            var result = false;

            if (copy is BRANONODynamicPropertiesData bCopy)
            {
                base.Clone(bCopy);

                Handle = bCopy.Handle;
                // Only the dictionary is new; its values are the same instances as in copy, so
                // updating a value through one record also changes the other.
                PropertyValues = new SerializableDictionary<string, BRANONODynamicPropertyValue>();
                foreach(var kvp in bCopy.PropertyValues)
                {
                    PropertyValues.Add(kvp.Key, kvp.Value);
                }

                result = true;
            }

            return result;
        }
    }

    public class BRANONODynamicPropertyValue
    {
        public string PropertyName { get; set; }
        public string InitialValue { get; set; }
        public string CurrentValue { get; set; }
        /// <summary>
        /// Ordinal comparison is case-sensitive, so "Red" against "red" counts as changed.
        /// </summary>
        public bool IsChanged=>!string.Equals(CurrentValue, InitialValue, StringComparison.Ordinal);

        public BRANONODynamicPropertyValue() { }
        public BRANONODynamicPropertyValue(KeyValuePair<string, string> kvp) : this(kvp.Key, kvp.Value) { }
        public BRANONODynamicPropertyValue(string name, string initial) : this(name, initial, initial) { }

        public BRANONODynamicPropertyValue(string name, string initial, string current)
        {
            PropertyName = name ?? "";
            InitialValue = initial ?? "";
            CurrentValue = current ?? "";
        }

        public void UpdatePropertyValue(string updatedValue)
        {
            // Unlike the constructor, this stores null as it is, so null after an initial of ""
            // counts as changed.
            CurrentValue = updatedValue;
        }
    }
}
