using System.Windows;

namespace MMLibM
{
    public static class Display
    {
        /// <summary>
        /// Makes parent the dialog's owner and places the dialog centred over it; a dialog that
        /// sizes to its content has no size yet and is centred by its owner when shown.
        /// </summary>
        public static void CenterDialogCoordinates(Window parent, Window dialog)
        {
            dialog.Owner = parent;
            if (double.IsNaN(dialog.Width) || double.IsNaN(dialog.Height))
            {
                dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                return;
            }

            dialog.WindowStartupLocation = WindowStartupLocation.Manual;
            dialog.Left = parent.Left + (parent.ActualWidth - dialog.Width) / 2;
            dialog.Top = parent.Top + (parent.ActualHeight - dialog.Height) / 2;
        }
    }
}
