// Stand-in for FluentScheduler's fluent run specifiers (the package is not served): Now, Every(n).Minutes/Hours,
// OnceAt(time) and OnceAt(time).AndEvery(n).Weeks().At(hour, minute), only what RENLAREL calls.
using System;

namespace FluentScheduler
{
    /// <summary>
    /// Gives the times a <see cref="Schedule"/> runs at. Times are UTC after <see cref="Schedule.UseUtc"/>, local otherwise.
    /// </summary>
    public class RunSpecifier
    {
        internal IRunCalculator Calculator { get; set; }

        /// <summary>
        /// Runs once, as soon as the schedule starts.
        /// </summary>
        public void Now()
        {
            this.Calculator = new OnceCalculator(null);
        }

        /// <summary>
        /// Runs every <paramref name="interval"/> units, the first time one interval after the schedule starts.
        /// </summary>
        public PeriodSpecifier Every(int interval)
        {
            return new PeriodSpecifier(this, interval);
        }

        /// <summary>
        /// Runs once at <paramref name="time"/> (at once if it has passed).
        /// </summary>
        public OnceSpecifier OnceAt(DateTime time)
        {
            this.Calculator = new OnceCalculator(time);
            return new OnceSpecifier(this, time);
        }
    }

    /// <summary>
    /// The unit of <see cref="RunSpecifier.Every"/>.
    /// </summary>
    public class PeriodSpecifier
    {
        private readonly RunSpecifier specifier;
        private readonly int interval;

        internal PeriodSpecifier(RunSpecifier specifier, int interval)
        {
            if (interval <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(interval), interval, "The interval must be positive.");
            }

            this.specifier = specifier;
            this.interval = interval;
        }

        public void Minutes()
        {
            this.specifier.Calculator = new IntervalCalculator(TimeSpan.FromMinutes(this.interval));
        }

        public void Hours()
        {
            this.specifier.Calculator = new IntervalCalculator(TimeSpan.FromHours(this.interval));
        }
    }

    /// <summary>
    /// What may follow <see cref="RunSpecifier.OnceAt"/>.
    /// </summary>
    public class OnceSpecifier
    {
        private readonly RunSpecifier specifier;
        private readonly DateTime first;

        internal OnceSpecifier(RunSpecifier specifier, DateTime first)
        {
            this.specifier = specifier;
            this.first = first;
        }

        /// <summary>
        /// After the first run, runs again every <paramref name="interval"/> units.
        /// </summary>
        public RepeatSpecifier AndEvery(int interval)
        {
            if (interval <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(interval), interval, "The interval must be positive.");
            }

            return new RepeatSpecifier(this.specifier, this.first, interval);
        }
    }

    /// <summary>
    /// The unit of <see cref="OnceSpecifier.AndEvery"/>.
    /// </summary>
    public class RepeatSpecifier
    {
        private readonly RunSpecifier specifier;
        private readonly DateTime first;
        private readonly int interval;

        internal RepeatSpecifier(RunSpecifier specifier, DateTime first, int interval)
        {
            this.specifier = specifier;
            this.first = first;
            this.interval = interval;
        }

        public TimeOfDaySpecifier Weeks()
        {
            this.specifier.Calculator = new WeeklyCalculator(this.first, this.interval, null);
            return new TimeOfDaySpecifier(this.specifier, this.first, this.interval);
        }
    }

    /// <summary>
    /// The time of day of the repeated runs.
    /// </summary>
    public class TimeOfDaySpecifier
    {
        private readonly RunSpecifier specifier;
        private readonly DateTime first;
        private readonly int weeks;

        internal TimeOfDaySpecifier(RunSpecifier specifier, DateTime first, int weeks)
        {
            this.specifier = specifier;
            this.first = first;
            this.weeks = weeks;
        }

        public void At(int hour, int minute)
        {
            this.specifier.Calculator = new WeeklyCalculator(this.first, this.weeks, new TimeSpan(hour, minute, 0));
        }
    }
}
