// Stand-in for Microsoft.WindowsAPICodePack (not served on NuGet): the open dialog, handing the work
// to WPF's own Microsoft.Win32.OpenFolderDialog / OpenFileDialog.
namespace Microsoft.WindowsAPICodePack.Dialogs
{
    /// <summary>
    /// Lets the user pick a folder (<see cref="IsFolderPicker"/>) or a file.
    /// </summary>
    public class CommonOpenFileDialog
    {
        /// <summary>
        /// Gets or sets the folder the dialog opens in.
        /// </summary>
        public string InitialDirectory { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the dialog picks a folder instead of a file.
        /// </summary>
        public bool IsFolderPicker { get; set; }

        /// <summary>
        /// Gets the full path the user picked.
        /// </summary>
        public string FileName { get; private set; }

        /// <summary>
        /// Shows the dialog and waits until the user closes it.
        /// </summary>
        public CommonFileDialogResult ShowDialog()
        {
            bool? picked;
            if (IsFolderPicker)
            {
                var dialog = new Microsoft.Win32.OpenFolderDialog() { InitialDirectory = InitialDirectory };
                picked = dialog.ShowDialog();
                FileName = dialog.FolderName;
            }
            else
            {
                var dialog = new Microsoft.Win32.OpenFileDialog() { InitialDirectory = InitialDirectory };
                picked = dialog.ShowDialog();
                FileName = dialog.FileName;
            }

            return picked == true ? CommonFileDialogResult.Ok : CommonFileDialogResult.Cancel;
        }
    }
}
