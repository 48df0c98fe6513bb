/*
 * Builds and maintains the row model behind a Z-axis height editor for block references.
 * CreateDataView turns block tuples into rows, adding a synthetic group row ahead of each set of
 * blocks that share a product or sub-line-item key, and it records two handle maps that link
 * members and groups. Row edits raise ZValueChanged, which this class handles to keep group and
 * member heights in step. ExpandRow only toggles collapse state, so Dataset reflects it only after
 * RefreshView runs. GetResults pushes collapsed group heights down to their members and returns
 * the changed heights keyed by block handle.
 */
using FENVALIN.Data;

using Autodesk.AutoCAD.DatabaseServices;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace FENVALIN.UI
{
	public class ZAxisDatasource : INotifyPropertyChanged
	{
		/// <summary>
		/// Snapshot of the visible rows that match the filter; each RefreshView replaces it rather
		/// than updating it in place.
		/// </summary>
		public List<ZAxisEditorDataRow> Dataset { get; set; }
		ZAxisEditorDataRowset __dataRows = new ZAxisEditorDataRowset();
		string __searchFilter = string.Empty;
		/// <summary>
		/// Maps each real block handle to its group's synthetic handle, or to itself when the block
		/// stands alone.
		/// </summary>
		Dictionary<long, long> __blockHandleToGroupHandleDictionary = new Dictionary<long, long>();
		/// <summary>
		/// Maps each synthetic group handle to the real block handles under it; a lone block's list
		/// holds just that block.
		/// </summary>
		Dictionary<long, List<long>> __groupHandleToBlockHandleListDictionary = new Dictionary<long, List<long>>();
		public ZAxisDatasource()
		{

		}

		public Dictionary<long, double> GetResults()
		{
			// Group rows need to propgogate changes to all group handles
			foreach (var r in __dataRows.Where(p => p.IsVisible && p.IsGroupedLineitem && p.ZValue.HasValue))
			{
				double z = r.ZValue.Value;
				List<long> secondaryHandles = __groupHandleToBlockHandleListDictionary.ContainsKey(r.BlockHandle) ? __groupHandleToBlockHandleListDictionary[r.BlockHandle] : new List<long>();
				foreach (var row in __dataRows.Join(secondaryHandles, a => a.BlockHandle, b => b, (a, b) => a))
				{
					// Goes through the ZValue setter, so each member raises ZValueChanged and the
					// group row is recomputed from its members.
					row.ZValue = z;
				}
			}
			// Group rows never report IsChanged, so synthetic handles never appear in the result;
			// rows whose value is null are also left out.
			return __dataRows.Where(p => p.IsChanged).ToDictionary(p1 => p1.BlockHandle, p2 => p2.ZValue.GetValueOrDefault());
		}

		public void SetFilterText(string filter)
		{
			// A null filter becomes empty, which IsMatch treats as matching every row.
			__searchFilter = filter ?? string.Empty;
			RefreshView();
		}

		public void RefreshView()
		{
			Dataset = __dataRows.Where(p => p.IsVisible && p.IsMatch(__searchFilter)).ToList();
			OnPropertyChanged("Dataset");
			// An empty property name tells bindings that every property may have changed.
			OnPropertyChanged("");
		}

		public void ExpandRow(ZAxisEditorDataRow row, bool expanded)
		{
			if (row != null)
			{
				// Resolves the group's synthetic handle: a group row is its own key, while a lone
				// block maps to itself and its IsCollapsed setter ignores the request.
				long groupHandle = row.IsGroupedLineitem ? row.BlockHandle : __blockHandleToGroupHandleDictionary.ContainsKey(row.BlockHandle) ? __blockHandleToGroupHandleDictionary[row.BlockHandle] : -1;
				if (groupHandle != -1)
				{
					// The group row and all its members are toggled, whichever of them was clicked.
					var groupHandles = __blockHandleToGroupHandleDictionary.Where(p => p.Value == groupHandle).Select(p => p.Key).Distinct().ToList();
					// The group row's handle is never a key in the block map, so it is added by
					// hand.
					groupHandles.Add(groupHandle);
					foreach (var item in __dataRows.Join(groupHandles, r => r.BlockHandle, l => l, (a, b) => a))
					{
						item.IsCollapsed = !expanded;
					}
				}
			}
		}

		public void CreateDataView(List<Tuple<long, BRANONOProjectData, BRANONOBlockData, BlockReference>> data)
		{
			__dataRows.Clear();
			// Synthetic group handles count up from the largest real handle, so they cannot
			// collide with the block handles passed in; data must be non-empty for Max.
			long maxHandle = data.Select(p => p.Item1).ToList().Max();
			// Blocks are grouped by ProductId, else SubLineItemId, else Guid.Empty, so all blocks
			// with neither key fall into one group.
			foreach (var group in data.GroupBy(p => p.Item3.ProductId ?? p.Item2.SubLineItemId ?? Guid.Empty))
			{
				// The counter advances for every group, including single-block ones, which get a
				// synthetic key in the group-to-block map but no group row.
				maxHandle++;
				bool isGrouped = false;
				string itemNumbers = "";
				bool groupIsFirst = false;
				if (group.Count() > 1)
				{
					groupIsFirst = true;
					isGrouped = true;
					itemNumbers = string.Join(", ", group.Select(p => p.Item2.LineItemNumber).Distinct());

					// GROUP LINE
					var item = group.First();
					// Example: members at Z 10, 10 and 12 give two distinct heights, so the group
					// row starts null and shows "multiple".
					double? groupedHeight = null;
					var heights = group.Select(p => p.Item4.Position.Z).Distinct();
					if (heights.Count() == 1)
					{
						groupedHeight = heights.First();
					}
					var dataRow = new ZAxisEditorDataRow(maxHandle, item.Item2, item.Item3, groupedHeight, true, false, default, itemNumbers);
					dataRow.ZValueChanged += DataRow_ZValueChanged;
					__dataRows.Add(dataRow);
					__groupHandleToBlockHandleListDictionary[maxHandle] = new List<long>();
				}

				for (int ii = 0; ii < group.Count(); ii++)
				{
					// INDIVIDUAL LINE
					var item = group.ElementAt(ii);
					var pos = item.Item4.Position;
					var dataRow = new ZAxisEditorDataRow(item.Item1, item.Item2, item.Item3, pos.Z, false, isGrouped, pos);

					// Only the first member of a multi-block group is flagged, which drives its
					// expander state.
					dataRow.IsFirstOfGroup = groupIsFirst && ii == 0;

					__blockHandleToGroupHandleDictionary[item.Item1] = isGrouped ? maxHandle : item.Item1;
					if (!__groupHandleToBlockHandleListDictionary.ContainsKey(maxHandle))
					{
						__groupHandleToBlockHandleListDictionary.Add(maxHandle, new List<long>());
					}
					__groupHandleToBlockHandleListDictionary[maxHandle].Add(item.Item1);

					dataRow.ZValueChanged += DataRow_ZValueChanged;
					__dataRows.Add(dataRow);
				}
			}
			RefreshView();
		}

		private void DataRow_ZValueChanged(object sender, EventArgs e)
		{
			var rowChanged = sender as ZAxisEditorDataRow;
			// Member edits pull the group row to their common value, and group edits push down to
			// the members. SetZValue is used in both directions, so no further events fire and the
			// handler does not re-enter. A lone block resolves to -1 and is ignored.
			long groupHandle = rowChanged.IsGroupedLineitem ? rowChanged.BlockHandle : rowChanged.IsPartOfGroup && __blockHandleToGroupHandleDictionary.ContainsKey(rowChanged.BlockHandle) ? __blockHandleToGroupHandleDictionary[rowChanged.BlockHandle] : -1;
			if (groupHandle != -1)
			{
				var groupRows = __dataRows.Where(p => p.BlockHandle == groupHandle).ToList();
				var handleSet = new List<long>();
				if (__groupHandleToBlockHandleListDictionary.ContainsKey(groupHandle))
				{
					handleSet.AddRange(__groupHandleToBlockHandleListDictionary[groupHandle]);
				}

				var rows = __dataRows.Join(handleSet, p => p.BlockHandle, q => q, (a, b) => a).ToList();

				// Clearing a group row's value leaves its members untouched.
				if (rowChanged.IsGroupedLineitem && rowChanged.ZValue.HasValue)
				{
					foreach (var r in rows)
					{
						r.SetZValue(rowChanged.ZValue);
					}
				}
				else if (!rowChanged.IsGroupedLineitem)
				{
					var values = rows.Select(p => p.ZValue).Distinct();
					// Example: members at 8 and 8 set the group to 8, while members at 8 and 9 set
					// it to null.
					var groupVal = values.Count() != 1 ? null : values.First();
					groupRows.ForEach(p => p.SetZValue(groupVal));
				}
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;
		public void OnPropertyChanged(string prop) =>
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
	}
}
