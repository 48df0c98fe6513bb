using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.ObjectModel;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Exception = System.Exception;
using System.Xml.Serialization;
using Autodesk.AutoCAD.Colors;

namespace FENVALIN.Conversion.Settings
{
    public class ConnectionSettings
    {
        /// <summary>
        /// Prefixes for the attributes of each utility connection type.
        /// </summary>
        public const string ELECTRICAL_PREFIX = "AQSL-E";
        public const string COLD_WATER_PREFIX = "AQSL-CW";
        public const string DIRECT_WASTE_PREFIX = "AQSL-DW";
        public const string HOT_WATER_PREFIX = "AQSL-HW";
        public const string INDIRECT_WASTE_PREFIX = "AQSL-IW";
        public const string FILTERED_WATER_IN_PREFIX = "AQSL-CONDWTRIN";
        public const string FILTERED_WATER_OUT_PREFIX = "AQSL-CONDWTROUT";
        public const string CHILLED_WATER_IN_PREFIX = "AQSL-CHLWIN";
        public const string CHILLED_WATER_OUT_PREFIX = "AQSL-CHLWOUT";
        public const string GAS_PREFIX = "AQSL-G";
        public const string CONDENSATE_RETURN_PREFIX = "AQSL-CR";
        public const string STEAM_SUPPLY_PREFIX = "AQSL-SS";
        public const string COMPRESSED_AIR_PREFIX = "AQSL-CA";
        public const string EXHAUST_PREFIX = "AQSL-EX";
        public const string MAKE_UP_AIR_PREFIX = "AQSL-MUA";
        public string Name { get; set; }
        public string AttributePrefix { get; set; }
        /// <summary>
        /// Extra prefixes treated as this same connection type. Empty by default, never null unless
        /// assigned.
        /// </summary>
        public string[] SynonymousAttributePrefixes { get; set; } = new string[] { };
        public bool AllowSymbolsToBeAdded { get; set; }
        public bool ShowSymbolsConnectionTypes { get; set; }
        /// <summary>
        /// Defaults to true unless set otherwise.
        /// </summary>
        public bool MoveToWall { get; set; } = true;
        public ObservableCollection<SymbolSettings> Symbols { get; set; } = new ObservableCollection<SymbolSettings>();

        public ConnectionSettings()
        {
        }

        /// <summary>
        /// Runs the five-argument constructor first, then sets the synonyms. With no extra
        /// arguments this is an empty array.
        /// </summary>
        public ConnectionSettings(string name, string attributePrefix, bool allowSymbolsToBeAdded, bool showSymbolsConnectionTypes, SymbolSettings symbol, params string[] synonymousAttributePrefixes) : this(name, attributePrefix, allowSymbolsToBeAdded, showSymbolsConnectionTypes, symbol)
        {
            SynonymousAttributePrefixes = synonymousAttributePrefixes;
        }


        public ConnectionSettings(string name, string attributePrefix, bool allowSymbolsToBeAdded, bool showSymbolsConnectionTypes, SymbolSettings symbol)
        {
            Name = name;
            AttributePrefix = attributePrefix;
            AllowSymbolsToBeAdded = allowSymbolsToBeAdded;
            ShowSymbolsConnectionTypes = showSymbolsConnectionTypes;

            // A null symbol leaves the symbol list empty instead of adding a null entry.
            if (symbol != null)
            {
                Symbols.Add(symbol);
            }
        }
    }
}
