/*
 * A success-or-failure result without data: no message means success, and a message means failure.
 */
namespace RENLAREL.Core.Data
{
    public class Status
    {
        public Status()
        {
            Initialize(true, string.Empty);
        }

        /// <summary>
        /// Even an empty message yields failure.
        /// </summary>
        public Status(string message)
        {
            Initialize(false, message);
        }

        void Initialize(bool success, string message)
        {
            Success = success;
            Message = message;
        }

        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
    }
}
