/*
 * Starts the app with the main window, in German when the UI language is German and in English
 * otherwise.
 */
using System;
using System.Globalization;
using System.Windows.Forms;

namespace GhostSplitAlpha
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName != "de"));
        }
    }
}
