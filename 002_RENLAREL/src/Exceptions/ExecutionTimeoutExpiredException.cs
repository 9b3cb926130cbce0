using System.Runtime.ExceptionServices;

namespace RENLAREL.Exceptions
{
    /// <summary>
	/// Contains an extension method to check the exceptional message of an ExecutionTimeout and rethrow the
	/// exception if such an error occurred.
    /// It provides a static method, <see cref="RethrowIfExecutionTimeoutExpired"/>, which is used to rethrow an
    /// exception if it is an execution timeout.
    /// </summary>
    public static class ExecutionTimeoutExpiredException
    {
        /// <summary>
        /// This method checks if the exception message contains "Execution Timeout Expired." and if so, it rethrows the exception.
        /// This is necessary, because if this exception occur on a RecurringJob, we want it to be visible on the Job specific Logfile.
        /// </summary>
        /// <param name="ex">The exception to check.</param>
        /// <exception cref="Exception">Rethrown when the exception message contains "Execution Timeout Expired.".</exception>
        public static void RethrowIfExecutionTimeoutExpired(Exception ex)
        {
            // Matching is on the message text and ignores case. A null exception or any other
            // message returns without throwing, so the caller carries on with its own handling.
            if (ex != null && ex.Message.Contains("Execution Timeout Expired.", StringComparison.OrdinalIgnoreCase))
            {
                // Capture().Throw() keeps the original stack trace instead of starting a new one
                // here.
                ExceptionDispatchInfo.Capture(ex).Throw();
            }
        }
    }
}
