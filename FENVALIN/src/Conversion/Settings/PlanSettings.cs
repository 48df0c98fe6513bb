/*
 * Describes one plan view's leader setup, read from the drawing settings XML, and after
 * deserializing resolves its layer and leader layer ids from the drawing.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using FENVALIN.Lib;
using FENVALIN.Settings;
using System.Collections.ObjectModel;

namespace FENVALIN.Conversion.Settings
{
    public class PlanSettings
    {  
        public string Name { get; set; }
        public string MLeaderStyleName { get; set; }
        public string TagPrefix { get; set; }
        public ObservableCollection<BRANONOConnectionSettings> Connections { get; set; } = new ObservableCollection<BRANONOConnectionSettings>();
        public ObjectId LayerId { get; set; } = ObjectId.Null;
        public ObjectId MLeaderLayerId { get; set; } = ObjectId.Null;
        public LeaderPlanTypes LeaderPlanType { get; set; }
        public string XrecordPrefix { get; set; }

        public PlanSettings() { }

        internal void LoadObjectIds(Document doc)
        {

            var layerIds = doc.GetObjectIds($"{XrecordPrefix}-Layers");
            // Needs exactly two ids under the key built from XrecordPrefix plus "-Layers": first
            // the plan layer, then the leader layer. Any other count leaves both ids as they were,
            // Null by default.
            if (layerIds.Count == 2)
            {
                this.LayerId = layerIds[0];
                this.MLeaderLayerId = layerIds[1];
            }
        }
    }
}
