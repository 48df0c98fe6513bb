/*
 * Edits the display settings of one schedule cell, such as fill and text colour, text format,
 * alignment, rotation, font and height, and shows a live preview. Init stores the wrapper, sets
 * the layer colours used by its fill and text colour wrappers, binds it, and draws the first
 * preview. GeneratePreview builds a new Border and TextBlock from the wrapper's current values
 * each time and replaces the content of pnlPreview. Each colour change, whether made in the
 * AutoCAD colour dialog or by resetting the colour, is written to the wrapper and then triggers a
 * redraw.
 */
using Autodesk.AutoCAD.Windows;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using Autodesk.AutoCAD.Colors;

namespace FENVALIN.UI.ScheduleSettings
{
  /// <summary>
  /// Interaction logic for NewScheduleDisplaySettingsEdit.xaml
  /// </summary>
  public partial class NewScheduleDisplaySettingsEdit : UserControl
  {
    public AdvancedScheduleCellDisplaySettingsWrapper Wrapper { get; private set; }

    public string PreviewText = string.Empty;

    public Color LayerColor = Colors.White;

    private bool __isMetric;

    public NewScheduleDisplaySettingsEdit()
    {
      InitializeComponent();
    }

    public NewScheduleDisplaySettingsEdit(AdvancedScheduleCellDisplaySettingsWrapper wrapper, string previewText, Color layerColor, bool isMetric) : this()
    {
      Init(wrapper, previewText, layerColor, isMetric);
    }

    public void Init(AdvancedScheduleCellDisplaySettingsWrapper wrapper, string previewText, Color layerColor, bool isMetric)
    {
      __isMetric = isMetric;

      LayerColor = layerColor;
      Wrapper = wrapper;

      // The fill colour's layer colour is always black, while the text colour uses the colour
      // passed in.
      Wrapper.FillColor.LayerColor = Colors.Black;
      Wrapper.TextColor.LayerColor = layerColor;
      Wrapper.OnPropertyChanged(string.Empty);

      // A null preview text becomes empty, so formatting never receives null.
      PreviewText = previewText ?? string.Empty;

      DataContext = wrapper;
      GeneratePreview();
    }

    private void GeneratePreview()
    {
      // Raises a change notification for all properties so the bound controls show the same values
      // the preview is built from.
      Wrapper.OnPropertyChanged("");

      var border = new Border()
      {
        Background = new SolidColorBrush(Wrapper.FillColor.WrappedColor),
      };

      // The rotation is applied around the centre of the text. The angle is negated because WPF
      // rotates clockwise for positive angles, so a positive TextRotation turns the text
      // counter-clockwise.
      var textBlock = new TextBlock()
      {
        RenderTransformOrigin = new Point(0.5, 0.5),
        Text = Wrapper.TextFormat.GetFormattedText(PreviewText),
        Foreground = new SolidColorBrush(Wrapper.TextColor.WrappedColor),
        HorizontalAlignment = Wrapper.TextAlignment.HorizontalAlignment,
        VerticalAlignment = Wrapper.TextAlignment.VerticalAlignment,
        RenderTransform = new RotateTransform(-Wrapper.TextRotation),
        FontWeight = Wrapper.TextStyleSettings.IsBold ? FontWeights.Bold : FontWeights.Normal,
        FontStyle = Wrapper.TextStyleSettings.IsItalic ? FontStyles.Italic : FontStyles.Normal,
        TextWrapping = TextWrapping.Wrap
      };

      // If creating the font family throws, the error is ignored and the TextBlock keeps its
      // default font.
      if (!string.IsNullOrWhiteSpace(Wrapper.TextStyleSettings.FontName))
      {
        try
        {
          textBlock.FontFamily = new FontFamily(Wrapper.TextStyleSettings.FontName);
        }
        catch
        {

        }
      }

      // The text height is scaled by 3.375. For example, a height of 4 gives 13.5. A non-metric
      // height of 2 gives 6.75, which the minimum below raises to 8.
      var fontSize = Wrapper.TextHeight * 2.5 * 1.35;

      // The metric division comes before the minimum, e.g. 13.5 / 25.4 ≈ 0.53 becomes 8, so metric
      // previews never drop below 8.
      if (__isMetric)
        fontSize = fontSize / 25.4;
      textBlock.FontSize = System.Math.Max(8, fontSize);

      border.Child = textBlock;

      pnlPreview.Child = border;
    }

    private void EditWrappedColor(AdvancedSerializableACColorWrapper wrapper)
    {
      // The dialog opens on the current colour and can also offer ByBlock and ByLayer.
      var dialog = new ColorDialog
      {
        Color = wrapper.Settings.ToACColor(),
        IncludeByBlockByLayer = true,
      };

      // A cancelled dialog leaves the colour unchanged and skips the redraw.
      if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
      {
        wrapper.SetNewColor(dialog.Color);
        GeneratePreview();
      }
    }

    private void DeleteWrappedColor(AdvancedSerializableACColorWrapper wrapper)
    {
      // Resetting a colour writes Lib.CadUtil.ColorNone instead of removing the setting, and then
      // redraws the preview.
      wrapper.SetNewColor(Lib.CadUtil.ColorNone);
      GeneratePreview();
    }

    private void btnGeneratePreview_Click(object sender, RoutedEventArgs e)
    {
      GeneratePreview();
    }



    private void borderTextColor_MouseDown(object sender, MouseButtonEventArgs e)
    {
      EditWrappedColor(Wrapper.TextColor);
    }

    private void borderFillColor_MouseDown(object sender, MouseButtonEventArgs e)
    {
      EditWrappedColor(Wrapper.FillColor);
    }

    private void btnDeleteTextColor_Click(object sender, RoutedEventArgs e)
    {
      DeleteWrappedColor(Wrapper.TextColor);
    }

    private void btnDeleteFillColor_Click(object sender, RoutedEventArgs e)
    {
      DeleteWrappedColor(Wrapper.FillColor);
    }
  }
}
