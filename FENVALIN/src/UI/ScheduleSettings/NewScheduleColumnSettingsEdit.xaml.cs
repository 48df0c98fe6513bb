/*
 * Sets up the column settings editor: Init binds the control to a column settings wrapper and
 * initialises the header and data display editors, passing each the same layer colour and metric
 * flag. The header editor previews the wrapper's header text, and the data editor previews fixed
 * sample text. Afterwards, whenever the wrapper reports that HeaderText changed, that text is
 * copied to the header editor's PreviewText.
 */
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Media;

namespace FENVALIN.UI.ScheduleSettings
{
  /// <summary>
  /// Interaction logic for NewScheduleColumnSettingsEdit.xaml
  /// </summary>
  public partial class NewScheduleColumnSettingsEdit : UserControl
  {
    public Color LayerColor { get; private set; } = Colors.White;

    public AdvancedScheduleColumnSettingsWrapper Wrapper;

    public NewScheduleColumnSettingsEdit()
    {
      InitializeComponent();
    }

    public NewScheduleColumnSettingsEdit(AdvancedScheduleColumnSettingsWrapper wrapper, Color layerColor, bool isMetric) : this()
    {
      Init(wrapper, layerColor, isMetric);
    }

    public void Init(AdvancedScheduleColumnSettingsWrapper wrapper, Color layerColor, bool isMetric)
    {
      // Unhooks the previous wrapper so that a control initialised twice stops reacting to the old
      // wrapper's events. On the first call Wrapper is null, so there is nothing to unhook.
      if (Wrapper != null)
      {
        Wrapper.PropertyChanged -= Wrapper_PropertyChanged;
      }

      LayerColor = layerColor;
      Wrapper = wrapper;

      // The wrapper must be non-null, because its event is accessed here without a check.
      Wrapper.PropertyChanged += Wrapper_PropertyChanged;

      DataContext = Wrapper;

      headerDisplaySettings.Init(wrapper.HeaderDisplaySettings, wrapper.HeaderText, layerColor, isMetric);
      dataDisplaySettings.Init(wrapper.DataDisplaySettings, "Sample data", layerColor, isMetric);

      // The empty property name marks all properties as changed, so the bindings refresh. The
      // handler ignores this notification because it only reacts to "HeaderText".
      Wrapper.OnPropertyChanged("");
    }

    private void Wrapper_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (e.PropertyName == "HeaderText")
      {
        headerDisplaySettings.PreviewText = Wrapper.HeaderText;
      }
    }
  }
}
