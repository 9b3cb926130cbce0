// Stand-in for FluentScheduler (the package is not served): how each kind of schedule finds its run times.
using System;
using Cronos;

namespace FluentScheduler
{
    internal interface IRunCalculator
    {
        /// <summary>The first run, from the time the schedule starts; null for none.</summary>
        DateTime? First(DateTime now, bool utc);

        /// <summary>The run after <paramref name="last"/>; null for none.</summary>
        DateTime? Next(DateTime last, bool utc);
    }

    internal sealed class OnceCalculator : IRunCalculator
    {
        private readonly DateTime? time;

        public OnceCalculator(DateTime? time)
        {
            this.time = time;
        }

        public DateTime? First(DateTime now, bool utc) => this.time.HasValue && this.time.Value > now ? this.time.Value : now;

        public DateTime? Next(DateTime last, bool utc) => null;
    }

    internal sealed class IntervalCalculator : IRunCalculator
    {
        private readonly TimeSpan interval;

        public IntervalCalculator(TimeSpan interval)
        {
            this.interval = interval;
        }

        public DateTime? First(DateTime now, bool utc) => now + this.interval;

        public DateTime? Next(DateTime last, bool utc) => last + this.interval;
    }

    internal sealed class WeeklyCalculator : IRunCalculator
    {
        private readonly DateTime first;
        private readonly int weeks;
        private readonly TimeSpan? timeOfDay;

        public WeeklyCalculator(DateTime first, int weeks, TimeSpan? timeOfDay)
        {
            this.first = first;
            this.weeks = weeks;
            this.timeOfDay = timeOfDay;
        }

        public DateTime? First(DateTime now, bool utc) => this.first > now ? this.first : now;

        public DateTime? Next(DateTime last, bool utc)
        {
            var day = last.AddDays(7 * this.weeks);
            return this.timeOfDay.HasValue ? day.Date + this.timeOfDay.Value : day;
        }
    }

    internal sealed class CronCalculator : IRunCalculator
    {
        private readonly CronExpression expression;

        public CronCalculator(string cronExpression)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(cronExpression);
            this.expression = CronExpression.Parse(cronExpression, CronFormat.Standard);
        }

        public DateTime? First(DateTime now, bool utc) => this.Next(now, utc);

        public DateTime? Next(DateTime last, bool utc)
        {
            if (utc)
            {
                return this.expression.GetNextOccurrence(DateTime.SpecifyKind(last, DateTimeKind.Utc), TimeZoneInfo.Utc);
            }

            var next = this.expression.GetNextOccurrence(DateTime.SpecifyKind(last, DateTimeKind.Local).ToUniversalTime(), TimeZoneInfo.Local);
            return next?.ToLocalTime();
        }
    }
}
