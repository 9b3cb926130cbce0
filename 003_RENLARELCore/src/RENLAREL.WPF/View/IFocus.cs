namespace RENLAREL.WPF.View
{
    /// <summary>
    /// A page that puts the keyboard focus on its first input.
    /// </summary>
    public interface IFocus
    {
        /// <summary>
        /// Focuses the page's default element.
        /// </summary>
        void SetDefaultFocus();
    }
}
