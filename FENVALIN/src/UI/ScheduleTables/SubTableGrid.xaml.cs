/*
 * Shows one schedule subtable as a read-only list of text columns and reports row selection by row
 * id. Init stores the subtable id, headers and rows, clears the grid, and calls BindData. BindData
 * adds one text column per header, bound to that position in each row's Data, and uses DataRows as
 * the item source. Every selection change collects the ids of the selected rows and raises
 * SelectedRowsChanged together with SubTableId.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using System.Collections.Generic;
using System.Windows.Documents;
using System.Windows.Input;
using FENVALIN.UI.ScheduleSettings;
using Autodesk.AutoCAD.Windows;
using System.Security.Policy;
using FENVALIN.Lib;
using TextBox = System.Windows.Controls.TextBox;
using MultiSelector = System.Windows.Controls.Primitives.MultiSelector;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using System.Linq;
using DataGrid = System.Windows.Controls.DataGrid;

namespace FENVALIN.UI.ScheduleTables
{
  /// <summary>
  /// Interaction logic for SubTableGrid.xaml
  /// </summary>
  public partial class SubTableGrid : UserControl
  {
    /// <summary>
    /// Maps a row's position in DataRows to its DataRowId. It is rebuilt on every BindData;
    /// GetSelectedRows takes the id from the row item itself, as sorting the grid reorders Items.
    /// </summary>
    private Dictionary<int, Guid> __rowIndexToGuidDictionary { get; set; } = new Dictionary<int, Guid>();
    public event EventHandler<SelectedRowsEventArgs> SelectedRowsChanged;
    public string[] ColumnHeaders { get; set; }

    public Guid SubTableId { get; set; }

    public List<ScheduleDataRowWrapper> DataRows { get; set; } = new List<ScheduleDataRowWrapper>();

    public List<Guid> SelectedRows { get { return GetSelectedRows(); } }

    public SubTableGrid() : this(1)
    {
      return;
    }

    public SubTableGrid(int tableNumber)
    {
      InitializeComponent();
      // Table 1 is labelled "Table 1 (Main Table)", and any other number gives just "Table n".
      lblScheduleNumber.Text = $"Table {tableNumber}{(tableNumber == 1 ? " (Main Table)" : "")}";
    }

    public void Init(Guid subtableId, string[] columnHeaders, List<ScheduleDataRowWrapper> rows)
    {
      SubTableId = subtableId;

      // Items can't be cleared while ItemsSource is set: the source is let go instead.
      gridData.ItemsSource = null;
      gridData?.Columns?.Clear();

      // Null headers become an empty array, so BindData then adds no columns.
      ColumnHeaders = columnHeaders ?? new string[] { };

      // The same DataRows list is kept and refilled, and the grid is bound to it. A null rows
      // argument makes AddRange throw.
      DataRows.Clear();
      DataRows.AddRange(rows);
      BindData();
    }


    /// <summary>
    /// Set up the columns, rows and content of the grid from the column headers and data rows.
    /// </summary>
    public void BindData()
    {
      __rowIndexToGuidDictionary.Clear();

      int index = 0;
      // If the style resource is missing, this is null and the columns use the default element
      // style.
      var textStyle = TryFindResource("textColumnStyle") as Style;

      foreach (var header in ColumnHeaders)
      {
        var col = new DataGridTextColumn
        {
          Header = header ?? "",
          Binding = new System.Windows.Data.Binding($"Data.[{index}]"),
          MaxWidth = 300,
          ElementStyle = textStyle,
        };
        gridData.Columns.Add(col);
        index++;
      }

      // Keys run from 0 to DataRows.Count - 1, so ContainsKey in GetSelectedRows only accepts item
      // positions within the row count.
      __rowIndexToGuidDictionary = DataRows
        .Select((ScheduleDataRowWrapper p, int index) => { return new KeyValuePair<int, Guid>(index, p.DataRowId); })
        .ToDictionary(k => k.Key, v => v.Value);

      // DataRows is a plain List, so the grid is not notified of later changes to the list.
      gridData.ItemsSource = DataRows;
      gridData.InvalidateVisual();
    }

    private List<Guid> GetSelectedRows()
    {
      var ret = new List<Guid>();

      var selectedItems = gridData.SelectedItems;

      // The loop walks Items in display order, so the ids come back in the order currently shown.
      // For example, if the rows in view positions 0 and 2 are selected, the result holds their
      // two ids in that order.
      for (int i = 0; i < gridData.Items.Count; i++)
      {
        if (selectedItems.Contains(gridData.Items[i]) && __rowIndexToGuidDictionary.ContainsKey(i))
        {
          ret.Add(((ScheduleDataRowWrapper)gridData.Items[i]).DataRowId);
        }
      }
      return ret;
    }

    protected void OnSelectedRowsChanged(List<Guid> selectedRows)
    {
      SelectedRowsChanged?.Invoke(this, new SelectedRowsEventArgs(SubTableId, selectedRows));
    }

    private void gridData_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      // The whole selection is gathered again on every change instead of using the added or
      // removed items in e.
      OnSelectedRowsChanged(GetSelectedRows());
    }
  }

  public class SelectedRowsEventArgs : EventArgs
  {
    public Guid SubtableId { get; set; }
    public List<Guid> SelectedRows { get; private set; }

    public SelectedRowsEventArgs(Guid subtableId, List<Guid> selectedRows)
    {
      SubtableId = subtableId;
      // The list is copied, so later changes to the caller's list do not change the event data.
      SelectedRows = new List<Guid>(selectedRows);
    }
  }

}
