using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Windows;

using FENVALIN.Lib;
using FENVALIN.Settings;
using FENVALIN.UI.Brushes;

using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

using AcOpenMode = Autodesk.AutoCAD.DatabaseServices.OpenMode;
using Table = Autodesk.AutoCAD.DatabaseServices.Table;
using WpfUserControl = System.Windows.Controls.UserControl;

namespace FENVALIN.UI.ScheduleSettings
{

  #region Public Classes

  /// <summary>
  /// Interaction logic for NewScheduleTableDisplayControl.xaml
  /// </summary>
  public partial class NewScheduleTableDisplayControl : WpfUserControl, IDisposable
  {
    /// <summary>
    /// A simple Adorner for an adorned control.
    /// </summary>
    public class MyAdorner : Adorner
    {
      // Be sure to call the base class constructor.
      public MyAdorner(UIElement targetElement)
           : base(targetElement)
      { }

      protected override void OnRender(DrawingContext drawingContext)
      {
      }

      public static System.Windows.Size AvailableSize = new System.Windows.Size(800, 800);
    }
    #endregion Public Classes

    /// <summary>
    /// Get the column headers of the control.
    /// </summary>
    public string[] ColumnHeaders => __settings?.StyleSettings?.ColumnSettings?.Select(p => p.AQHeaderText)?.ToArray();

    #region Private Fields

    /// <summary>
    /// This is a flag used when Dispose has been called.
    /// </summary>
    private bool __isDisposed;

    /// <summary>
    /// Defines the controller used by the user control.
    /// </summary>
    private NewScheduleSettingsController __controller;

    private AdvancedScheduleSubtableSettingsWrapper __settings;

    private int __groupHeaderRow = -1;

    private System.Windows.Media.Color __layerColor;

    private Table __table;

    #endregion Private Fields

    public NewScheduleTableDisplayControl()
    {
      InitializeComponent();
    }

    #region Public Properties

    #endregion Public Properties

    #region Public Methods

    /// <summary>
    /// Initiaize the display control.
    /// </summary>
    /// <param name="table">The programmatically generated table used for display.</param>
    /// <param name="controller">The controller for all schedule table settings controls.</param>
    /// <param name="subtableSettings">The schedule settings used to generate the display table.</param>
    public void Init(Table table, NewScheduleSettingsController controller, AdvancedScheduleSubtableSettingsWrapper subtableSettings, double displayHeight)
    {
      __controller = controller ;
      __settings = subtableSettings;
      __table = table;

      this.gridContent?.Children?.Clear();

      LayerTableRecord layerRecord = __controller.__tr.GetObject(table.LayerId, AcOpenMode.ForRead) as LayerTableRecord;
      __layerColor = layerRecord.Color.IsNone ? System.Windows.Media.Colors.White : layerRecord.Color.ColorValue.ToMediaColor();

      // Keeps the scroll area 80 units shorter than the given display height.
      this.scrollGridContent.MaxHeight = displayHeight - 80;

      // This must run before TableToWPFGrid, because CreateCell falls back to the first entry of
      // TextWrappers when no text style with a font is found.
      EnumWrapperLists.InitWrappers(__controller.__tr, __controller.__doc);

      TableToWPFGrid(table);

      this.DataContext = __settings;
    }

    /// <summary>
    /// Regenerate the AutoCAD Table and present it to the user for display (overrides) settings.
    /// </summary>
    public void Regenerate()
    {
      // Writes the current settings into the AutoCAD table before the grid is rebuilt from it.
      __settings.StyleSettings.Settings.ApplyToTableAndGetFixedWidthColumnIndices(__controller.ScheduleType, __table, __controller.__tr, __controller.__doc, true, false);
      TableToWPFGrid(__table);
      // Clears the waiting status that was set when the edit command started.
      this.GetParentOfType<NewScheduleTypeSettingsControl>().SetWaitingStatus(false);
    }
    #endregion Public Methods

    #region Private Methods
    /// <summary>
    /// Convert an AcDbTable to a WPF grid
    /// </summary>
    /// <param name="table">The AcDbTable to convert.</param>
    private void TableToWPFGrid(Table table)
    {
      {
        this.gridContent?.Children?.Clear();

        this.gridContent.ColumnDefinitions.Clear();
        this.gridContent.RowDefinitions.Clear();

        __table = table;

        //figure out the extents of the table
        var groupHeaderRows = __table.Rows.Where(p => p.Style == RowType.HeaderRow.ToStyleName());
        // Group header rows are the topmost header-style rows. The lowest header bottom row marks
        // the end of the header band.
        var lastRow = -1;
        if (groupHeaderRows.Any())
        {
          lastRow = groupHeaderRows.Max(p => p.BottomRow);
          __groupHeaderRow = groupHeaderRows.Min(p => p.TopRow);
        }
        // If all header-style rows cover one single row, that row is the column header and not a
        // group header, so no group header row is tracked.
        if (lastRow == __groupHeaderRow)
          __groupHeaderRow = -1;

        var style = __controller.__tr.GetObject(table.TableStyle, AcOpenMode.ForRead) as TableStyle;

        //BitArray has already been shown array.
        var cellCompletionArray = Enumerable.Range(0, table.Rows.Count).Select(p => new BitArray(table.Columns.Count)).ToArray();

        // Create a Style Example
        Style buttonStyle = this.Resources["popupButtonStyle"] as Style;
        Style labelStyle = this.Resources["mouseOverLabelStyle"] as Style;

        //for the total rows to increase the addition should be a coninuous on such as 1 * conversionFactor
        //for cell borders it should be incremented by the position within the table.

        ColorToBrushDictionary colorToBrush = ColorToBrushDictionary.Instance;
        var whiteBrush = colorToBrush.Brush(System.Windows.Media.Colors.White);
        var redBrush = colorToBrush.Brush(System.Windows.Media.Colors.Red);

        // Scales drawing units to pixels so that the shortest row is drawn 25 px high. For
        // example, a minimum row height of 10 gives 2.5 px per unit, and a 0.4 minimum gives 62.5.
        // When the result fails HasValue (for example after dividing by a zero height), it falls
        // back to 2.5.
        var conversionFactor = 25.0 / table.Rows.Min(p => p.Height);
        conversionFactor = conversionFactor.HasValue() ? conversionFactor : 1.0 / 0.4;

        //add row and column definitions to the Grid object
        this.gridContent.ColumnDefinitions.Add(new ColumnDefinition()
        {
          Width = new System.Windows.GridLength(25.0, GridUnitType.Pixel)
        });
        for (int row = 0; row < table.Rows.Count; row++)
        {
          this.gridContent.RowDefinitions.Add(new RowDefinition() { Height = new System.Windows.GridLength(table.Rows[row].Height * conversionFactor, GridUnitType.Pixel) });
        }
        for (int col = 0; col < table.Columns.Count; col++)
        {
          this.gridContent.ColumnDefinitions.Add(new ColumnDefinition() { Width = new System.Windows.GridLength(table.Columns[col].Width * conversionFactor, GridUnitType.Pixel) });
        }

        // get border colors
        Autodesk.AutoCAD.Colors.Color tableColor;
        {
          tableColor = table.Color;
          if (!tableColor.IsByColor)
          {
            var layerRecord = __controller.__tr.GetObject(table.LayerId, AcOpenMode.ForRead) as LayerTableRecord;
            if (layerRecord != null)
              tableColor = layerRecord.Color;
          }
        }

        // create all the cells
        for (int row = 0; row < table.Rows.Count; row++)
        {
          RowType rowType = table.Rows[row].Style.ToRowType();
          for (int col = 0; col < table.Columns.Count; col++)
          {
            //the cell has already been show from an earlier group anchor
            if (cellCompletionArray[row][col])
              continue;

            var grid = CreateCell(rowType, row, col);

            //add border and grid to the total grid
            this.gridContent.Children.Add(grid);
          }
        }

        this.InvalidateVisual();

        // End Function

        //local function to create cell grid
        Grid CreateCell(RowType rowType, int row, int col)
        {
          int rowSpan = 1;
          int colSpan = 1;

          // The kind of index decides which dialog the override button opens. Title and group
          // header rows get a row-only index, column headers get a column-only index, and data
          // cells get a full row and column index.
          CellIndex cellIndex = rowType == RowType.TitleRow || __groupHeaderRow == row ? new CellIndex() { Row = row } :
                                rowType == RowType.HeaderRow ? new CellIndex() { Column = col } : new CellIndex() { Row = row, Column = col };

          Cell cell = table.Cells[row, col];

          // A merged range is drawn once, from its anchor cell, spanning the whole range. Every
          // covered cell is marked so that the outer loop skips it. For example, a merge over rows
          // 2 to 3 and columns 1 to 4 gives a row span of 2 and a column span of 4.
          var range = cell.GetMergeRange();
          if (range != null)
          {
            rowSpan += range.BottomRow - range.TopRow;
            colSpan += range.RightColumn - range.LeftColumn;

            //mark all cells in the range as being completed so that they are not added redundantly
            for (int r = range.TopRow; r <= range.BottomRow; r++)
              for (int c = range.LeftColumn; c <= range.RightColumn; c++)
                cellCompletionArray[r][c] = true;
          }
          else
            cellCompletionArray[row][col] = true;

          //text style
          BRANONOTextStyleRecord textStyle = null;
          if (rowType == RowType.TitleRow)
            textStyle = __settings.StyleSettings.TitleRowStyle.DisplaySettings.TextStyleSettings.Settings;
          else
          {
            // Uses the settings of the matching column, or else the first column's settings. It
            // gives null only when there are no column settings at all.
            var columnStyle =
              __settings.StyleSettings.ColumnSettings.Where(p => p.ColumnIndex == col).DefaultIfEmpty(
                __settings.StyleSettings.ColumnSettings.DefaultIfEmpty().First()).First();
            if (columnStyle != null)
              textStyle = rowType == RowType.HeaderRow ? columnStyle.Settings.HeaderDisplaySettings.TextStyle : columnStyle.Settings.DataDisplaySettings.TextStyle;
          }

          // Default Textsyle
          if (textStyle == null && style.TextStyle(rowType) != ObjectId.Null)
          {
            textStyle = new BRANONOTextStyleRecord(style.TextStyle(rowType), __controller.__tr, __controller.__doc);
          }

          //last resort text style
          if (string.IsNullOrWhiteSpace(textStyle?.FontName))
          {
            // This is the last fallback, so every text block gets a non-empty font name.
            textStyle = EnumWrapperLists.TextWrappers.First().Settings;
          }

          Grid grid = new Grid()
          {
            Margin = new System.Windows.Thickness(0.25),
            //fill the color of the grid - the grid will be the full size of the cell including its merged cells
            Background = colorToBrush.Brush(!cell.BackgroundColor.IsNone && !cell.BackgroundColor.IsByBlock && !cell.BackgroundColor.IsByLayer ? cell.BackgroundColor.ColorValue.ToMediaColor() :
              __controller.__doc.Database.IsPaperSpace() ? System.Windows.Media.Colors.White : System.Windows.Media.Colors.Black)
          };
          // The cell content fills both rows and both columns of the 2x2 gridTextArea, underneath
          // the override button.
          grid.SetValue(Grid.RowProperty, 0);
          grid.SetValue(Grid.ColumnProperty, 0);
          grid.SetValue(Grid.RowSpanProperty, 2);
          grid.SetValue(Grid.ColumnSpanProperty, 2);

          // if ByLayer and all of the overrides are set to ByLayer, then use the Layer color of the table 
          var contentColor = cell.ContentColor.ColorValue.IsEmpty || cell.ContentColor.IsByBlock || cell.ContentColor.IsByLayer ? tableColor.ColorValue : cell.ContentColor.ColorValue;
          var foreground = contentColor.ToMediaColor();

          //text formatting
          var dataFormat = cell.DataFormat.ToTextFormatEnum();

          var rotationInRadians = cell.GetRotation();
          var textHeight = cell.TextHeight.GetValueOrDefault(3.0);
          var cellText = cell.TextString;

          //text alignment
          int vertAlignEnum = 1; int horizAlignEnum = 1;
          if (cell.Alignment.HasValue)
          {
            var value = (int)cell.Alignment.Value - 1;
            vertAlignEnum = value / 3; horizAlignEnum = value % 3;
          }

          //text block for the cell
          TextBlock textblock = new TextBlock
          {
            RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
            HorizontalAlignment = (HorizontalAlignment)horizAlignEnum,
            VerticalAlignment = (System.Windows.VerticalAlignment)vertAlignEnum,
            Foreground = colorToBrush.Brush(foreground),
            FontFamily = new System.Windows.Media.FontFamily(textStyle.FontName),
            FontWeight = textStyle.IsBold ? FontWeights.Bold : FontWeights.Normal,
            FontStyle = textStyle.IsItalic ? FontStyles.Italic : FontStyles.Normal,
            Text = cellText,
            FontSize = Math.Max(8, textHeight * conversionFactor * 1.35),
            TextWrapping = TextWrapping.Wrap,
            RenderTransform = new System.Windows.Media.RotateTransform(-GeometryUtils.ToDegrees(rotationInRadians))
          };
          textblock.Style = labelStyle;

          //add the textblock to the grid
          grid.Children.Add(textblock);

          var btnOverride = GetOverrideButton(cellIndex);

          //grid for the text box area
          Grid gridTextArea = new Grid() { Background = colorToBrush.Brush(foreground) };
          gridTextArea.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(16, GridUnitType.Pixel) });
          gridTextArea.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1, GridUnitType.Star) });
          gridTextArea.RowDefinitions.Add(new RowDefinition { Height = new System.Windows.GridLength(16, GridUnitType.Pixel) });
          gridTextArea.RowDefinitions.Add(new RowDefinition { Height = new System.Windows.GridLength(1, GridUnitType.Star) });

          gridTextArea.SetValue(Grid.RowProperty, row);
          // Table columns are shifted by one because grid column 0 is the fixed 25 px column added
          // before the table columns.
          gridTextArea.SetValue(Grid.ColumnProperty, col + 1);
          gridTextArea.SetValue(Grid.RowSpanProperty, rowSpan);
          gridTextArea.SetValue(Grid.ColumnSpanProperty, colSpan);

          gridTextArea.Children.Add(grid);
          gridTextArea.Children.Add(btnOverride);

          return gridTextArea;
        }

        Button GetOverrideButton(CellIndex index)
        {
          Button btnOverride = new Button
          {
            Style = buttonStyle,
            Foreground = ColorToBrushDictionary.Instance.Brush(System.Windows.Media.Colors.Cyan),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
            VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
            ToolTip = "Edit " + (index.IsRow ? (index.Row == __groupHeaderRow ? "Group Header Row" : "Title Row") : index.IsColumn ? "Column" : "Cell Override") + " settings",
            FontSize = 16.0,
            Command = ScheduleTableDisplayCommands.OverrideCellStyle,
            CommandParameter = index
          };

          RoutedEventHandler onLoaded = null;
          // This is a one-shot handler. It unsubscribes itself, so reloading the button does not
          // add a second adorner.
          onLoaded = (s, ea) =>
          {
            btnOverride.Loaded -= onLoaded;
            var adornerLayer = AdornerLayer.GetAdornerLayer(this.gridContent);
            MyAdorner adorner = new MyAdorner(btnOverride);
            adornerLayer.Add(adorner);
          };
          btnOverride.Loaded += onLoaded;

          // The button covers the whole 2x2 cell area, so the entire cell is clickable.
          btnOverride.SetValue(Grid.RowProperty, 0);
          btnOverride.SetValue(Grid.RowSpanProperty, 2);
          btnOverride.SetValue(Grid.ColumnProperty, 0);
          btnOverride.SetValue(Grid.ColumnSpanProperty, 2);

          // Add Text to the grid
          if (index.IsCell)
          {
            // Data cell buttons are collapsed, so only title, group header and column header cells
            // open dialogs here.
            btnOverride.Content = "Can not modify sample data";
            btnOverride.Visibility = System.Windows.Visibility.Collapsed;
          }

          return btnOverride;
        }
      }
    }

    private string[] GetRowValues(int row)
    {
      List<string> values = new List<string>();

      // A row outside the table yields an empty array.
      if (row == row.Clamp(0, __table.Rows.Count - 1))
      {
        for (int col = 0; col < __table.Columns.Count; col++)
        {
          // A cell that cannot be read contributes an empty string, which keeps the array length
          // equal to the column count.
          try
          {
            values.Add(__table.Cells[row, col].TextString ?? string.Empty);
          }
          catch
          {
            values.Add("");
          }
        }
      }

      return values.ToArray();
    }

    private void CommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = true;
    }
    private void CommandBinding_Executed(object sender, ExecutedRoutedEventArgs e)
    {
      if (e.Command == ScheduleTableDisplayCommands.OverrideCellStyle)
      {
        if (e.Parameter is CellIndex ci)
        {
          // The waiting status is cleared by Regenerate after the dialog closes, or by the catch
          // below when the edit fails.
          this.GetParentOfType<NewScheduleTypeSettingsControl>().SetWaitingStatus(true);
          try
          {
            // This is for the Header Style
            if (ci.IsColumn)
            {
              // This is null when the column has no settings. No dialog is shown then, but the
              // table still regenerates.
              var columnSettings = (__settings.StyleSettings.ColumnSettings.Where(p => p.ColumnIndex == ci.Column.Value)).DefaultIfEmpty().First();

              // For Column we need to get the column settings 
              if (columnSettings != null)
              {
                var dlg = new NewScheduleColumnSettingsEdit();
                dlg.Init(columnSettings, __layerColor, this.__controller.__doc.IsMetric());
                Window window = new Window() { WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = dlg };
                window.SizeToContent = SizeToContent.WidthAndHeight;
                window.Owner = this.GetParentOfType<Window>();
                window.ShowDialog();
              }
              Regenerate();
            }
            else if (ci.IsCell)
            {
              // Check to see if there is an override already in effect for this cell, if not create one
              // Which cell styles overrides are in effect for this cell?
              var overrideSettings =
                __settings.StyleSettings.OverrideSettings.Where(p => p.Selector.Index.Equals(ci))
                .DefaultIfEmpty().First();

              if (overrideSettings == null)
              {
                // Seeds the new override from the column's data display settings, falling back to
                // the first column's settings.
                var columnSettings =
                  __settings.StyleSettings.ColumnSettings.Where(p => p.ColumnIndex == ci.Column)
                  .DefaultIfEmpty(__settings.StyleSettings.ColumnSettings.First()).First();

                // Column settings selected
                AdvancedScheduleCellDisplaySettingsWrapper newCDSetting = new AdvancedScheduleCellDisplaySettingsWrapper(new BRANONOAdvancedScheduleCellDisplaySettings(__controller.__doc.IsMetric())
                {
                  FillColor = new SerializableACColor(columnSettings.DataDisplaySettings.FillColor.Settings.ToACColor()),
                  TextColor = new SerializableACColor(columnSettings.DataDisplaySettings.TextColor.Settings.ToACColor()),
                  TextAlign = columnSettings.DataDisplaySettings.Settings.TextAlign,
                  TextFormatting = columnSettings.DataDisplaySettings.Settings.TextFormatting,
                  TextHeight = columnSettings.DataDisplaySettings.Settings.TextHeight,
                  TextRotation = columnSettings.DataDisplaySettings.Settings.TextRotation,
                  TextStyle = columnSettings.DataDisplaySettings.Settings.TextStyle
                });
                // The new override is keyed to this cell index and to the cell's current text.
                CellOverrideSelectorWrapper newCS = new CellOverrideSelectorWrapper(new BRANONOCellOverrideSelector() { Index = ci, TextMatch = this.GetRowValues(ci.Row.Value)[ci.Column.Value], Selector = CellOverrideSelectionType.TextByCell });
                overrideSettings = __settings.StyleSettings.AddOverrideSetting(newCDSetting, newCS);
              }

              Window window = new Window() { WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this.GetParentOfType<Window>() };
              window.Content = new NewScheduleCellOverrideSettingsEdit(overrideSettings, __layerColor, this.__controller.__doc.IsMetric());
              window.SizeToContent = SizeToContent.WidthAndHeight;

              window.ShowDialog();
              Regenerate();
            }
            else if (ci.IsRow)
            {
              //editing either group header or title header setting
              UserControl settingsEdit = null;
              // A row index equal to the tracked group header row edits the group header style.
              // Any other row index edits the title row.
              if (ci.Row == __groupHeaderRow)
              {
                settingsEdit = new NewScheduleGroupHeaderSettingsEdit(__settings.StyleSettings.GroupHeaderStyle, __layerColor, __controller.__doc.IsMetric());
              }
              else
              {
                settingsEdit = new NewScheduleTitleSettingsEdit(__settings.StyleSettings.TitleRowStyle, __layerColor, __controller.__doc.IsMetric());
              }

              Window window = new Window() { WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = settingsEdit };
              window.Owner = this.GetParentOfType<Window>();
              window.SizeToContent = SizeToContent.WidthAndHeight;
              window.ShowDialog();
              Regenerate();
            }
          }
          catch
          {
            this.GetParentOfType<NewScheduleTypeSettingsControl>().SetWaitingStatus(false);
          }
        }
      }
    }

    #endregion Private Methods

    private void btnDelete_Click(object sender, RoutedEventArgs e)
    {

    }

    /// <summary>
    /// Convert an object (settings) to an XML string which can be saved
    /// </summary>
    /// <param name="settings"></param>
    /// <returns></returns>
    public string ToXML(object settings)
    {
      string xmlData = string.Empty;
      using (var sw = new StringWriter())
      {
        System.Xml.Serialization.XmlSerializer xmlSerializer = new System.Xml.Serialization.XmlSerializer(settings.GetType());
        xmlSerializer.Serialize(sw, settings);
        xmlData = sw.ToString();
      }
      return xmlData;
    }

    #region IDispose

    /// <summary>
    /// Dispose does the actual dispose of this class / user control.
    /// </summary>
    public void Dispose()
    {
      this.Dispose(true);
    }

    /// <summary>
    /// This method is called from Dispose so we don't duplicate dispose implementation in each class.
    /// </summary>
    /// <param name="disposing"></param>
    protected virtual void Dispose(bool disposing)
    {
      // Guards against disposing the table twice.
      if (!this.__isDisposed)
      {
        if (disposing)
        {
          __table?.Dispose();
          __table = null;
        }

        __isDisposed = true;
      }
    }
    #endregion IDispose
  }
}
