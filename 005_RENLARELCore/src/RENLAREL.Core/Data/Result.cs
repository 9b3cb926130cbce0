/*
 * Carries an operation's outcome together with its data. The parameterless and message
 * constructors mark failure with default data, and only the data constructor marks success.
 */
namespace RENLAREL.Core.Data
{
    public class Result<T>
    {
        public Result()
        {
            Initialize(false, string.Empty, default);
        }

        public Result(string message)
        {
            Initialize(false, message, default);
        }

        /// <summary>
        /// For Result&lt;string&gt;, a plain string argument binds to the message constructor,
        /// because C# prefers the non-generic parameter, so it produces a failure.
        /// </summary>
        public Result(T data)
        {
            Initialize(true, string.Empty, data);
        }

        private void Initialize(bool success, string message, T data)
        {
            Success = success;
            Message = message;
            Data = data;
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public T Data { get; set; }
    }
}
