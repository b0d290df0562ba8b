using System;
using System.Drawing;
using System.Windows.Forms;

namespace Altatix
{
    /// <summary>
    /// Handles to the main window's controls, set by Form1's constructor, and the local folders,
    /// set by Module1.CheckDirectories; Module1 reaches the UI and the files through them.
    /// </summary>
    internal static class F1
    {
        public static Label hStatus;
        public static ProgressBar hProgBar;
        public static TextBox hLogBox;
        public static TextBox hTbGreen;
        public static TextBox hTbRed;
        public static ListBox hNbListBox;
        public static SaveFileDialog hSavePresetsDlg;
        public static OpenFileDialog hOpenPresetsDlg;
        public static Button hRefreshbutton;
        public static Button hDisplayFileInfo;
        public static Cursor hCursor;
        public static Form1 hF1;
        public static Color MyDarkRed;
        public static Color MyDarkGreen;
        public static Color MyRed;
        public static Color MyGreen;
        public static string hProgrammingFilesDirectory;
        public static string hDocumentationDirectory;
        public static string hUserDirectory;
        public static string hLogFile;
    }
}
