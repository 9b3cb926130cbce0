/*
 * Turns an exception and its inner-exception chain into JSON by copying each message and stack
 * trace into ExceptionData records and serializing the result.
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
            var str = JsonSerializer.Serialize(AddException(exceptionData, ex));
            return str;
        }

        private static ExceptionData AddException(ExceptionData exceptionData, Exception ex)
        {
            exceptionData.Message = ex.Message;
            exceptionData.StackTrace = ex.StackTrace!;
            Exception? innerEx = ex.InnerException;

            // Walks the chain in a loop and appends every inner exception to the top record's flat
            // list, so an exception A with inner B whose own inner is C yields A with
            // InnerException [B, C], and the lists of B and C stay empty.
            while (innerEx != null)
            {
                var e = new ExceptionData()
                {
                    Message = innerEx.Message,
                    StackTrace = innerEx.StackTrace!
                };
                exceptionData.InnerException.Add(e);
                innerEx = innerEx.InnerException;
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
