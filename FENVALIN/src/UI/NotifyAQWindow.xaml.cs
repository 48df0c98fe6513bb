using System.Windows;

namespace FENVALIN.UI
{
    /// <summary>
    /// AQSL-NotifyAQ: takes a note from the user and sends it with the session through
    /// Validation.NotifyAQ.
    /// </summary>
    public partial class NotifyAQWindow : DarkDialogWindow
    {
        public NotifyAQWindow()
        {
            InitializeComponent();
            Title = $"Notify {Validation.Validation.Instance.GetProgramName()}";
        }

        private void btnSend_Click(object sender, RoutedEventArgs e)
        {
            Validation.Validation.Instance.NotifyAQ(tbComment.Text);
            DialogResult = true;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
