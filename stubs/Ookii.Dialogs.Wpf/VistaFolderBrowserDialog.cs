// Stand-in for Ookii.Dialogs.Wpf, which no package registry here serves. Only what the program
// calls is written; the folder dialog hands on to WPF's own Microsoft.Win32.OpenFolderDialog.
using System.Windows;
using Microsoft.Win32;

namespace Ookii.Dialogs.Wpf
{
    /// <summary>
    /// Folder picker. Description is shown as the dialog's title when UseDescriptionForTitle is
    /// set; SelectedPath holds the folder chosen once ShowDialog returns true.
    /// </summary>
    public class VistaFolderBrowserDialog
    {
        public string Description { get; set; } = "";

        public bool UseDescriptionForTitle { get; set; }

        public string SelectedPath { get; set; } = "";

        public bool? ShowDialog(Window owner)
        {
            OpenFolderDialog dialog = new OpenFolderDialog();
            if (UseDescriptionForTitle && !string.IsNullOrEmpty(Description))
            {
                dialog.Title = Description;
            }
            bool? result = dialog.ShowDialog(owner);
            if (result == true)
            {
                SelectedPath = dialog.FolderName;
            }
            return result;
        }
    }
}
