namespace RENLAREL.Extensions
{
    /// <summary>
	/// <see cref="ExceptionExtensions"/> is a extension class for <see cref="Exception"/> objects.
    /// It provides methods for working with exceptions, such as getting the full message of an exception.
    /// </summary>
    public static class ExceptionExtensions
    {
        /// <summary>
        /// Gets the full message of an exception, including any inner exceptions.
        /// </summary>
        /// <param name="ex">The exception.</param>
        /// <returns>The full message of the exception.</returns>
        public static string GetFullMessage(this Exception ex)
        {
            // Recurses down the InnerException chain, outermost message first. Example: outer "A"
            // wrapping inner "B" gives "A", a space, a newline, then "B".
            return (ex.InnerException != null)
                ? $"{ex.Message} \n{GetFullMessage(ex.InnerException)}"
                : ex.Message ?? "";
        }
    }
}
