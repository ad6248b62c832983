using System.Windows;

namespace ObbeVel
{
    /// <summary>
    /// Interaction logic for BackoutOrKeep.xaml
    /// Asks, after an abort, whether the installation is backed out or kept.
    /// </summary>

    public partial class BackoutOrKeep : WindowBase
    {
        private Window inParent;
        private const string myName = "BackoutOrKeep";

        public BackoutOrKeep(Window parent) : base()
        {
            InitializeComponent();
            inParent = parent;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ShowInTaskbar = false;
        }

        private void ButtonBackout_Click(object sender, RoutedEventArgs e)
        {
            Variables.configurationBackout = true;
            Close();
        }

        private void ButtonKeep_Click(object sender, RoutedEventArgs e)
        {
            Variables.configurationBackout = false;
            Close();
        }
    }
}
