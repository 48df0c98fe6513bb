/*
 * Checks the active drawing's project data against line items fetched from the open project and
 * reports drawing items that have no matching sub line item. The status variant also reports items
 * whose match is not active. Both methods follow the same path: plugin handshake, initialization
 * check, active document and drawing id, drawing data lookup, project id check, wait for the
 * project to open, fetch line items, then scan the regular and custom tag project data. Block
 * handles and the leader handles linked to them are collected into sets or lists. These are then
 * turned into sorted text sections and shown through ShowMessagesAndPromptForSave.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using FENVALIN;
using FENVALIN.AQ8;
using FENVALIN.Commands;
using FENVALIN.Data;
using FENVALIN.Lib;
using FENVALIN.Validation;
using FENVALIN.Controllers;

namespace FENVALIN.Commands
{
    public sealed partial class Commands : IExtensionApplication, IDisposable
    {
        /// <summary>
        /// Reports missing items and items whose status is not active. Each failed precondition
        /// returns silently with nothing shown.
        /// </summary>
        private void __ListMissingItems_Status()
        {
            // The handshake runs before the initialization check, so it happens even when
            // validation has not initialized.
            CheckPluginHandshake();

            if (Validation.Validation.Instance.HasInitialized)
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application
                    .DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                if (!doc.__ValidDoc()) return;

                // The command name is passed along with the document to resolve which drawing's
                // data to use.
                Guid drawingId = GetDrawingIdFromCommandContext(doc, "__ListMissingItems_Status");

                var ipc = ToAQ8IPC.GetInstance();
                var dd = BRANONODrawingDataController.DrawingData[drawingId];
                if (dd == null) return;

                // Without a project id there is nothing to compare against, so the command ends
                // here.
                if (dd.BRANONOProjectId == null ||
                    dd.BRANONOProjectId == Guid.Empty)
                    return;
                var projectId = (Guid)dd.BRANONOProjectId;
                // If the project does not open, nothing is fetched or shown.
                if (!ipc.WaitForProjectToOpen(projectId)) return;

                // Each returned entry carries a SubLineItemId and a Status; both are matched
                // against below.
                var lineItemDetails = ipc.GetLineItemStatusDetails(projectId);

                // A HashSet removes duplicates across both loops: a leader linked to two missing
                // blocks is listed once. The non-active lists allow duplicates, so such a leader
                // gets one entry per block, each with that block's status.
                var blocksHandlesMissing = new HashSet<long>();
                var blocksHandlesHaveNonActive = new List<Tuple<long, string>>();

                var leaderHandlesMissing = new HashSet<long>();
                var leaderHandlesHaveNonActive = new List<Tuple<long, string>>();

                // Iterates over a list made from the dictionary rather than the dictionary itself.
                foreach (var pd in dd.ProjectDataDictionary.ToList())
                {
                    // The null-conditional skips null entries as well as entries with no sub line
                    // item, since neither can be matched.
                    if (pd?.SubLineItemId == null) continue;

                    // Only project data that also has block data is checked here; the custom tag
                    // loop below has no such filter.
                    if (!dd.BlockDataDictionary.HasKey(pd.Handle))
                        continue;

                    // This query is deferred and is evaluated again by Any, by the Where below and
                    // by First.
                    var checkItems = lineItemDetails.Where(p =>
                        p.SubLineItemId == (Guid)pd.SubLineItemId);

                    // No line item with this sub line item id means the block is missing, and so
                    // is every leader linked to it.
                    if (!checkItems.Any())
                    {
                        blocksHandlesMissing.Add(pd.Handle);
                        leaderHandlesMissing.UnionWith(
                            dd.GetLinkedBlocksOrLeaders(pd.Handle, BlockLeaderLinkType.BlockHandleToLeaders));
                    }
                    else
                    {
                        // Lower-casing makes the comparison case-insensitive, so "Active" and
                        // "ACTIVE" both count as active.
                        checkItems = checkItems.Where(p => p.Status.ToLower() != "active");
                        if (checkItems.Any())
                        {
                            // When several matches are not active, the first one's status labels
                            // the block and all its leaders; for matches with "Deleted" then
                            // "Hold", both get "Deleted".
                            var statusText = checkItems.First().Status;
                            blocksHandlesHaveNonActive.Add(new Tuple<long, string>(pd.Handle, statusText));

                            leaderHandlesHaveNonActive.AddRange(
                                dd.GetLinkedBlocksOrLeaders(pd.Handle, BlockLeaderLinkType.BlockHandleToLeaders)
                                    .Select(p => new Tuple<long, string>(p, statusText)));
                        }
                    }
                }

                // Custom tag entries go through the same match, and their handles land in the same
                // block collections. The message step later drops any handle whose project data or
                // block data is null.
                foreach (var pd in dd.CustomTagProjectDataDictionary.ToList())
                {
                    if (pd?.SubLineItemId == null) continue;

                    var checkItems = lineItemDetails.Where(p =>
                        p.SubLineItemId == (Guid)pd.SubLineItemId);

                    if (!checkItems.Any())
                    {
                        blocksHandlesMissing.Add(pd.Handle);
                        leaderHandlesMissing.UnionWith(
                            dd.GetLinkedBlocksOrLeaders(pd.Handle, BlockLeaderLinkType.BlockHandleToLeaders));
                    }
                    else
                    {
                        checkItems = checkItems.Where(p => p.Status.ToLower() != "active");
                        if (checkItems.Any())
                        {
                            var statusText = checkItems.First().Status;
                            blocksHandlesHaveNonActive.Add(new Tuple<long, string>(pd.Handle, statusText));

                            leaderHandlesHaveNonActive.AddRange(
                                dd.GetLinkedBlocksOrLeaders(pd.Handle, BlockLeaderLinkType.BlockHandleToLeaders)
                                    .Select(p => new Tuple<long, string>(p, statusText)));
                        }
                    }
                }

                // Sections are added in this order: missing blocks, missing leaders, non-active
                // blocks, non-active leaders. Each section appears only when its collection is
                // non-empty.
                var messages = new List<string>();

                if (blocksHandlesMissing.Any())
                {
                    messages.Add("Blocks:");
                    // Each handle is paired with its project data and block data, and pairs where
                    // either is null are dropped. The rest are sorted by LineItemNumber and
                    // formatted with a drawing type label. CadElevation gives "Elevation", Cad3D
                    // gives "3D", and any other type gives "Plan", for example "Item: 12 ( Plan )
                    // Maker Model".
                    messages.AddRange(
                        blocksHandlesMissing
                            .Select(p => new
                            {
                                pd = dd.GetProjectData(p),
                                bd = dd.BlockDataDictionary[p]
                            })
                            .Where(p => p.pd != null && p.bd != null)
                            .OrderBy(p => p.pd!.LineItemNumber)
                            .Select(p =>
                                $"Item: {p.pd!.LineItemNumber} ( {(p.bd!.DrawingType == DrawingType.CadElevation ? "Elevation" : (p.bd.DrawingType == DrawingType.Cad3D ? "3D" : "Plan"))} ) {p.bd.Manufacturer} {p.bd.Model}"));

                    // A blank line separates the missing blocks from the next section; the other
                    // sections get no separator.
                    messages.Add(string.Empty);
                }

                if (leaderHandlesMissing.Any())
                {
                    messages.Add("Leaders:");
                    // Leader handles are resolved with the leader-specific lookups, giving lines
                    // such as "X tag, item number 12".
                    messages.AddRange(
                        leaderHandlesMissing
                            .Select(p => new
                            {
                                pd = dd.GetProjectDataForLeader(p),
                                mld = dd.GetMLeaderData(p)
                            })
                            .Where(p => p.pd != null && p.mld != null)
                            .OrderBy(p => p.pd!.LineItemNumber)
                            .Select(p => $"{p.mld!.LeaderPlanType} tag, item number {p.pd!.LineItemNumber}"));
                }

                if (blocksHandlesHaveNonActive.Any())
                {
                    messages.Add("The following blocks have items in AQ that are not active: ");
                    // Same formatting as the missing blocks section, with the collected status
                    // appended after a dash.
                    messages.AddRange(
                        blocksHandlesHaveNonActive
                            .Select(p => new
                            {
                                pd = dd.GetProjectData(p.Item1),
                                bd = dd.BlockDataDictionary[p.Item1],
                                Status = p.Item2
                            })
                            .Where(p => p.pd != null && p.bd != null)
                            .OrderBy(p => p.pd!.LineItemNumber)
                            .Select(p =>
                                $"Item: {p.pd!.LineItemNumber} ( {(p.bd!.DrawingType == DrawingType.CadElevation ? "Elevation" : (p.bd.DrawingType == DrawingType.Cad3D ? "3D" : "Plan"))} ) {p.bd.Manufacturer} {p.bd.Model} - {p.Status}"));
                }

                if (leaderHandlesHaveNonActive.Any())
                {
                    messages.Add("The following leaders have items in AQ that are not active: ");
                    // The status paired with each leader is the one taken from the block it was
                    // linked from.
                    messages.AddRange(
                        leaderHandlesHaveNonActive
                            .Select(p => new
                            {
                                pd = dd.GetProjectDataForLeader(p.Item1),
                                mld = dd.GetMLeaderData(p.Item1),
                                Status = p.Item2
                            })
                            .Where(p => p.pd != null && p.mld != null)
                            .OrderBy(p => p.pd!.LineItemNumber)
                            .Select(p => $"{p.mld!.LeaderPlanType} tag, item number {p.pd!.LineItemNumber} - {p.Status}"));
                }

                // A header is still added when every handle in its section was filtered out, so
                // the dialog may show headers with no items under them.
                if (messages.Any())
                {
                    ShowMessagesAndPromptForSave(messages);
                }
            }
        }

        /// <summary>
        /// Reports only items whose sub line item is missing from the project and does not look at
        /// status. It uses GetLineItemDetails instead of the status-bearing fetch.
        /// </summary>
        private void __ListMissingItems_NoStatus()
        {
            CheckPluginHandshake();

            if (Validation.Validation.Instance.HasInitialized)
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application
                    .DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                if (!doc.__ValidDoc()) return;

                Guid drawingId = GetDrawingIdFromCommandContext(doc, "__ListMissingItems_NoStatus");

                var ipc = ToAQ8IPC.GetInstance();
                var dd = BRANONODrawingDataController.DrawingData[drawingId];
                if (dd == null) return;

                if (dd.BRANONOProjectId == null ||
                    dd.BRANONOProjectId == Guid.Empty)
                    return;
                var projectId = (Guid)dd.BRANONOProjectId;
                if (!ipc.WaitForProjectToOpen(projectId)) return;

                // Only SubLineItemId is read from these entries.
                var lineItemDetails = ipc.GetLineItemDetails(projectId);

                // Both are sets, so a block or leader found missing more than once appears once.
                var blocksHandlesMissing = new HashSet<long>();
                var leaderHandlesMissing = new HashSet<long>();

                foreach (var pd in dd.ProjectDataDictionary.ToList())
                {
                    // The checks run in a different order than in the status variant, but they
                    // skip the same entries: null entries, entries without block data, and entries
                    // without a sub line item.
                    if (pd == null) continue;
                    if (!dd.BlockDataDictionary.HasKey(pd.Handle))
                        continue;

                    if (pd.SubLineItemId == null) continue;

                    // A single Any pass decides whether the item is missing; no status is
                    // collected.
                    if (!lineItemDetails.Any(p =>
                            p.SubLineItemId == (Guid)pd.SubLineItemId))
                    {
                        blocksHandlesMissing.Add(pd.Handle);
                        leaderHandlesMissing.UnionWith(
                            dd.GetLinkedBlocksOrLeaders(pd.Handle, BlockLeaderLinkType.BlockHandleToLeaders));
                    }
                }

                // Custom tag entries are checked without the block data filter. Handles that lack
                // block data are dropped later when the messages are built.
                foreach (var pd in dd.CustomTagProjectDataDictionary.ToList())
                {
                    if (pd == null) continue;

                    if (pd.SubLineItemId == null) continue;

                    if (!lineItemDetails.Any(p =>
                            p.SubLineItemId == (Guid)pd.SubLineItemId))
                    {
                        blocksHandlesMissing.Add(pd.Handle);
                        leaderHandlesMissing.UnionWith(
                            dd.GetLinkedBlocksOrLeaders(pd.Handle, BlockLeaderLinkType.BlockHandleToLeaders));
                    }
                }

                var messages = new List<string>();

                // The same formatting as the status variant, so both commands print identical
                // lines for missing blocks.
                if (blocksHandlesMissing.Any())
                {
                    messages.Add("Blocks:");
                    messages.AddRange(
                        blocksHandlesMissing
                            .Select(p => new
                            {
                                pd = dd.GetProjectData(p),
                                bd = dd.BlockDataDictionary[p]
                            })
                            .Where(p => p.pd != null && p.bd != null)
                            .OrderBy(p => p.pd!.LineItemNumber)
                            .Select(p =>
                                $"Item: {p.pd!.LineItemNumber} ( {(p.bd!.DrawingType == DrawingType.CadElevation ? "Elevation" : (p.bd.DrawingType == DrawingType.Cad3D ? "3D" : "Plan"))} ) {p.bd.Manufacturer} {p.bd.Model}"));

                    messages.Add(string.Empty);
                }

                if (leaderHandlesMissing.Any())
                {
                    messages.Add("Leaders:");
                    messages.AddRange(
                        leaderHandlesMissing
                            .Select(p => new
                            {
                                pd = dd.GetProjectDataForLeader(p),
                                mld = dd.GetMLeaderData(p)
                            })
                            .Where(p => p.pd != null && p.mld != null)
                            .OrderBy(p => p.pd!.LineItemNumber)
                            .Select(p => $"{p.mld!.LeaderPlanType} tag, item number {p.pd!.LineItemNumber}"));
                }

                // Nothing is shown when no item is missing.
                if (messages.Any())
                {
                    ShowMessagesAndPromptForSave(messages);
                }
            }
        }

    }
}
