// Stand-in for Microsoft.WindowsAPICodePack (not served on NuGet): the result of a common file dialog.
namespace Microsoft.WindowsAPICodePack.Dialogs
{
    /// <summary>
    /// What the user did with the dialog.
    /// </summary>
    public enum CommonFileDialogResult
    {
        None = 0,
        Ok = 1,
        Cancel = 2
    }
}
