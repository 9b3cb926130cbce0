/*
 * A sealed exception that carries only a message.
 */
using System;

namespace Wellano.Xml
{
    internal sealed class SlimXmlException : Exception
    {
        public SlimXmlException(string message) : base(message)
        {
        }
    }
}
