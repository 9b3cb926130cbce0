namespace RENLAREL.CA.Data
{
    public class Result<T>
    {
        /// <summary>
        /// The parameterless and message constructors both mean failure; only passing data marks
        /// success, even when that data is null.
        /// </summary>
        public Result()
        {
            Initialize(false, string.Empty, default(T));
        }

        public Result(string message)
        {
            Initialize(false, message, default(T));
        }

        public Result(T data)
        {
            Initialize(true, string.Empty, data);
        }

        private void Initialize(bool success, string message, T data)
        {
            this.Success = success;
            this.Message = message;
            this.Data = data;
        }

        // indicates whether something was successful or not
        public bool Success { get; set; }

        // full error message in case something failed
        public string Message { get; set; }

        // anything you want
        public T Data { get; set; }
    }
}
