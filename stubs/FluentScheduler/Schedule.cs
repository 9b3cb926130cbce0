// Stand-in for FluentScheduler's Schedule (the package is not served): runs a job on a real timer
// (a Task.Delay loop) at the times its RunSpecifier or cron expression gives, with only the members
// that RENLAREL calls. Cron expressions are handed to the Cronos package.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace FluentScheduler
{
    /// <summary>
    /// A job and the times it runs at.
    /// </summary>
    public class Schedule
    {
        // Task.Delay takes at most int.MaxValue milliseconds: longer waits are made of several delays.
        private static readonly TimeSpan MaxDelay = TimeSpan.FromDays(1);

        private readonly Func<Task> job;
        private readonly IRunCalculator calculator;
        private readonly object sync = new object();
        private CancellationTokenSource cancellation;
        private bool useUtc;

        public Schedule(Action job, Action<RunSpecifier> specifier)
            : this(ToAsync(job), specifier)
        {
        }

        public Schedule(Func<Task> job, Action<RunSpecifier> specifier)
        {
            ArgumentNullException.ThrowIfNull(job);
            ArgumentNullException.ThrowIfNull(specifier);
            var runSpecifier = new RunSpecifier();
            specifier(runSpecifier);
            this.job = job;
            this.calculator = runSpecifier.Calculator
                ?? throw new ArgumentException("The run specifier sets no time to run.", nameof(specifier));
        }

        public Schedule(Action job, string cronExpression)
            : this(ToAsync(job), cronExpression)
        {
        }

        public Schedule(Func<Task> job, string cronExpression)
        {
            ArgumentNullException.ThrowIfNull(job);
            this.job = job;
            this.calculator = new CronCalculator(cronExpression);
        }

        /// <summary>
        /// The next time the job runs (UTC after <see cref="UseUtc"/>, local time otherwise), or null when it runs no more or is stopped.
        /// </summary>
        public DateTime? NextRun { get; private set; }

        /// <summary>
        /// Reads and reports times in UTC instead of local time. Call it before <see cref="Start"/>.
        /// </summary>
        public void UseUtc()
        {
            this.useUtc = true;
        }

        public void Start()
        {
            lock (this.sync)
            {
                if (this.cancellation != null)
                {
                    return;
                }

                this.cancellation = new CancellationTokenSource();
                this.NextRun = this.calculator.First(this.Now, this.useUtc);
                var token = this.cancellation.Token;
                _ = Task.Run(() => this.RunLoop(token));
            }
        }

        public void Stop()
        {
            lock (this.sync)
            {
                this.cancellation?.Cancel();
                this.cancellation?.Dispose();
                this.cancellation = null;
                this.NextRun = null;
            }
        }

        private DateTime Now => this.useUtc ? DateTime.UtcNow : DateTime.Now;

        private async Task RunLoop(CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested && this.NextRun is DateTime due)
                {
                    TimeSpan wait;
                    while ((wait = due - this.Now) > TimeSpan.Zero)
                    {
                        await Task.Delay(wait < MaxDelay ? wait : MaxDelay, token);
                    }

                    // The next run is set before this one starts, so NextRun never shows a time passed.
                    lock (this.sync)
                    {
                        if (token.IsCancellationRequested)
                        {
                            return;
                        }

                        this.NextRun = this.Advance(due);
                    }

                    try
                    {
                        await this.job();
                    }
                    catch (Exception)
                    {
                        // As in FluentScheduler, a failing job does not end its schedule: the next run still comes.
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Stopped.
            }
        }

        private DateTime? Advance(DateTime last)
        {
            var now = this.Now;
            var next = this.calculator.Next(last, this.useUtc);

            // Runs missed while the job ran or the machine slept are skipped, not caught up.
            while (next.HasValue && next.Value <= now)
            {
                next = this.calculator.Next(next.Value, this.useUtc);
            }

            return next;
        }

        private static Func<Task> ToAsync(Action job)
        {
            ArgumentNullException.ThrowIfNull(job);
            return () =>
            {
                job();
                return Task.CompletedTask;
            };
        }
    }
}
