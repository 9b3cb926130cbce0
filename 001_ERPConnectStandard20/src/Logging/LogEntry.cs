namespace Wellano.Logging
{
  using System;
  using System.Globalization;
  using Wellano.Common;

  /// <summary>
  /// The element to log.
  /// </summary>
  internal sealed class LogEntry
  {
    /// <summary>
    /// The always shared exception, to reduce CPU usage on error.
    /// </summary>
    private static readonly ArgumentException ParseException =
        new ArgumentException("Cannot parse entry", "entrySegment");

    /// <summary>
    /// Gets the instance when logging was started.
    /// </summary>
    public DateTime StartedAt
    {
        get;
        private set;
    }

    /// <summary>
    /// Gets the elapsed time after starting.
    /// </summary>
    public TimeSpan Elapsed
    {
        get;
        private set;
    }

    /// <summary>
    /// Gets the UTC timestamp of logging.
    /// </summary>
    public DateTime Timestamp
    {
        get
        {
            return this.StartedAt + this.Elapsed;
        }
    }

    /// <summary>
    /// Gets the log-level.
    /// </summary>
    public LogLevel Level
    {
        get;
        private set;
    }

    /// <summary>
    /// Gets the source of logging, if any.
    /// </summary>
    public string Source
    {
        get;
        private set;
    }

    /// <summary>
    /// Gets the message that has been logged and cannot be null.
    /// </summary>
    public string Message
    {
        get;
        private set;
    }

    /// <summary>
    /// For parsing.
    /// </summary>
    /// <param name="startedAt">Start time of log.</param>
    /// <param name="elapsed">Time passed after start.</param>
    /// <param name="level">Type of event.</param>
    /// <param name="source">Where message happened, maybe null.</param>
    /// <param name="message">The message, maybe empty.</param>
    private LogEntry(
        DateTime startedAt,
        TimeSpan elapsed,
        LogLevel level,
        ArraySegment<char>? source,
        ArraySegment<char>? message)
    {
      this.StartedAt = NormalizeStartedAt(startedAt);
      this.Elapsed = elapsed;
      this.Level = level;
      this.Source = source.HasValue ? new string(source.Value.Array, source.Value.Offset, source.Value.Count) : null;
      this.Message = message.HasValue ? new string(message.Value.Array, message.Value.Offset, message.Value.Count) : string.Empty;
    }

    /// <summary>
    /// For creating new instance.
    /// </summary>
    /// <param name="startedAt">Start time of log.</param>
    /// <param name="elapsed">Time passed after start.</param>
    /// <param name="level">Type of event.</param>
    /// <param name="source">Where message happened, maybe null.</param>
    /// <param name="message">The message, maybe empty.</param>
    private LogEntry(DateTime startedAt, TimeSpan elapsed, LogLevel level, string source, string message)
    {
      this.StartedAt = NormalizeStartedAt(startedAt);

      // drop ticks
      this.Elapsed = new TimeSpan(elapsed.Days, elapsed.Hours, elapsed.Minutes, elapsed.Seconds, elapsed.Milliseconds);

      this.Level = level;

      // prevent setting invalid value
      this.Source = string.IsNullOrEmpty(source) ? null : source.Replace(':', ' ');

      // prevent setting invalid value
      this.Message = string.IsNullOrEmpty(message) ? string.Empty : message.Replace('\x0A', ' ');
    }

    private static DateTime NormalizeStartedAt(DateTime value)
    {
      if (value.Kind != DateTimeKind.Utc)
      {
        value = value.ToUniversalTime();
      }

      // drop ticks & micro seconds
      return new DateTime(value.Year, value.Month, value.Day, value.Hour, value.Minute, value.Second, value.Millisecond, value.Kind);
    }

    /// <summary>
    /// For creating new instance.
    /// </summary>
    /// <param name="startedAt">Start time of log.</param>
    /// <param name="timestamp">Timestamp for entry.</param>
    /// <param name="level">Type of event.</param>
    /// <param name="source">Named source of event, maybe null.</param>
    /// <param name="message">The message, maybe empty.</param>
    /// <returns>A new instance.</returns>
    public static LogEntry New(
      DateTime startedAt,
      DateTime timestamp,
      LogLevel level,
      string source,
      string message)
    {
      DateTime utcStartedAt = startedAt.ToUniversalTime();
      TimeSpan elapsed = timestamp.ToUniversalTime() - utcStartedAt;
      return new LogEntry(utcStartedAt, elapsed, level, source, message);
    }

    /// <summary>
    /// Formats the log message.
    /// </summary>
    /// <returns>The formatted entry.</returns>
    public override string ToString()
    {
      var elapsed = this.Elapsed;
      int elapsedHours = checked((elapsed.Days * 24) + elapsed.Hours);
      if (99 < elapsedHours)
      {
        throw new InvalidOperationException("Max. 99h supported");
      }

      // 2 digits, no ticks
      return string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}: {3}", elapsed.ToIso8601Duration(), (char)this.Level, this.Source, this.Message);
    }

    /// <summary>
    /// Parses the string to the entry was read. It raises a exception if the date cannot be parsed.
    /// </summary>
    /// <param name="entrySegment">Entry to be parsed.</param>
    /// <param name="startedAt">Start time of log.</param>
    /// <returns>An instance.</returns>
    public static LogEntry Parse(ArraySegment<char> entrySegment, DateTime startedAt)
    {
      var charCount = entrySegment.Count;
      if (0 == charCount)
      {
        return null;
      }
      
      if (19 > charCount)
      {
        // Too less
        throw ParseException;
      }

      var offset = entrySegment.Offset;
      var characters = entrySegment.Array;

      if (('P' != characters[offset]) ||
          ('T' != characters[offset + 1]) ||
          !characters[offset + 2].IsAsciiDigit() ||
          !characters[offset + 3].IsAsciiDigit() ||
          ('H' != characters[offset + 4]) ||
          !characters[offset + 5].IsAsciiDigit() ||
          !characters[offset + 6].IsAsciiDigit() ||
          ('M' != characters[offset + 7]) ||
          !characters[offset + 8].IsAsciiDigit() ||
          !characters[offset + 9].IsAsciiDigit() ||
          ('.' != characters[offset + 10]) ||
          !characters[offset + 11].IsAsciiDigit() ||
          !characters[offset + 12].IsAsciiDigit() ||
          !characters[offset + 13].IsAsciiDigit() ||
          ('S' != characters[offset + 14]) ||
          (' ' != characters[offset + 15]) ||
          (' ' != characters[offset + 17]))
      {
        // period is always PTHHHMMMSS.fffS
        throw ParseException;
      }

      switch (characters[offset + 16])
      {
        case (char)LogLevel.Debug:
        case (char)LogLevel.Error:
        case (char)LogLevel.Info:
        case (char)LogLevel.Warning:
          // valid
          break;
        default:
          throw ParseException;
      }

      int sourceOffset = checked(offset + 18);
      int end = checked(offset + charCount);

      // find ':' ending the source
      int msgOffset = sourceOffset;
      while (end > msgOffset && ':' != characters[msgOffset])
      {
        msgOffset = checked(msgOffset + 1);
      }

      if (end == msgOffset)
      {
        throw ParseException;
      }

      if (' ' != characters[checked(msgOffset + 1)])
      {
        throw ParseException;
      }

      TimeSpan elapsed = checked(new TimeSpan(
              0,
              (characters[offset + 2].AsciiDigitToInt() * 10) + characters[offset + 3].AsciiDigitToInt(),
              (characters[offset + 5].AsciiDigitToInt() * 10) + characters[offset + 6].AsciiDigitToInt(),
              (characters[offset + 8].AsciiDigitToInt() * 10) + characters[offset + 9].AsciiDigitToInt(),
              (characters[offset + 11].AsciiDigitToInt() * 100) + (characters[offset + 12].AsciiDigitToInt() * 10) + characters[offset + 13].AsciiDigitToInt()));

      LogLevel level = (LogLevel)characters[offset + 16];

      int sourceLength = checked(msgOffset - sourceOffset);
      ArraySegment<char>? sourceSegment = 0 < sourceLength ? new ArraySegment<char>?(new ArraySegment<char>(characters, sourceOffset, sourceLength)) : null;

      msgOffset = checked(msgOffset + 2);
      int msgLength = checked(end - msgOffset);
      ArraySegment<char>? msgSegment = 0 < msgLength ? new ArraySegment<char>?(new ArraySegment<char>(characters, msgOffset, msgLength)) : null;

      return new LogEntry(startedAt, elapsed, level, sourceSegment, msgSegment);
    }
  }
}
