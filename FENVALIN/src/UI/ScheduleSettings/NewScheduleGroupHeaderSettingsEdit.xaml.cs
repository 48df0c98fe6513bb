/*
 * Edits the style of a schedule group header. Setting Datasource binds the wrapper and
 * re-initialises the inner display editor with the wrapper's display settings, the fixed preview
 * text "Header Text", LayerColor and the metric flag.
 */
using System.Windows.Controls;
using System.Windows.Media;

namespace FENVALIN.UI.ScheduleSettings
{
  /// <summary>
  /// Interaction logic for NewScheduleGroupHeaderSettingsEdit.xaml
  /// </summary>
  public partial class NewScheduleGroupHeaderSettingsEdit : UserControl
  {
    private bool __isMetric;

    private AdvancedScheduleGroupHeaderStyleSettingsWrapper __datasource;
    public AdvancedScheduleGroupHeaderStyleSettingsWrapper Datasource
    {
      get
      {
        return __datasource;
      }
      set
      {
        __datasource = value;
        DataContext = __datasource;
        // The setter reads LayerColor and __isMetric, so they must be set before Datasource is
        // assigned. If they are not, the display editor gets white and non-metric.
        displaySettingsEdit.Init(value?.DisplaySettings, "Header Text", LayerColor, __isMetric);
      }
    }

    public Color LayerColor { get; private set; } = Colors.White;

    /// <summary>
    /// This constructor leaves Datasource unset, so the inner editor is not initialised until
    /// Datasource is assigned.
    /// </summary>
    public NewScheduleGroupHeaderSettingsEdit()
    {
      InitializeComponent();
    }

    public NewScheduleGroupHeaderSettingsEdit(AdvancedScheduleGroupHeaderStyleSettingsWrapper wrapper, Color layerColor, bool isMetric) : this()
    {
      // The assignments run in this order because the Datasource setter below uses these two
      // values.
      LayerColor = layerColor;
      __isMetric = isMetric;
      Datasource = wrapper;
    }
  }
}
