/*
 * Drives an interactive loop that assigns sequential item tags to structural multileaders in an
 * AutoCAD drawing. When the drawing belongs to a project, it also keeps the project's line items
 * in step through the ToAQ8IPC channel. Start builds a Renumberer, stores it in the document's
 * user data and runs one round; Next reuses that stored instance, so the proposed next tag and the
 * last applied tag carry over between rounds. Each round picks a starting tag, which is either the
 * stored one or the successor of the highest existing tag, then prompts for a leader or block.
 * SetTag then writes the tag to the leader, its project data and the related non-structural
 * leaders. NextTag and its alphabetic helpers compute a successor by incrementing the trailing
 * letter or digit run.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using System.Collections.Generic;
using FENVALIN.Data;
using FENVALIN.Settings;
using Shared.Cad;
using FENVALIN.Serialization;
using FENVALIN.AQ8;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace FENVALIN.Lib
{
    public class Renumberer
    {
        /// <summary>
        /// Key under which the active instance is kept in the document's user data, so Next can
        /// find the instance Start created.
        /// </summary>
        private const string RENUMBERER_USER_DATA_KEY = "AQSL-Renumberer";

        /// <summary>
        /// Tag offered at the next prompt; it is saved at the end of each round and read back by
        /// the next one, so null means no round has finished yet.
        /// </summary>
        string __nextNum;
        /// <summary>
        /// Last tag that was applied successfully, or the first proposed tag before any has been
        /// applied; the Repeat keyword reuses it.
        /// </summary>
        string __lastNum;

        Document __doc;
        /// <summary>
        /// IPC instance used to wait for the project, read line items and add, update, copy or
        /// remove them.
        /// </summary>
        ToAQ8IPC __ipc;
        BRANONODrawingSettings __settings;
        BRANONODrawingData __data;
        /// <summary>
        /// Set by the New keyword and cleared by Change. When false and the leader has a current
        /// line item, the whole line item and all its leaders take the new tag; when true, only the
        /// picked leader moves.
        /// </summary>
        bool __numberingNew;

        private Renumberer(Document doc, BRANONODrawingSettings settings, BRANONODrawingData data)
        {
            __doc = doc;
            __settings = settings;
            __data = data;
            __ipc = ToAQ8IPC.GetInstance();
            __numberingNew = false;
        }

        /// <summary>
        /// Decides whether the picked item and a candidate line item carry the same product. The
        /// current line item's ProdPkey is compared when there is one, otherwise the block's
        /// ProductId; with neither, the result is false. yLid is always dereferenced, and the shown
        /// callers pass a non-null candidate.
        /// </summary>
        private bool AreProductsEqual(BRANONOBlockData bd, LineItemDetails xLid, LineItemDetails yLid)
        {
            if (xLid != null)
            {
                return xLid.ProdPkey == yLid.ProdPkey;
            }
            if (bd != null)
            {
                return bd.ProductId == yLid.ProdPkey;
            }

            return false;
        }

        /// <summary>
        /// Returns the first successor of previous that is not already used as a LineItemNumber in
        /// the drawing's project data. Example: with A1 and A2 in use, previous A1 yields A2, which
        /// is taken, so A3 is returned.
        /// </summary>
        string GetNextTag(string previous)
        {
            // Distinct is needed because ToDictionary throws on duplicate keys; the dictionary
            // only serves as a lookup set.
            var existingTags = __data.ProjectDataDictionary.ReadOnlyDictionary.Select(p => p.Value.LineItemNumber).Where(p => p != null).Distinct().ToDictionary(k => k, v => (byte)0);
            var result = NextTag(previous);
            while (existingTags.ContainsKey(result))
            {
                result = NextTag(result);
            }

            return result;
        }

        /// <summary>
        /// Group 2 holds the trailing run of letters or digits and group 1 everything before it;
        /// RightToLeft makes matching start from the end of the string.
        /// </summary>
        static Regex checkRegex = new Regex(@"(.*)((?:[a-zA-Z]+)|(?:[0-9]+))$", RegexOptions.RightToLeft);

        /// <summary>
        /// Increments the trailing letter or digit run of a tag and keeps the prefix. Digits keep
        /// their zero padding as a minimum width: B-09 gives B-10, and 99 gives 100. Letters count
        /// like spreadsheet columns: X-AZ is 52, plus one is 53, which gives X-BA; a lowercase
        /// first letter makes the result lowercase. A tag not ending in a letter or digit gets a
        /// space and 1 appended, and null gives a space and 1, since null concatenates as empty.
        /// </summary>
        private static string NextTag(string previous)
        {
            string Repl = null;
            if (previous != null)
            {
                Match m = checkRegex.Match(previous);

                if (m != null && m.Success)
                {
                    var s = m.Groups[2].Value;

                    string Field;

                    // The run is either all letters or all digits, so its first character is
                    // enough to pick the branch.
                    if (char.IsLetter(s[0]))
                    {
                        var i = ToNumFromAlpha(s) + 1;
                        string str = ToAlphaFromNum(i);
                        Field = char.IsLower(s[0]) ? str.ToLower() : str;
                    }
                    else
                    {
                        var i = int.Parse(s) + 1;
                        Field = i.ToString("d" + s.Length);
                    }

                    Repl = m.Groups[1].Value + Field;
                }
            }

            if (string.IsNullOrEmpty(Repl))
            {
                Repl = previous + " 1";
            }

            return Repl;
        }

        /// <summary>
        /// Writes nextTag into the leader text and, only if that succeeded, stores it as the
        /// project data's LineItemNumber and saves the project data. It then regenerates the text
        /// of every non-structural leader of the same project data from its plan type's template.
        /// Returns whether the picked leader's text changed.
        /// </summary>
        private bool SetTag(string nextTag, MLeader ml, AQXMLeaderData mld, BRANONOProjectData pd, Autodesk.AutoCAD.DatabaseServices.Transaction tr)
        {
            bool set = false;
            if (ml.SetTagText(nextTag, tr))
            {
                set = true;

                pd.LineItemNumber = nextTag;
                __data.UpdateProjectData(__doc, pd, tr);

                foreach (var ld in __data.GetNonStructuralLeaders(pd.Handle, false))
                {
                    retagLeader(ld, tr);
                }
            }

            return set;

            void retagLeader(AQXMLeaderData leaderData, Transaction trans)
            {
                // Each plan type has its own tag template, so the text is rebuilt from the updated
                // project data rather than copied from the structural leader.
                var newTag = __settings.PlanSettings[leaderData.LeaderPlanType].GenerateTagText(pd);
                var objectId = leaderData.Handle.ToObjectId(__doc);
                // Leaders whose handle no longer resolves to an object in the document are
                // skipped.
                if (objectId != ObjectId.Null)
                {
                    using (var c = trans.GetObject(objectId, OpenMode.ForWrite) as MLeader)
                    {
                        c?.SetTagText(newTag, trans);
                        // Returns the leader to read mode once its text has been set.
                        c?.DowngradeOpen();
                    }
                }

                // Runs once for each retagged leader, after that leader's text change.
                __data.UpdateOutdatedBlocks(__doc);
            }
        }

        /// <summary>
        /// Converts a positive number to bijective base-26 letters, with A as 1 and Z as 26 and no
        /// zero digit: 26 gives Z and 27 gives AA. Zero or negative input gives an empty string.
        /// </summary>
        static string ToAlphaFromNum(int num)
        {
            int v = num;
            StringBuilder sb = new StringBuilder();

            while (v > 0)
            {
                // Subtracting one before the modulo maps 1..26 onto A..Z, and subtracting mod
                // before dividing keeps the division exact.
                var mod = (v - 1) % 26;
                sb.Insert(0, Convert.ToChar('A' + mod));
                v = (v - mod) / 26;
            }

            return sb.ToString();
        }

        /// <summary>
        /// Inverse of ToAlphaFromNum, ignoring case: each letter counts 1 to 26 times a power of 26
        /// set by its position from the right, so AZ is 1*26 + 26 = 52.
        /// </summary>
        static int ToNumFromAlpha(string s)
        {
            int result = 0;
            var rc = s.Reverse().ToArray();
            for (int i = 0; i < rc.Length; ++i)
            {
                result += (Char.ToUpper(rc[i]) - 'A' + 1) * ((int)Math.Pow(26, i));
            }
            return result;
        }

        /// <summary>
        /// Finds the highest tag already in project data by TagComparer, ignoring empty tags and
        /// the placeholder TAGNUMBER in any case. It returns null when none remain, and NextTag
        /// turns null into a space followed by 1.
        /// </summary>
        private string GetMaxNumber()
        {
            return __data.ProjectDataDictionary.ReadOnlyDictionary.Values.Select(p => p.LineItemNumber)
                                                                .Where(p => !string.IsNullOrEmpty(p) && !string.Equals(p, "TAGNUMBER", StringComparison.OrdinalIgnoreCase))
                                                                .OrderByDescending(p => p, new TagComparer())
                                                                .FirstOrDefault();
        }

        /// <summary>
        /// Creates a structural leader for a block that has none, then returns the new leader's id.
        /// It uses the structural plan settings, their leader layer (with a default plan or tag
        /// layer supplied to the lookup) and the wall layers.
        /// </summary>
        ObjectId TagBlock(ObjectId brId, Transaction tr)
        {
            var lps = __settings.PlanSettings[LeaderPlanTypes.Structural];
            var t = new AutoTagger(__doc,
                                   lps,
                                   __data,
                                   __doc.GetLayerId(lps.LeaderLayerName, tr, () => CadUtil.GetDefaultPlanOrTagLayer(__doc.Database, tr, LeaderPlanTypes.Structural, true)),
                                   __settings.LayerSettings.GetWallLayerIds(__doc, tr),
                                   tr);
            return t.TagBlockForRenumberer(brId, tr);
        }
        /// <summary>
        /// Either starts renumbering or restarts it if it's already been started.
        /// </summary>
        /// <param name="tr">the open transaction used for the drawing</param>
        public static bool Start(Document doc, BRANONODrawingSettings settings, BRANONODrawingData data, Transaction tr)
        {
            // Replacing any stored instance discards its next and last tags and its numbering
            // mode, so the starting tag is recomputed from the drawing.
            Renumberer renumberer = new Renumberer(doc, settings, data);
            DocumentData.GetUserData(doc)[RENUMBERER_USER_DATA_KEY] = renumberer;

            return renumberer.ReNumber(tr);
        }

        /// <summary>
        /// Continues with the instance Start stored for this document, keeping its next tag and
        /// numbering mode; returns false when Start has not run for the document.
        /// </summary>
        public static bool Next(Document doc, Transaction tr)
        {
            if (!(DocumentData.GetUserData(doc).GetOrDefault(RENUMBERER_USER_DATA_KEY, null) is Renumberer r))
            {
                return false;
            }

            return r.ReNumber(tr);
        }
        /// <summary>
        /// Tags a leader and increments the tag for the next round.
        /// </summary>
        /// <param name="tr">the open transaction used for the drawing</param>
        public bool ReNumber(Transaction tr)
        {
            var retval = false;
            var ed = __doc.Editor;
            var curDb = __doc.Database;
            // A drawing linked to a project needs that project open on the AQ8 side before line
            // items are read or changed. Without a project id, the round only retags leaders and
            // project data.
            var projectId = __doc.GetBRANONOProjectID(tr);
            if (projectId != null && !__ipc.WaitForProjectToOpen(projectId.Value))
            {
                return retval;
            }

            // Undo recording stays off for the whole round and is turned back on in the finally
            // block, even if a step throws.
            curDb.DisableUndoRecording(true);
            try
            {
                // Leaders grouped by sub line item id, used to count a line item's structural
                // leaders and to retag all of a line item's leaders together.
                var leadersBySubLineItem = __data.GetLeaderDataBySubLineItemId(false);
                string nextTag;

                // The first round starts after the highest existing tag; later rounds reuse the
                // tag saved at the end of the previous one.
                if (__nextNum != null)
                {
                    nextTag = __nextNum ?? "";
                }
                else
                {
                    var maxNum = GetMaxNumber();
                    nextTag = GetNextTag(maxNum);

                    if (string.IsNullOrEmpty(nextTag))
                    {
                        nextTag = maxNum + " 1";
                    }
                }
                 
                // Only set on the first round, so Repeat has a value before anything is tagged.
                __lastNum  = __lastNum ?? nextTag ?? "";
                 
                // Keyword answers bring the prompt back, while picking an object ends the loop
                // after that one object, so each call handles at most one pick.
                PromptEntityOptions peo = new PromptEntityOptions("\nSelect the MultiLeader to number or [Spare number/Change item/Repeat item/New series]",
                                                                  "Spare Change Repeat New");
                peo.SetRejectMessage("Please select a leader or a piece of AQ equipment.");
                peo.AddAllowedClass(typeof(MLeader), true);
                peo.AddAllowedClass(typeof(BlockReference), true);

                PromptEntityResult per = null;
                var doCont = true;

                while (doCont)
                {
                    var skip = false;
                    ed.WriteMessage($"Next Num: {nextTag} ");
                    per = ed.GetEntity(peo);

                    switch (per.Status)
                    {
                        case PromptStatus.Keyword:
                            switch (per.StringResult)
                            {
                                // Spare does nothing without a project, because spares are project
                                // line items added through IPC.
                                case "Spare":
                                    if (projectId == null)
                                        break;

                                    var spareNum = ed.GetString("Spare: Please enter the spare number you wish to add");

                                    if (spareNum != null && spareNum.Status == PromptStatus.OK && !string.IsNullOrWhiteSpace(spareNum.StringResult))
                                        __ipc.AddSpare(projectId.Value, spareNum.StringResult);
                                    break;

                                // Change switches back to whole-line-item numbering even when the
                                // entry is empty or cancelled, in which case the current tag is
                                // kept.
                                case "Change":
                                    var override_ = ed.GetString("Change: Please enter the next number");

                                    if (override_ != null && override_.Status == PromptStatus.OK && !string.IsNullOrWhiteSpace(override_.StringResult))
                                        nextTag = override_.StringResult;
                                    __numberingNew = false;
                                    break;

                                // Repeat offers the last applied tag again, so another leader can
                                // get the same number.
                                case "Repeat":
                                    nextTag = __lastNum;
                                    break;

                                // New starts a series in which each pick moves only the picked
                                // leader to the new number; an empty or cancelled entry keeps the
                                // current tag but still switches mode.
                                case "New":
                                    var new_ = ed.GetString("New: Please enter the next number");

                                    if (new_ != null && new_.Status == PromptStatus.OK && !string.IsNullOrWhiteSpace(new_.StringResult))
                                        nextTag = new_.StringResult;
                                    __numberingNew = true;
                                    break;
                            }
                            break;

                        case PromptStatus.OK:
                            doCont = false;
                            var tagged = false;

                            var picked = tr.GetObject(per.ObjectId, OpenMode.ForRead);

                            // A picked block is replaced by its structural leader, or failing that
                            // its elevation leader; if opening that leader throws, the block stays
                            // picked and nothing is tagged.
                            if (picked is BlockReference)
                            {
                                var hnd = picked.ObjectId.ToHandle();
                                var blockLinkedLeaderData =
                                    __data.GetLeaderDataForBlockByLeaderType(hnd ?? -1, LeaderPlanTypes.Structural) ??
                                    __data.GetLeaderDataForBlockByLeaderType(hnd ?? -1, LeaderPlanTypes.Elevation);
                                if (blockLinkedLeaderData != null)
                                {
                                    try
                                    {
                                        picked = tr.GetObject(blockLinkedLeaderData.Handle.ToObjectId(__doc), OpenMode.ForRead);
                                    }
                                    catch
                                    {
                                    }
                                }
                                else
                                {
                                    // A block with no linked leader first gets a new structural
                                    // leader, and the grouping is reloaded so that the new leader
                                    // is counted below.
                                    var newLeaderId = TagBlock(picked.ObjectId, tr);
                                    picked = tr.GetObject(newLeaderId, OpenMode.ForRead) as MLeader;
                                    leadersBySubLineItem = __data.GetLeaderDataBySubLineItemId(false);
                                }
                            }

                            if (picked is MLeader ml)
                            {
                                var hnd = ml.ObjectId.ToHandle();
                                var mld = __data.GetMLeaderData(hnd ?? -1);
                                var pd = __data.GetProjectDataForLeader(hnd ?? -1);
                                var bd = __data.BlockDataDictionary[pd?.Handle ?? -1];

                                // A leader without project data has no number to change, so it is
                                // skipped as a leader that is not the plug-in's.
                                if (mld != null && pd != null)
                                {
                                    if (mld.LeaderPlanType == LeaderPlanTypes.Structural)
                                    {
                                        // Without a project, only the leader, its project data and
                                        // its related leaders change.
                                        if (projectId == null)
                                        {
                                            tagged = SetTag(nextTag, ml, mld, pd, tr);
                                        }
                                        else
                                        {
                                            // The current line item is the one this leader's sub
                                            // line item id points at; taggedWithSameNumber holds
                                            // every line item, spare or not, already numbered
                                            // nextTag.
                                            var lineItems = __ipc.GetLineItemDetails(projectId.Value);
                                            var currentLineItem = pd?.SubLineItemId != null
                                                                    ? lineItems.FirstOrDefault(r => r.SubLineItemId == pd.SubLineItemId.Value)
                                                                    : null;
                                            var taggedWithSameNumber = lineItems.Where(r => r.LineItemNumber == nextTag).ToList();

                                            // When the current line item already carries nextTag
                                            // there is nothing to merge or split, so the else
                                            // branch only retags the leader.
                                            if (currentLineItem == null || taggedWithSameNumber.All(r => r.SubLineItemId != currentLineItem.SubLineItemId))
                                            {
                                                // Spares holding nextTag are removed both through
                                                // IPC and from the local list, so the number passes
                                                // to a real item.
                                                if (taggedWithSameNumber.Any(r => r.IsSpare))
                                                {
                                                    foreach (var spare in taggedWithSameNumber.Where(r => r.IsSpare).ToList())
                                                    {
                                                        __ipc.RemoveLineItem(projectId.Value, spare.SubLineItemId);
                                                        lineItems.Remove(spare);
                                                    }
                                                }

                                                // Whole-line-item mode: the first non-spare line
                                                // item already numbered nextTag with the same
                                                // product absorbs this line item's structural
                                                // leaders. Example: a current quantity of 5 with 3
                                                // structural leaders leaves the current item at 2
                                                // and adds 3 to the match; with a quantity of 3 or
                                                // less, the current item is removed.
                                                if ((!__numberingNew) && (currentLineItem != null))
                                                {
                                                    LineItemDetails matchingLineItem = null;
                                                    {
                                                        foreach (var match in taggedWithSameNumber.Where(r => !r.IsSpare).ToList())
                                                        {
                                                            var matchingProduct = AreProductsEqual(bd, lineItems.FirstOrDefault(r => r.SubLineItemId == pd?.SubLineItemId), match);
                                                            if (matchingProduct)
                                                            {

                                                                // Counts the structural leaders of the current sub
                                                                // line item; that count is the quantity moved to the
                                                                // match.
                                                                var currentNumInPrimary = leadersBySubLineItem[pd.SubLineItemId ?? Guid.Empty]?.Where(p => p.LeaderPlanType == LeaderPlanTypes.Structural)?.Count() ?? 0;
                                                                if (currentLineItem.Quantity <= currentNumInPrimary)
                                                                {
                                                                    __ipc.RemoveLineItem(projectId.Value, currentLineItem.SubLineItemId);
                                                                    lineItems.Remove(currentLineItem);
                                                                }
                                                                else
                                                                {
                                                                    currentLineItem.Quantity = currentLineItem.Quantity - currentNumInPrimary;
                                                                    __ipc.UpdateLineItem(currentLineItem);
                                                                }

                                                                match.Quantity = match.Quantity + currentNumInPrimary;
                                                                __ipc.UpdateLineItem(match);

                                                                matchingLineItem = match;

                                                                break;
                                                            }
                                                        }
                                                    }

                                                    // Every leader of the current sub line item,
                                                    // whatever its plan type, gets nextTag; after a
                                                    // merge, its project data is also re-pointed to the
                                                    // matching line item's ids.
                                                    foreach (var leaderData in leadersBySubLineItem[pd.SubLineItemId ?? Guid.Empty] ?? new List<AQXMLeaderData>())
                                                    {
                                                        var hndX = leaderData.Handle.ToObjectId(__doc);
                                                        var leaderX = tr.GetObject(hndX, OpenMode.ForRead) as MLeader;
                                                        if (leaderX != default)
                                                        {
                                                            var pdX = __data.GetProjectDataForLeader(leaderData.Handle);

                                                            if (SetTag(nextTag, leaderX, leaderData, pdX, tr))
                                                            {
                                                                tagged = true;
                                                            }

                                                            if(matchingLineItem != null)
                                                            {
                                                                pdX.LineItemId = matchingLineItem.LineItemId;
                                                                pdX.SubLineItemId = matchingLineItem.SubLineItemId;

                                                                __data.UpdateProjectData(__doc, pdX, tr);
                                                            }
                                                        }
                                                    }

                                                    // Without a merge, the current line item keeps its
                                                    // identity and only its number changes.
                                                    if ((currentLineItem != null) && (matchingLineItem == null))
                                                    {
                                                        currentLineItem.LineItemNumber = nextTag;
                                                        __ipc.UpdateLineItem(currentLineItem);
                                                    }
                                                }
                                                else
                                                {
                                                    // Single-leader mode, also used when the leader has
                                                    // no current line item: at most one unit moves
                                                    // instead of the whole line item.
                                                    LineItemDetails targetLineItem = null;
                                                    if (taggedWithSameNumber.Any(r => !r.IsSpare))
                                                    {
                                                        foreach (var match in taggedWithSameNumber.Where(r => !r.IsSpare).ToList())
                                                        {
                                                            var matchingProduct = AreProductsEqual(bd, lineItems.FirstOrDefault(r => r.SubLineItemId == pd?.SubLineItemId), match);

                                                            if (matchingProduct)
                                                            {
                                                                // One unit moves from the current item to the match,
                                                                // and a current item with quantity 1 or less is
                                                                // removed; with no current line item, the match is
                                                                // only chosen as the target.
                                                                if (currentLineItem != null)
                                                                {
                                                                    if (currentLineItem.Quantity <= 1)
                                                                    {
                                                                        __ipc.RemoveLineItem(projectId.Value, currentLineItem.SubLineItemId);
                                                                        lineItems.Remove(currentLineItem);
                                                                    }
                                                                    else
                                                                    {
                                                                        currentLineItem.Quantity = currentLineItem.Quantity - 1;
                                                                        __ipc.UpdateLineItem(currentLineItem);
                                                                    }

                                                                    match.Quantity = match.Quantity + 1;
                                                                    __ipc.UpdateLineItem(match);
                                                                }
                                                                targetLineItem = match;

                                                                break;
                                                            }
                                                        }
                                                    }
                                                    else if (currentLineItem != null)
                                                    {
                                                        // With no non-spare line item numbered nextTag, a
                                                        // single-unit item is renamed in place. Otherwise a
                                                        // copy with quantity 1 and the new number is split
                                                        // off and the original loses one unit. Example:
                                                        // quantity 4 leaves 3 under the old number and 1
                                                        // under nextTag.
                                                        if (currentLineItem.Quantity == 1)
                                                        {
                                                            currentLineItem.LineItemNumber = nextTag;
                                                            __ipc.UpdateLineItem(currentLineItem);
                                                        }
                                                        else
                                                        {
                                                            var copy = __ipc.CopyLineItem(currentLineItem);

                                                            copy.Quantity = 1;
                                                            copy.ProjectId = currentLineItem.ProjectId;
                                                            copy.LineItemNumber = nextTag;

                                                            __ipc.UpdateLineItem(copy);

                                                            currentLineItem.Quantity = currentLineItem.Quantity - 1;
                                                            __ipc.UpdateLineItem(currentLineItem);

                                                            targetLineItem = copy;
                                                        }
                                                    }
                                                    tagged = SetTag(nextTag, ml, mld, pd, tr);

                                                    // The picked leader's project data is pointed at the
                                                    // line item it moved to.
                                                    if (targetLineItem != null)
                                                    {
                                                        var npd = __data.GetProjectDataForLeader(mld.Handle);

                                                        npd.LineItemId = targetLineItem.LineItemId;
                                                        npd.SubLineItemId = targetLineItem.SubLineItemId;

                                                        __data.UpdateProjectData(__doc, pd, tr);
                                                    }
                                                    else if (currentLineItem != null)
                                                    {
                                                        currentLineItem.LineItemNumber = nextTag;
                                                        __ipc.UpdateLineItem(currentLineItem);
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                tagged = SetTag(nextTag, ml, mld, pd, tr);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        ed.WriteMessage("\nOnly Structural MultiLeaders can be numbered");
                                        skip = true;
                                    }
                                }
                                else
                                {
                                    skip = true;
                                }
                            }

                            // A skipped pick leaves nextTag unchanged and prints no failure
                            // message.
                            if (skip)
                            {
                                break;
                            }

                            // Only a successful tag advances the series: the applied tag becomes
                            // the Repeat value, and its next unused successor is offered.
                            if (tagged)
                            {
                                __lastNum = nextTag;
                                nextTag = GetNextTag(nextTag);
                                break;
                            }

                            ed.WriteMessage("\nThe MLeader's tag text couldn't be changed.");
                            break;

                        // Cancel, None or an error status ends the loop without tagging.
                        default:
                            doCont = false;
                            break;
                    }

                    ed.WriteMessage("\n");
                }

                // Saved so that Next resumes from here, including any tag set by Change, New or
                // Repeat.
                __nextNum = nextTag;

                var evts = AQCadEvents.GetAQCadEvents(__doc, __data.BRANONODrawingId);

                evts.CancelChangeEvents();

                // False reports that the user cancelled; any other ending, including a failed or
                // skipped tag, returns true.
                retval = per.Status != PromptStatus.Cancel;
            }
            finally
            {
                curDb.DisableUndoRecording(false);
            }

            return retval;
        }
    }
}
