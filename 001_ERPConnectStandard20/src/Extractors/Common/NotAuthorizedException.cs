using System;

namespace Wellano.Extractors.Common
{
    internal sealed class NotAuthorizedException : Exception
    {
        public NotAuthorizedException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
