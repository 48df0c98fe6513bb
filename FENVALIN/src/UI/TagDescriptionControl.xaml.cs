/*
 * Lists tag description data from a controller in a grid and points the detail labels at the
 * selected row. The controller is only set after the private constructor has run, so the grid's
 * source is read once the control has loaded.
 */
using System.Windows;
using System.Windows.Controls;

namespace FENVALIN.UI
{
    /// <summary>
    /// Interaction logic for TagDescriptionControl.xaml
    /// </summary>
    public partial class TagDescriptionControl : UserControl
    {
        TagDescriptionDataWrapper __detailsSource;

        ProjectDataEditController __controller;

        private TagDescriptionControl()
        {
            InitializeComponent();

            Loaded += TagDescriptionControl_Loaded;
        }

        public TagDescriptionControl(ProjectDataEditController controller):this()
        {
            __controller = controller;
        }

        private void TagDescriptionControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Deferred to `Loaded` because `__controller` is still null while the private
            // constructor runs.
            this.gridDescriptions.ItemsSource = __controller.TagDataSource;
        }

        /// <summary>
        /// A cleared selection, or a row that is not a `TagDescriptionDataWrapper`, leaves the
        /// labels showing the previous row.
        /// </summary>
        private void gridDescriptions_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var grid = sender as DataGrid;
            if (grid != null)
            {
                var selected = grid.SelectedItem as TagDescriptionDataWrapper;
                if(selected != null)
                {
                    this.lblCategory.DataContext = selected;
                    this.lblItems.DataContext = selected;
                    this.lblMfr.DataContext = selected;
                    this.lblModel.DataContext = selected;
                    this.lblSpec.DataContext = selected;
                }
            }
        }
    }
}
