/*
 * A WPF user control for editing schedule title style settings. Its DataContext is a wrapper
 * object, and a child display-settings editor is re-initialized from that wrapper's display
 * settings and title override. The editor is re-initialized whenever the wrapper is replaced or
 * its TitleOverride changes.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FENVALIN.UI.ScheduleSettings
{
    /// <summary>
    /// NewScheduleTitleSettingsEdit.xaml 的交互逻辑
    /// </summary>
    public partial class NewScheduleTitleSettingsEdit : UserControl
    {
        public AdvancedScheduleTitleStyleSettingsWrapper Datasource
        {
            get => __datasource;
            set
            {
                // Detaching from the outgoing wrapper stops its changes from re-initializing this
                // control after replacement.
                if (__datasource != null)
                {
                    __datasource.PropertyChanged -= __datasource_PropertyChanged;
                }
                __datasource = value;
                this.DataContext = __datasource;
                // A null wrapper passes null settings and override to the child editor.
                displaySettingsEdit.Init(value?.DisplaySettings, value?.TitleOverride, __layerColor, __isMetric);
                if (__datasource != null)
                {
                    __datasource.PropertyChanged += __datasource_PropertyChanged;
                }
            }

        }

        Color __layerColor = Colors.White;
        bool __isMetric;
        AdvancedScheduleTitleStyleSettingsWrapper __datasource;

        public NewScheduleTitleSettingsEdit()
        {
            InitializeComponent();
        }

        public NewScheduleTitleSettingsEdit(AdvancedScheduleTitleStyleSettingsWrapper wrapper, Color layerColor, bool isMetric) : this()
        {
            __isMetric = isMetric;
            __layerColor = layerColor;
            // Assigned last because the setter reads the layer color and metric flag set just
            // above.
            Datasource = wrapper;

        }

        private void __datasource_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Changes to other properties are ignored here.
            if (e.PropertyName == nameof(__datasource.TitleOverride))
            {
                displaySettingsEdit.Init(__datasource.DisplaySettings, __datasource.TitleOverride, __layerColor, __isMetric);
            }
        }
    }
}
