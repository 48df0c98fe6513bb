/*
 * Presents a dialog body for editing schedule text heights, bound to a TextSizeWrapper held in
 * Result. The constructor seeds Result from existing subtable settings before making it the
 * DataContext. The process button confirms and closes the host window, and the defaults button
 * resets Result and refreshes the text boxes.
 */
#region Namespaces
using System.Linq;
using System.Windows;
using System.Windows.Controls;
#endregion

namespace FENVALIN.UI.ScheduleSettings
{
    /// <summary>
    /// Interaction logic for TextSizeControl.xaml
    /// </summary>
    public partial class TextSizeControl : UserControl
    {
        public TextSizeWrapper Result = new TextSizeWrapper();

        #region Constructor
        /// <summary>
        /// Private, so the control is always created through the settings constructor, which chains
        /// here to load the XAML first.
        /// </summary>
        TextSizeControl()
        {
            InitializeComponent();
        }

        public TextSizeControl(AdvancedScheduleSubtableSettingsWrapper settings, bool isMetric) : this() 
        { 
            Result = new TextSizeWrapper(isMetric);
            if (isMetric)
            {
                //Instructions are written for inches initially.
                tbInstructions.Text = "Please enter text height in millimetres. Default values are 150mm for titles and 100mm for all other cells. ";
            }

            // A null settings object leaves Result with whatever values the wrapper constructor
            // gave it.
            if (settings is not null)
            {
                // An exception partway through is swallowed, and any heights assigned before it
                // are kept.
                try
                {
                    var defaultHeight = isMetric ? 100 : 4.5; //Only used for column and data. Title and group are set explicitly.
                    Result.Title = settings.StyleSettings.TitleRowStyle.DisplaySettings.TextHeight;
                    Result.Group = settings.StyleSettings.GroupHeaderStyle.DisplaySettings.TextHeight;
                    // Takes the largest positive header height across all columns. For example,
                    // heights 0, 3 and 5 give 5. If every height is 0, or there are no columns,
                    // the result is 4.5, or 100 when metric.
                    Result.Column = settings.StyleSettings.ColumnSettings
                                .Select(p => p.HeaderDisplaySettings.TextHeight)
                                .Where(p => p > 0)
                                .DefaultIfEmpty(defaultHeight)
                                .Max();
                    Result.Data = settings.StyleSettings.ColumnSettings
                                .Select(p => p.DataDisplaySettings.TextHeight)
                                .Where(p => p > 0)
                                .DefaultIfEmpty(defaultHeight)
                                .Max();
                }
                catch { }
            }

            // Set last, so the bindings read the already-filled Result.
            DataContext = Result;
        }
        #endregion

        #region Event Handlers
        private void btnProcess_Click(object sender, RoutedEventArgs e)
        {
            var win = this.GetParentOfType<Window>();
            try
            {
                // Setting DialogResult closes a window opened with ShowDialog; otherwise WPF
                // throws, and the fallback just closes it.
                win.DialogResult = true;
                win.Close();
            }
            catch
            {
                try
                {
                    win.Close();
                }
                catch { }
            }
        }
        private void btnLoadDefaults_Click(object sender, RoutedEventArgs e)
        {
            Result.SetDefaults();
            // Re-reads each bound TextBox from Result so the boxes show the reset values.
            this.GetChildrenOfType<TextBox>(true).ToList().ForEach(p => p.GetBindingExpression(TextBox.TextProperty).UpdateTarget());
        }
        #endregion
    }
}
