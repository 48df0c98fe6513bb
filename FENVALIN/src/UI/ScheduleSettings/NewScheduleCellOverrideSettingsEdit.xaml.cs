/*
 * Edits one schedule cell style override: the control binds to a wrapper and passes the selector's
 * text match to the embedded display settings as preview text. It does this once at construction
 * and again whenever that text match changes.
 */
using Shared.Cad;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using static FENVALIN.UI.ScheduleSettings.NewScheduleDisplaySettingsEdit;
using static FENVALIN.UI.SettingsEditController;

namespace FENVALIN.UI.ScheduleSettings
{
    /// <summary>
    /// Interaction logic for NewScheduleCellOverrideSettingsEdit.xaml
    /// </summary>
    public partial class NewScheduleCellOverrideSettingsEdit : UserControl
    {
        public AdvancedScheduleCellStyleOverrideSettingsWrapper Wrapper = null!;

        public NewScheduleCellOverrideSettingsEdit()
        {
            InitializeComponent();
        }

        public NewScheduleCellOverrideSettingsEdit(AdvancedScheduleCellStyleOverrideSettingsWrapper wrapper, Color layerColor, bool isMetric) : this()
        {
            if (Wrapper != null)
            {
                Wrapper.Selector.PropertyChanged -= Wrapper_PropertyChanged;
            }

            Wrapper = wrapper;

            // Subscribing keeps the preview in step with later TextMatch edits, while Init below
            // receives the current value directly.
            Wrapper.Selector.PropertyChanged += Wrapper_PropertyChanged;
            DataContext = Wrapper;

            displaySettings.Init(wrapper.DisplaySettings, wrapper.Selector.TextMatch, layerColor, isMetric);
        }

        private void Wrapper_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Wrapper.Selector.TextMatch))
            {
                // Only TextMatch changes reach the preview. Other selector property changes are
                // ignored.
                displaySettings.PreviewText = Wrapper.Selector.TextMatch;
            }
        }
    }
}
