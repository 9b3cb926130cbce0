using System.Windows.Input;

namespace RENLAREL.WPF.ViewModel
{
    /// <summary>
    /// The busy overlay shown above the wizard pages while work runs.
    /// </summary>
    public interface IBusyViewModel
    {
        /// <summary>
        /// Gets or sets a value indicating whether the overlay is shown.
        /// </summary>
        bool IsBusy { get; set; }

        /// <summary>
        /// Gets or sets the message shown on the overlay.
        /// </summary>
        string Message { get; set; }

        /// <summary>
        /// Gets or sets the command that cancels the running work.
        /// </summary>
        ICommand CancelCmd { get; set; }
    }
}
