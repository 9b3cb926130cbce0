namespace Wellano.Logging
{
  using System;
  using System.Collections.Generic;
  using System.Globalization;

  /// <summary>
  /// The base of logging.
  /// </summary>
  internal abstract class LoggerBase
  {
    /// <summary>
    /// Common known separators between different OS.
    /// </summary>
    protected static readonly string[] LineSeparators = { "\x0D\x0A", "\x0A" };

    /// <summary>
    /// The lock object.
    /// </summary>
    private readonly object appendLock = new object();

    /// <summary>
    /// A value indicating whether the logger has been started.
    /// </summary>
    private bool hasBeenStarted;

    /// <summary>
    /// Gets the instance when logging was started.
    /// </summary>
    public DateTime UtcStartedAt
    {
      // Always holds a Kind of Utc floored to whole milliseconds once Start has run.
      get;
      protected set;
    }

    /// <summary>
    /// Appends an entry that has been validated yet.
    /// </summary>
    /// <param name="entry">The entry to be appended.</param>
    protected internal abstract void AppendUnchecked(LogEntry entry);

    /// <summary>
    /// Floors the UTC value to whole milliseconds, to get a sortable log format.
    /// </summary>
    /// <param name="utc">UTC date-time to floor.</param>
    /// <returns>The processed value.</returns>
    public static DateTime MillisecondsFloorUtc(DateTime utc)
    {
      // Unspecified and local values are rejected rather than converted, so callers convert first.
      if (DateTimeKind.Utc != utc.Kind)
      {
        throw new ArgumentOutOfRangeException(nameof(utc), "DateTimeKind.Utc required for calculation");
      }

      // Integer division drops sub-millisecond ticks, e.g. 10,005 ticks become 10,000
      // (TicksPerMillisecond is 10,000).
      return new DateTime(checked(TimeSpan.TicksPerMillisecond * (utc.Ticks / TimeSpan.TicksPerMillisecond)), DateTimeKind.Utc);
    }

    /// <summary>
    /// Starts logging.
    /// </summary>
    /// <param name="startedAt">The point in time that logging will be measured from, a time stamp.</param>
    public virtual void Start(DateTime startedAt)
    {
      // ToUniversalTime treats an Unspecified value as local time.
      var utcStartedAt = startedAt.ToUniversalTime();

      // prevent calculating problems later
      this.UtcStartedAt = MillisecondsFloorUtc(utcStartedAt);

      // Set last, so NewEntry never sees the flag without a floored start time.
      this.hasBeenStarted = true;
    }

    /// <summary>
    /// Creates new entry.
    /// </summary>
    /// <param name="utcTimestamp">UTC timestamp of this entry.</param>
    /// <param name="level">The type of this entry.</param>
    /// <param name="source">The source of this entry.</param>
    /// <param name="message">The message.</param>
    /// <returns>The instance.</returns>
    protected virtual LogEntry NewEntry(DateTime utcTimestamp, LogLevel level, string source, string message)
    {
      // Creating an entry before Start throws, even from inside Log while its lock is held.
      if (!this.hasBeenStarted)
      {
        throw new InvalidOperationException("Logger hasn't been started yet'");
      }

      return LogEntry.New(this.UtcStartedAt, utcTimestamp, level, source, message);
    }

    /// <summary>
    /// Splits the message into valid entries.
    /// </summary>
    /// <param name="utcTimestamp">UTC timestamp of this entry.</param>
    /// <param name="level">The type of this entry.</param>
    /// <param name="source">The source of this entry.</param>
    /// <param name="message">The message.</param>
    /// <returns>Valid entries.</returns>
    protected IEnumerable<LogEntry> SplitMessage(string source, string message, DateTime utcTimestamp, LogLevel level)
    {
      // Null or empty yields no entries at all.
      if (string.IsNullOrEmpty(message))
      {
        yield break;
      }

      // Compatible to .NET New-Line manager
      var messageLines = message.Split(LineSeparators, StringSplitOptions.RemoveEmptyEntries);
      // "\r\n" is listed before "\n" so a CRLF pair is split as one separator and no stray '\r' is
      // left on a line. Blank lines are dropped, so "a\r\n\r\nb" yields two entries, and a message
      // of only newlines yields none. A lone '\r' does not split.
      var linesCount = messageLines.Length;
      for (int i = 0; linesCount > i; i = checked(i + 1))
      {
        // Every line of one message shares the same timestamp.
        yield return this.NewEntry(utcTimestamp, level, source, messageLines[i]);
      }
    }

    /// <summary>
    /// Logs a message.
    /// </summary>
    /// <param name="timestamp">The timestamp of this log entry.</param>
    /// <param name="source">The source of this entry.</param>
    /// <param name="level">The type of this entry.</param>
    /// <param name="message">The message.</param>
    /// <param name="args">Optional. Arguments for string format.</param>
    public void Log(DateTime timestamp, string source, LogLevel level, string message, params object[] args)
    {
      if (string.IsNullOrEmpty(message))
      {
        return;
      }

      // Formatting happens only when arguments are given, so a message containing braces but no
      // arguments is logged as is instead of failing in string.Format.
      if (null != args && 0 < args.Length)
      {
        message = string.Format(CultureInfo.CurrentCulture, message, args);
      }

      // The lock keeps the lines of one message contiguous when several threads log at once. The
      // split is lazy and is enumerated inside the lock.
      lock (this.appendLock)
      {
        var utcTimestamp = timestamp.ToUniversalTime();
        foreach (var entry in this.SplitMessage(source, message, utcTimestamp, level))
        {
          this.AppendUnchecked(entry);
        }
      }
    }

    /// <summary>
    /// Logs a message.
    /// </summary>
    /// <param name="source">The source of this entry.</param>
    /// <param name="level">The type of this entry.</param>
    /// <param name="message">The message.</param>
    /// <param name="args">Optional. Arguments for string format.</param>
    public void Log(string source, LogLevel level, string message, params object[] args)
    {
      this.Log(DateTime.UtcNow, source, level, message, args);
    }

    /// <summary>
    /// Logs an exception.
    /// </summary>
    /// <param name="source">The source of this entry.</param>
    /// <param name="exception">The exception.</param>
    /// <param name="message">Optional message.</param>
    /// <param name="args">Optional. Arguments for string format.</param>
    public void Log(string source, Exception exception, string message, params object[] args)
    {
      if (null == exception)
      {
        throw new ArgumentNullException(nameof(exception));
      }

      // Without a message the arguments are ignored and the exception type name becomes the Error
      // header.
      bool isHeaderExcluded = string.IsNullOrEmpty(message);

      if (!isHeaderExcluded && null != args && 0 < args.Length)
      {
        message = string.Format(CultureInfo.CurrentCulture, message, args);
      }

      lock (this.appendLock)
      {
        var utcNow = DateTime.UtcNow;

        // always log type
        if (isHeaderExcluded)
        {
          this.AppendUnchecked(this.NewEntry(utcNow, LogLevel.Error, source, exception.GetType().FullName));
        }
        else
        {
          // may be multiple, by new line
          foreach (var entry in this.SplitMessage(source, message, utcNow, LogLevel.Error))
          {
            this.AppendUnchecked(entry);
          }
        }

        // The full exception text follows the header at Debug level with the same timestamp.
        foreach (var entry in this.SplitMessage(source, exception.ToString(), utcNow, LogLevel.Debug))
        {
          this.AppendUnchecked(entry);
        }
      }
    }
  }
}
