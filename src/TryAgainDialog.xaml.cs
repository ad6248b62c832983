using System.Windows;
using System.Windows.Controls;

namespace ObbeVel
{
    /// <summary>
    /// Interaction logic for TryAgainDialog.xaml
    /// This window is called by configuration when a call to install SQL Server was not successful.
    /// </summary>

    public partial class TryAgainDialog : WindowBase
    {
        /// <summary>
        /// Stored for the caller's use; nothing in this dialog reads it after construction.
        /// </summary>
        private Window inParent;
        private const string myName = "TryAgainDialog";

        public TryAgainDialog(Window parent) : base()
        {
            InitializeComponent();
            inParent = parent;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ShowInTaskbar = false;
        }

        private void ButtonAbort_Click(object sender, RoutedEventArgs e)
        {
            // Declining the confirmation returns here with the dialog still open, so the user can
            // still choose Retry.
            if (!MMLibM.MessageBox.Show(this, Constants.abortTitle, Constants.abortMessage, true))
            {
                return;
            }

            // Set before Close so that code running after the dialog closes sees the abort; Retry
            // closes without it, leaving the flag as it was.
            Variables.configurationAborted = true;
            Close();
            return;
        }

        private void ButtonRetry_Click(object sender, RoutedEventArgs e)
        {
            Close();
            return;
        }
    }
}
