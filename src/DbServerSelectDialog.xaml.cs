using System.Windows;

namespace ObbeVel
{
    /// <summary>
    /// Interaction logic for DbServerSelectDialog.xaml
    /// Asks for the database server and the login of a custom configuration.
    /// </summary>

    public partial class DbServerSelectDialog : WindowBase
    {
        private Window inParent;
        private const string myName = "DbServerSelectDialog";

        public DbServerSelectDialog(Window parent) : base()
        {
            InitializeComponent();
            inParent = parent;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ShowInTaskbar = false;
            textServer.Text = Variables.databaseServer;
            textUserId.Text = Variables.databaseUserId;
            textServer.Focus();
        }

        private void ButtonAbort_Click(object sender, RoutedEventArgs e)
        {
            if (!MMLibM.MessageBox.Show(this, Constants.abortTitle, Constants.abortMessage, true))
            {
                return;
            }

            Variables.configurationAborted = true;
            Close();
        }

        private void ButtonOk_Click(object sender, RoutedEventArgs e)
        {
            // the server name is needed for the connection string; the dialog stays open without it
            if (textServer.Text.Trim() == "")
            {
                MMLibM.MessageBox.Show(this, "Please enter the database server name.");
                return;
            }

            Variables.databaseServer = textServer.Text.Trim();
            Variables.databaseUserId = textUserId.Text.Trim();
            Variables.databasePassword = passwordBox.Password;
            Close();
        }
    }
}
