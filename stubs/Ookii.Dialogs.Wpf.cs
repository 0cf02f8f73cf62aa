// Stand-in for Ookii.Dialogs.Wpf (not served here): the three dialogs the app calls, handing on to
// WPF's own Microsoft.Win32 dialogs.
namespace Ookii.Dialogs.Wpf
{
    /// <summary>
    /// Each dialog copies its settings into the matching Microsoft.Win32 dialog, shows it and
    /// copies the chosen path back into FileName or SelectedPath.
    /// </summary>
    public class VistaOpenFileDialog
    {
        public string Title { get; set; } = string.Empty;
        public string Filter { get; set; } = string.Empty;
        public string DefaultExt { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public bool Multiselect { get; set; }

        public bool? ShowDialog()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = Title, Filter = Filter, DefaultExt = DefaultExt, FileName = FileName, Multiselect = Multiselect
            };
            var result = dialog.ShowDialog();
            FileName = dialog.FileName;
            return result;
        }
    }

    public class VistaSaveFileDialog
    {
        public string Title { get; set; } = string.Empty;
        public string Filter { get; set; } = string.Empty;
        public string DefaultExt { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public bool AddExtension { get; set; } = true;
        public bool OverwritePrompt { get; set; } = true;

        public bool? ShowDialog()
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = Title, Filter = Filter, DefaultExt = DefaultExt, FileName = FileName,
                AddExtension = AddExtension, OverwritePrompt = OverwritePrompt
            };
            var result = dialog.ShowDialog();
            FileName = dialog.FileName;
            return result;
        }
    }

    public class VistaFolderBrowserDialog
    {
        public string Description { get; set; } = string.Empty;
        public bool UseDescriptionForTitle { get; set; }
        public bool ShowNewFolderButton { get; set; } = true;
        public string SelectedPath { get; set; } = string.Empty;

        public bool? ShowDialog()
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog
            {
                Title = UseDescriptionForTitle ? Description : string.Empty,
                InitialDirectory = SelectedPath
            };
            var result = dialog.ShowDialog();
            SelectedPath = dialog.FolderName;
            return result;
        }
    }
}
