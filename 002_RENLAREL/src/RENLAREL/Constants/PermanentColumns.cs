namespace RENLAREL.Constants
{
    /// <summary>
    /// Columns that RENLAREL adds to every integration table it creates.
    /// </summary>
    public static class PermanentColumns
    {
        /// <summary>
        /// Identity column that numbers the imported rows.
        /// </summary>
        public const string RowKey = "RowKey";
    }
}
