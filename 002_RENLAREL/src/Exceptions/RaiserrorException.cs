using RENLAREL.Models.Controllers;

namespace RENLAREL.Exceptions
{
    /// <summary>
    /// Exception for raise error command.
    /// </summary>
    public class RaiserrorException : RenlarelException
    {
        /// <summary>
        /// Gets the SQL messages associated with the exception.
        /// </summary>
        public IReadOnlyCollection<RenlarelMessage> SqlMessages { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="RaiserrorException"/> class.
        /// </summary>
        public RaiserrorException() : base() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="RaiserrorException"/> class with a specified error message.
        /// </summary>
        /// <param name="message">The error message.</param>
        public RaiserrorException(string message) : base(message) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="RaiserrorException"/> class with a specified error message and inner exception.
        /// </summary>
        /// <param name="message">The error message.</param>
        /// <param name="inner">The inner exception.</param>
        public RaiserrorException(string message, Exception inner) : base(message, inner) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="RaiserrorException"/> class with a specified error message and collection of SQL messages.
        /// </summary>
        /// <param name="message">The error message.</param>
        /// <param name="sqlMessages">The collection of SQL messages.</param>
        public RaiserrorException(string message, IReadOnlyCollection<RenlarelMessage> sqlMessages) : base(message)
        {
            // Only this constructor sets SqlMessages; instances built by the other constructors
            // carry null there. The collection passed in is stored as given.
            SqlMessages = sqlMessages;
        }
    }
}
