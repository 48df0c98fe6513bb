/*
 * Describes one connection type: a display name, the attribute tag prefix and its synonyms that
 * identify it, flags for whether symbols may be added and whether their connection types are
 * shown, a move-to-wall setting, a collection of symbol settings and the plan type it belongs to.
 * The constants are fixed prefix strings for the known connection types. The longest constructor
 * chains to the five-argument one.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.ObjectModel;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Exception = System.Exception;
using System.Xml.Serialization;
using Autodesk.AutoCAD.Colors;
using FENVALIN.Serialization;
using System.Linq;

namespace FENVALIN.Settings
{
    public class BRANONOConnectionSettings : DrawingDataBase
    {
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
        /// Starts empty rather than null; the match check also guards against null if the property
        /// is set to null.
        /// </summary>
        public string[] SynonymousAttributePrefixes { get; set; } = new string[] { };
        public bool AllowSymbolsToBeAdded { get; set; }
        public bool ShowSymbolsConnectionTypes { get; set; }
        /// <summary>
        /// The initializer runs for every constructor, so every instance starts with true.
        /// </summary>
        public bool MoveToWall { get; set; } = true;
        public ObservableCollection<BRANONOSymbolSettings> Symbols { get; set; } = new ObservableCollection<BRANONOSymbolSettings>();
        public LeaderPlanTypes PlanType { get; set; }

        public BRANONOConnectionSettings()
        {
        }

        public BRANONOConnectionSettings(string name)
        {
            Name = name;
        }

        /// <summary>
        /// The five-argument constructor runs first and adds the symbol, and then the plan type and
        /// synonyms are set. With no extra arguments, params yields an empty array, while an
        /// explicit null is stored as null.
        /// </summary>
        public BRANONOConnectionSettings(LeaderPlanTypes planType, string name, string attributePrefix, bool allowSymbolsToBeAdded, bool showSymbolsConnectionTypes, BRANONOSymbolSettings symbol, params string[] synonymousAttributePrefixes) : this(name, attributePrefix, allowSymbolsToBeAdded, showSymbolsConnectionTypes, symbol)
        {
            PlanType = planType;
            SynonymousAttributePrefixes = synonymousAttributePrefixes;
        }


        public BRANONOConnectionSettings(string name, string attributePrefix, bool allowSymbolsToBeAdded, bool showSymbolsConnectionTypes, BRANONOSymbolSettings symbol)
        {
            Name = name;
            AttributePrefix = attributePrefix;
            AllowSymbolsToBeAdded = allowSymbolsToBeAdded;
            ShowSymbolsConnectionTypes = showSymbolsConnectionTypes;

            // A null symbol leaves Symbols empty.
            if (symbol != null)
            {
                Symbols.Add(symbol);
            }
        }

        /// <summary>
        /// True when an attribute tag names this connection: its prefix or one of its synonyms,
        /// ignoring case. A tag such as AQSL-CWHWDW names every connection that lists it.
        /// </summary>
        public bool DoesAttributeMatch(string tag)
        {
            // A whole-string match, not a prefix test: with prefix AQSL-E, the tag aqsl-e matches
            // but AQSL-EX does not.
            return string.Equals(tag, AttributePrefix, StringComparison.OrdinalIgnoreCase)
                || (SynonymousAttributePrefixes?.Any(p => string.Equals(tag, p, StringComparison.OrdinalIgnoreCase)) ?? false);
        }
    }
}
