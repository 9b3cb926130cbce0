/*
 * Base for the application's own exceptions; each constructor only passes message and inner
 * exception on to Exception.
 */
namespace RENLAREL.Exceptions;

#pragma warning disable CS1591
public class RenlarelException : Exception
{
    public RenlarelException()
            : base() { }

    public RenlarelException(string message)
            : base(message) { }

    public RenlarelException(string message, Exception inner)
            : base(message, inner) { }
}
