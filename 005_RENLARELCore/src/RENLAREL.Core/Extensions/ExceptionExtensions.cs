/*
 * Turns an exception into JSON holding its message and stack trace, plus a flat list of every
 * exception in its inner chain.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace RENLAREL.Core.Extensions
{
    public static class ExceptionExtensions
    {
        public static string ToJson(this Exception ex)
        {
            var exceptionData = new ExceptionData();
            return JsonSerializer.Serialize(AddException(exceptionData, ex));
        }
        private static ExceptionData AddException(ExceptionData exceptionData, Exception ex)
        {
            exceptionData.Message = ex.Message;
            // StackTrace is null for an exception that was never thrown, and it then overwrites
            // the empty default and serializes as null.
            exceptionData.StackTrace = ex.StackTrace;
            // Walks the chain iteratively and appends each inner exception to the top-level list
            // instead of nesting it. For example, A wrapping B wrapping C yields InnerException
            // [B, C], and B and C each have an empty list.
            for (var inner = ex.InnerException; inner != null; inner = inner.InnerException)
            {
                var data = new ExceptionData()
                {
                    Message = inner.Message,
                    StackTrace = inner.StackTrace
                };
                exceptionData.InnerException.Add(data);
            }
            return exceptionData;
        }
    }

    public class ExceptionData
    {
        public string Message { get; set; } = string.Empty;
        public string StackTrace { get; set; } = string.Empty;
        public List<ExceptionData> InnerException { get; set; } = new List<ExceptionData>();
    }
}
