namespace RENLAREL.CA.Data
{
    /// <summary>
    /// Unlike Result, the parameterless constructor means success; passing any message, even an
    /// empty one, means failure.
    /// </summary>
    public class Status
    {
        public Status()
        {
            Initialize(true, string.Empty);
        }

        public Status(string message)
        {
            Initialize(false, message);
        }

        private void Initialize(bool success, string message)
        {
            this.Success = success;
            this.Message = message;
        }

        // indicates whether something was successful or not
        public bool Success { get; set; }

        // full error message in case something failed
        public string Message { get; set; }
    }
}
