namespace RENLAREL.Exceptions
{
    /// <summary>
    /// Exception indicating that access to a resource is forbidden.
    /// This exception is thrown when the permissions are not sufficient to access the desired resource.
    /// </summary>
    public class ForbiddenAccessException : RenlarelException
    {
        /// <summary>
        /// Derives from RenlarelException, so handlers that catch that base type also catch this
        /// one.
        /// </summary>
        public ForbiddenAccessException()
            : base() { }

        public ForbiddenAccessException(string message)
            : base(message) { }

        public ForbiddenAccessException(string message, Exception inner)
            : base(message, inner) { }
    }
}
