/*
 * Defines an internal exception for JSON errors; each constructor passes any message and inner
 * exception straight to Exception.
 */
namespace Wellano.Json
{
  using System;

  /// <summary>
  /// A Exception in JSON.
  /// </summary>
  internal class JsonException : Exception
  {
    #region Constructor

    public JsonException()
    {
    }

    public JsonException(string message) : base(message)
    {
    }

    public JsonException(string message, Exception innerException) : base(message, innerException)
    {
    }

    #endregion
  }
}
