namespace RENLAREL.Models.Hubs
{
    /// <summary>
    /// Client methods of the PDT hub: who has the same product data table open.
    /// </summary>
    public interface IPDTHub
    {
        /// <summary>
        /// A user opened the product data table; <paramref name="usernames"/> are all its users now.
        /// </summary>
        Task UserAddedToPDT(HashSet<string> usernames);

        /// <summary>
        /// A user left the product data table; <paramref name="usernames"/> are all its users now.
        /// </summary>
        Task UserRemovedFromPDT(HashSet<string> usernames);
    }
}
