/*
 * Shows modal WPF message boxes that have only an OK button and take the message text and the
 * window title.
 */
using System.Windows;

namespace MSSDUtils
{
    /// <summary>
    /// The program's message boxes.
    /// </summary>
    public static class cUtils
    {
        public static void ShowInfo(string sMsg, string sTitulo)
        {
            MessageBox.Show(sMsg, sTitulo, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Differs from ShowInfo only in showing the warning icon.
        /// </summary>
        public static void ShowWarning(string sMsg, string sTitulo)
        {
            MessageBox.Show(sMsg, sTitulo, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
