/*
 * Keeps a per-drawing on/off toggle for each leader plan type, plus an aggregate that is true when
 * all are on, false when all are off and null when they are mixed. It is stored under the key
 * passed to DBSerializableBase. GetBytes serializes the whole object to XML and compresses it.
 * FromBytes decodes the bytes, deserializes a new instance and clones it into this one.
 */
using FENVALIN.Lib;
using FENVALIN.Serialization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace FENVALIN.Data
{
    [Serializable]
    public class BRANONOPlanVisibilityState : DBSerializableBase
    {
        public bool? AllLayerToggle { get; set; }
        public SerializableDictionary<LeaderPlanTypes, bool> Dictionary { get; set; } = new SerializableDictionary<LeaderPlanTypes, bool>();

        public BRANONOPlanVisibilityState() : this(Guid.Empty, string.Empty)
        {

        }

        /// <summary>
        /// Defaults runs after the field initializer, so the seven seeded plan types replace the
        /// empty dictionary.
        /// </summary>
        public BRANONOPlanVisibilityState(Guid drawingId, string fileName) :base("AQSL-AQXPLANVISIBILITY")
        {
            BRANONODrawingId = drawingId;
            FileName = fileName;

            Defaults();
        }

        protected override bool Defaults()
        {
            this.Dictionary = new SerializableDictionary<LeaderPlanTypes, bool>()
            {
                { LeaderPlanTypes.Conditions, false },
                { LeaderPlanTypes.Electrical, false },
                { LeaderPlanTypes.Elevation, false },
                { LeaderPlanTypes.PlumbingMechanical, false },
                { LeaderPlanTypes.Structural, false },
                { LeaderPlanTypes.Details, true },
                { LeaderPlanTypes.SideView, false }
            };

            // Null marks a mixed state; with only Details on, the defaults are mixed.
            this.AllLayerToggle = null;

            return true;
        }

        public override bool Clone(DrawingDataBase copy)
        {
            var result = false;

            if (copy is BRANONOPlanVisibilityState bCopy)
            {
                base.Clone(bCopy);

                // Merges rather than replaces: keys in copy overwrite, and keys found only here
                // keep their values. AllLayerToggle is copied, not recomputed.
                foreach(var kvp in bCopy.Dictionary)
                {
                    this.Dictionary[kvp.Key] = kvp.Value;
                }

                this.AllLayerToggle = bCopy.AllLayerToggle;

                result = true;
            }

            return result;
        }
        protected override byte[] GetBytes()
        {
            var xmlstring = string.Empty;

            using (var sw = new StringWriter())
            {
                var xmlserializer = new XmlSerializer(this.GetType());
                xmlserializer.Serialize(sw, this);
                xmlstring = sw.ToString();
            }
            return AQSerializationInterface.Instance.CompressStringToBytes(xmlstring);
        }

        protected override bool FromBytes(byte[] bytes)
        {
            var result = false;
            // Null or empty bytes return false and leave the state as it is.
            if (bytes != null && bytes.Any())
            {
                string str_data = AQSerializationInterface.Instance.DeserializeBytes(bytes);

                if (!string.IsNullOrWhiteSpace(str_data))
                {
                    using (var sr = new StringReader(str_data))
                    {
                        var xmlserializer = new XmlSerializer(this.GetType());
                        // If the result is not this type, obj is null and Clone returns false.
                        var obj = xmlserializer.Deserialize(sr) as BRANONOPlanVisibilityState;

                        result = Clone(obj);
                    }
                }
            }

            return result;
        }

        public bool GetToggleState(LeaderPlanTypes plan)
        {
            // A plan type missing from the dictionary reads as off.
            if (!Dictionary.ContainsKey(plan))
            {
                return false;
            }

            return this.Dictionary[plan];
        }
        public void SetToggleState(LeaderPlanTypes plan, bool val)
        {
            this.Dictionary[plan] = val;

            // Adds the key if it is missing, then recomputes the aggregate. Starting from the
            // defaults, turning Details off gives false, and then turning Electrical on gives
            // null.
            this.AllLayerToggle = Dictionary.All(p => p.Value) ? true : Dictionary.All(p => !p.Value) ? false : null as bool?;
        }

        public void ToggleAll(bool val)
        {
            // Iterates a snapshot of the keys while the values are overwritten.
            foreach(var key in this.Dictionary.Keys.ToList())
            {
                this.Dictionary[key] = val;
            }

            // Set directly because all values now match; an empty dictionary still gets val.
            this.AllLayerToggle = val;
        }

        public List<LeaderPlanTypes> GetActive()
        {
            return Dictionary.Where(p => p.Value).Select(p=>p.Key).ToList();    
        }
    }
}
