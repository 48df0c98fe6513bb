using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using FENVALIN.Settings;

namespace FENVALIN.Lib
{
    /// <summary>
    /// Lets the user place one tag by hand: a leader from a picked start point to a second point,
    /// in the plan's MLeader style and on its leader layer, carrying the tag text the user types.
    /// </summary>
    public class CustomMLeaderAdder
    {
        readonly Document __doc;
        readonly BRANONOPlanSettings __planSettings;
        readonly ObjectId __style;

        public CustomMLeaderAdder(Document doc, BRANONOPlanSettings planSettings, Transaction tr)
        {
            __doc = doc;
            __planSettings = planSettings;
            __style = doc.Database.GetAQMLeaderStyle(planSettings, tr);
        }

        /// <summary>
        /// Prompts for the two points and the tag text, adds the leader to model space and hands
        /// its id to linkLeader, whose answer is returned. Nothing is added when a point is
        /// cancelled; an empty text keeps the TAGNUMBER placeholder.
        /// </summary>
        public bool AddMleader(Transaction tr, Func<ObjectId, bool> linkLeader)
        {
            var ed = __doc.Editor;

            var r1 = ed.GetPoint(new PromptPointOptions("\nPick leader start"));
            if (r1.Status != PromptStatus.OK)
                return false;

            var r2 = ed.GetPoint(new PromptPointOptions("\nPick leader second point") { UseBasePoint = true, BasePoint = r1.Value });
            if (r2.Status != PromptStatus.OK)
                return false;

            var text = ed.GetString("\nEnter tag number");

            var mleader = new MLeader();
            __doc.Database.GetModelSpace(tr, true).AppendEntity(mleader);
            tr.AddNewlyCreatedDBObject(mleader, true);

            var index = mleader.AddLeader();
            var line = mleader.AddLeaderLine(index);
            mleader.AddFirstVertex(line, r1.Value);
            mleader.AddLastVertex(line, r2.Value);

            mleader.MLeaderStyle = __style;
            mleader.LayerId = __doc.GetLayerId(__planSettings.LeaderLayerName, tr, () => __doc.Database.GetDefaultPlanOrTagLayer(tr, __planSettings.PlanType, true));
            if (__planSettings.LollipopTag)
            {
                mleader.SetDoglegLength(index, 0.0);
                mleader.LandingGap = 0.0;
            }
            else
            {
                // The dogleg points the way the leader goes, so the tag sits beyond the second point.
                mleader.SetDogleg(index, new Vector3d(r2.Value.X < r1.Value.X ? -1 : 1, 0, 0));
            }

            if (text.Status == PromptStatus.OK && !string.IsNullOrWhiteSpace(text.StringResult))
            {
                mleader.SetTagText(text.StringResult.Trim(), tr);
            }

            return linkLeader(mleader.ObjectId);
        }
    }
}
