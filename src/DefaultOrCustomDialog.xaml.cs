/*
 * A dialog that records the choice of default or custom database server in
 * Variables.customConfiguration and closes; Abort instead sets Variables.configurationAborted, but
 * only after the user confirms.
 */
using System.Windows;

namespace ObbeVel
{
    /// <summary>
    /// Interaction logic for DefaultOrCustomDialog.xaml
    /// Asks whether the configuration uses the default database server or a custom one.
    /// </summary>

    public partial class DefaultOrCustomDialog : WindowBase
    {
        private Window inParent;
        private const string myName = "DefaultOrCustomDialog";

        public DefaultOrCustomDialog(Window parent) : base()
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
            // Answering No to the confirmation returns early, leaving the dialog open and no flag
            // changed.
            if (!MMLibM.MessageBox.Show(this, Constants.abortTitle, Constants.abortMessage, true))
            {
                return;
            }

            Variables.configurationAborted = true;
            Close();
        }

        private void ButtonCustom_Click(object sender, RoutedEventArgs e)
        {
            // Neither choice button touches configurationAborted, so whatever value it already had
            // stands.
            Variables.customConfiguration = true;
            Close();
        }

        private void ButtonDefault_Click(object sender, RoutedEventArgs e)
        {
            Variables.customConfiguration = false;
            Close();
        }
    }
}
