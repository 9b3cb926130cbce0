/*
 * Base for extractors that run against an R3Connection with a typed definition. The public Run
 * overloads check for cancellation, store the logger for the run and call the subclass's Run. The
 * public Finish sets the logger, calls the subclass hook, and clears the logger again even if the
 * hook throws. Log does nothing while no logger is set.
 */
using System;
using System.Threading;
using ERPConnect;
using Wellano.Logging;

namespace Wellano.Extractors.Common
{
    internal abstract class ExtractorBase<T> : IExtractor where T : class, IExtractionDefinition
    {
        protected LoggerBase RunLogger { get; private set; }

        protected R3Connection Connection { get; }

        protected T Definition { get; }

        protected abstract string LogSource { get; }

        /// <summary>
        /// The multiplier is 2 on Unicode connections and 1 otherwise.
        /// </summary>
        protected int LengthFactor => Connection.IsUnicode ? 2 : 1;

        protected ExtractorBase(R3Connection connection, T definition)
        {
            Connection = connection ?? throw new ArgumentNullException(nameof(connection));
            Definition = definition ?? throw new ArgumentNullException(nameof(definition));
        }

        /// <summary>
        /// Interpolated values are formatted with the invariant culture.
        /// </summary>
        protected void Log(LogLevel level, FormattableString message) => RunLogger?.Log(LogSource, level, FormattableString.Invariant(message));

        protected abstract void Run(Action<IResultTable> processResult, CancellationToken cancellationToken);
        
        public void Run(Action<IResultTable> processResult, LoggerBase logger) => Run(processResult, logger, CancellationToken.None);

        public void Run(Action<IResultTable> processResult, LoggerBase logger, CancellationToken cancellationToken)
        {
            // A token that is already cancelled throws before the logger is replaced.
            cancellationToken.ThrowIfCancellationRequested();

            // RunLogger stays set after Run returns; only Finish clears it.
            RunLogger = logger;
            Run(processResult, cancellationToken);
        }

        protected virtual void Finish(bool success)
        {
        }

        public void Finish(bool success, LoggerBase logger)
        {
            RunLogger = logger;
            
            try
            {
                Finish(success);
            }
            finally
            {
                RunLogger = null;
            }
        }
    }
}
