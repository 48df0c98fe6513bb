using FENVALIN.Lib;
using FENVALIN.Serialization;
using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FENVALIN.Settings
{
    /// <summary>
    /// Tag and leader options for one plan type. Defaults are set here, but the parameterized
    /// constructor overrides TagSize.
    /// </summary>
    public class BRANONOPlanSettings : BRANONOSettingsBase
    {

        #region Properties
        /// <summary>
        /// Name of the plan settings object itself
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// The symbol of the tag set to this type of plan.
        /// </summary>
        public TagSymbolType SymbolType { get; set; } = TagSymbolType.Oval;
        /// <summary>
        /// The size of the tag set to this type of plan
        /// </summary>
        public TagSizeInches TagSize { get; set; } = TagSizeInches.Half;
        /// <summary>
        /// The prefix added to the tag number  . default is empty string
        /// </summary>
        public string TagPrefix { get; set; } = "";
        /// <summary>
        /// The suffix added to sub directive tags. Default is "*"
        /// </summary>
        public string SublineItemTagSuffix { get; set; } = "*";
        /// <summary>
        /// The name of the mleader style to use when drawing leaders
        /// </summary>
        public string MLeaderStyleName { get; set; }
        /// <summary>
        /// The layer name of the layer to put the leader on. This will be the same as the basepoint layer.
        /// </summary>
        public string LayerName { get; set; } = string.Empty;
        /// <summary>
        /// The layer name to use to draw the leader on
        /// </summary>

        public string LeaderLayerName { get; set; } = string.Empty;
        private string __defaultLayer { get; set; }
        /// <summary>
        /// Boolean value determining of directive will have a tag associated with it.
        /// </summary>
        public bool Tag
        {
            get
            {
                // Only Elevation plans can turn tags off. Every other plan type reports and stores
                // true.
                return PlanType == LeaderPlanTypes.Elevation ? __tag : true;
            }
            set
            {
                // The value is kept for every plan type and the getter applies the plan type, so
                // an Elevation plan's false survives XML, which sets Tag before PlanType.
                __tag = value;
            }
        }
        private bool __tag = true;
        /// <summary>
        /// The type of plan being edited
        /// </summary>
        public LeaderPlanTypes PlanType { get; set; }
        /// <summary>
        /// Boolean value, if true, the tag will be added to the back of the directive instead of the front.
        /// </summary>
        public bool TagFromBack { get; set; }
        /// <summary>
        /// Boolean Value, if true, tags will also be added to items with the same item number max. (Sub directives)
        /// </summary>
        public bool TagSublineItems { get; set; }
        /// <summary>
        /// Boolean Value, if true, directives on this plan type will be drawn as lollipops.
        /// </summary>
        public bool LollipopTag { get; set; }

        /// <summary>
        /// Settings for additional custom tags.
        /// </summary>
        public BRANONOAdvancedTagSettings AdvancedTagSettings { get; set; } = new BRANONOAdvancedTagSettings(LeaderPlanTypes.Structural);
        #endregion
        #region "Collections"

        /// <summary>
        /// These are the plan types whose default layers GetAddedLayersForSettings creates.
        /// </summary>
        private static List<LeaderPlanTypes> __planTypes = new List<LeaderPlanTypes>()
        {
            LeaderPlanTypes.Structural,
            LeaderPlanTypes.Electrical,
            LeaderPlanTypes.PlumbingMechanical,
            LeaderPlanTypes.Conditions,
            LeaderPlanTypes.Elevation,
            LeaderPlanTypes.SideView,
        };

        #endregion
        #region "Convenience Getters"
        /// <summary>
        /// Method to retrieve the default layer name for the supplied plan type.
        /// </summary>
        /// <returns>The default layer name for this plan type</returns>
        public string DefaultLayer()
        {
            return GetDefaultLayerName(this.PlanType);
        }
        /// <summary>
        /// Retrieves the default tag layer for this plan type
        /// </summary>
        public string DefaultTagLayer
        {
            get
            {
                // For example, a Structural plan gives "AQSL-PlanView" plus "Tag", which is
                // "AQSL-PlanViewTag".
                return this.DefaultLayer() + "Tag";
            }
        }
        /// <summary>
        /// Used to get the default layer name for a planType. Should be used when its unknown if it exist or not.
        /// </summary>
        /// <param name="planType">The plan type to get a default layer for</param>
        /// <returns>The default layer name of the supplied plan type</returns>
        private static string GetDefaultLayerName(LeaderPlanTypes planType)
        {
            string rv = "AQSL-";
            switch (planType)
            {
                case LeaderPlanTypes.Conditions:
                    rv += "Conditions";
                    break;
                case LeaderPlanTypes.Electrical:
                    rv += "Electrical";
                    break;
                case LeaderPlanTypes.Elevation:
                    rv += "Elevation";
                    break;
                case LeaderPlanTypes.PlumbingMechanical:
                    rv += "PlumbingMechanical";
                    break;
                case LeaderPlanTypes.Structural:
                    rv += "PlanView";
                    break;
                case LeaderPlanTypes.SideView:
                    rv += "SideView";
                    break;
                default:
                    // An unlisted plan type uses its enum name, so "AQSL-" followed by that name.
                    rv += planType.ToString();
                    break;
            }
            return rv;
        }
        /// <summary>
        /// Used to get the default tag layer name
        /// </summary>
        /// <param name="plan"></param>
        /// <returns>The name of the default tag layer for the plan type</returns>
        private static string GetDefaultTagLayerName(LeaderPlanTypes plan)
        {
            return GetDefaultLayerName(plan) + "Tag";
        }

        #endregion

        #region "Plan Layer Logic"


        public static ObjectId AddDefaultLayerForSettings(Database db, Transaction tr, LayerTable lt,LeaderPlanTypes plan,bool tag)
        {
            ObjectId rv = ObjectId.Null;
            string layerName = tag ? GetDefaultTagLayerName(plan) : GetDefaultLayerName(plan);
            // A layer is created only when the default name is absent, and an existing layer
            // yields ObjectId.Null. The created record is whatever
            // CadUtil.GetDefaultPlanOrTagLayer returns.
            if (!lt.Has(layerName))
            {
                rv = CadUtil.GetDefaultPlanOrTagLayer(db, tr, plan, tag);
            }
            return rv;
        }
        public static List<ObjectId> GetAddedLayersForSettings(Database db, Transaction tr)
        {
            List<ObjectId> rv = new List<ObjectId>();
            var lt = tr.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
            // For each plan type the tag layer is added before the plain layer. Only newly created
            // ids are collected.
            foreach (var plan in __planTypes)
            {
                var tagLayerId = BRANONOPlanSettings.AddDefaultLayerForSettings(db, tr, lt, plan, true);
                var planLayerId = BRANONOPlanSettings.AddDefaultLayerForSettings(db, tr, lt, plan, false);
                if (tagLayerId != ObjectId.Null)
                {
                    rv.Add(tagLayerId);
                }
                if(planLayerId != ObjectId.Null)
                {
                    rv.Add(planLayerId);
                }
            }
            return rv;
        }
        #endregion

        #region Constructor
        public BRANONOPlanSettings() : this("AQSL-AQXPLANSETTINGS", false)
        {
        }
        public BRANONOPlanSettings(string key, bool isMetric):base(key)
        {
            // This overrides the property initializer. Metric drawings get Ten and others get
            // Three, so even the parameterless constructor ends up with Three rather than Half.
            this.TagSize = isMetric ? TagSizeInches.Ten : TagSizeInches.Three;
        }
        #endregion
        #region "Methods"
        /// <summary>
        /// Copies the settings of the supplied plan settings into this object.
        /// </summary>
        public override bool Clone(DrawingDataBase copy)
        {
            bool rv = false;
            if (copy is BRANONOPlanSettings branonoPlanSettings)
            {
                base.Clone(branonoPlanSettings);
                DB_KEY = branonoPlanSettings.DB_KEY;
                __defaultLayer = branonoPlanSettings.__defaultLayer;
                LeaderLayerName = branonoPlanSettings.LeaderLayerName;
                LollipopTag = branonoPlanSettings.LollipopTag;
                MLeaderStyleName = branonoPlanSettings.MLeaderStyleName;
                Name = branonoPlanSettings.Name;
                PlanType = branonoPlanSettings.PlanType;
                // Only the plan type is carried over into AdvancedTagSettings. Its other contents
                // are neither copied nor shared.
                if(AdvancedTagSettings == null)
                {
                    AdvancedTagSettings = new BRANONOAdvancedTagSettings(branonoPlanSettings.PlanType);
                }
                else
                {
                    AdvancedTagSettings.PlanType = branonoPlanSettings.PlanType;
                }
                SublineItemTagSuffix = branonoPlanSettings.SublineItemTagSuffix;
                LayerName = branonoPlanSettings.LayerName;
                SymbolType = branonoPlanSettings.SymbolType;
                // This line must follow the PlanType assignment, because the setter only keeps a
                // false value when PlanType is Elevation.
                Tag = branonoPlanSettings.Tag;
                TagFromBack = branonoPlanSettings.TagFromBack;
                TagPrefix = branonoPlanSettings.TagPrefix;
                TagSize = branonoPlanSettings.TagSize;
                TagSublineItems = branonoPlanSettings.TagSublineItems;
                rv = true;
            }
            return rv;
        }

        public string GenerateTagText(Data.BRANONOProjectData pd)
        {
            string rv = string.Empty;
            if (Tag)
            {
                // The placeholder is used when there is no project data or no line item number.
                // For example, prefix "E-", number "12" and an accessory give "E-12*".
                string tagNumber = string.IsNullOrWhiteSpace(pd?.LineItemNumber) ? "TAGNUMBER" : pd.LineItemNumber;
                
                // The suffix is appended only when IsAccessory is true. A null pd counts as not an
                // accessory.
                rv = this.TagPrefix + tagNumber + (pd?.IsAccessory == true ? this.SublineItemTagSuffix : string.Empty);
            }
            return rv;
        }
 
        /// <summary>
        /// Gets the line item number from tag text by removing the tag prefix and the subline item suffix.
        /// </summary>
        /// <param name="tagText"></param>
        /// <returns></returns>
        public string GetLineItemFromTagText(string tagText)
        {
            string rv = tagText ?? "";
            // This assumes TagPrefix is not null. An empty prefix matches every string and removes
            // nothing.
            if (rv.StartsWith(this.TagPrefix))
            {
                rv = rv.Substring(this.TagPrefix.Length);
            }
            // A whitespace-only suffix is never removed, so Trim handles it instead. For example,
            // "E-12*" with prefix "E-" and suffix "*" gives "12".
            if((!string.IsNullOrWhiteSpace(this.SublineItemTagSuffix)) && rv.EndsWith(this.SublineItemTagSuffix))
            {
                rv = rv.Substring(0, rv.Length - this.SublineItemTagSuffix.Length);
            }
            rv = rv.Trim();
            return rv;
        }

        #endregion
    }
}
