namespace RENLAREL.WPF.ViewModel
{
    /// <summary>
    /// Something that can be closed (the installer window).
    /// </summary>
    public interface IClose
    {
        /// <summary>
        /// Closes it.
        /// </summary>
        void Close();
    }
}
