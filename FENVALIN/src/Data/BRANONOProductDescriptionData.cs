/*
 * Holds product description fields for an item under a Guid key. It has no Clone override, so
 * copying relies on DrawingDataBase alone.
 */
using FENVALIN.Serialization;
using System;

namespace FENVALIN.Data
{ 
        public class BRANONOProductDescriptionData : DrawingDataBase
        {
            public Guid Key { get; set; }
            public string Category { get; set; }
            public string Mfr { get; set; }
            public string Model { get; set; }
            public string Spec { get; set; }
            public string ItemNumbers { get; set; }
            public string DisplayDescription { get; set; }
        }
}
