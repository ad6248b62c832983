using System.Windows;

namespace MMLibM
{
    /// <summary>
    /// The program's message boxes, over WPF's MessageBox.
    /// </summary>
    public static class MessageBox
    {
        public static bool Show(Window owner, string message)
        {
            return Show(owner, owner.Title, message, false);
        }

        /// <summary>
        /// True for Yes, or for OK when no Yes/No choice is asked.
        /// </summary>
        public static bool Show(Window owner, string title, string message, bool yesNo)
        {
            MessageBoxResult result = System.Windows.MessageBox.Show(owner, message, title,
                yesNo ? MessageBoxButton.YesNo : MessageBoxButton.OK,
                yesNo ? MessageBoxImage.Question : MessageBoxImage.Information);
            return result == MessageBoxResult.Yes || result == MessageBoxResult.OK;
        }
    }
}
