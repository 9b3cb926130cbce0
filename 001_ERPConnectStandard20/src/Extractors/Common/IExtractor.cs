using System;
using System.Threading;
using Wellano.Logging;

namespace Wellano.Extractors.Common
{
	/// <summary>
	/// Extraction that hands its results block by block to a processResult callback.
	/// </summary>
	interface IExtractor
	{
		/// <remarks>
		/// Will runs until the end of the data without pause.
		/// </remarks>
		void Run(Action<IResultTable> processResult, LoggerBase logger);

		/// <summary>
		/// Asynchronous execution of Run(Action, LoggerBase).
		/// </summary>
		/// <remarks>
		/// Will stop after the result block on which processResult wants to wait.
		/// Do not forget to call Finish(), too.
		/// </remarks>
		void Run(Action<IResultTable> processResult, LoggerBase logger, CancellationToken cancellationToken);

		/// <summary>
		/// Call this after either Run overload returns, passing whether the run succeeded.
		/// </summary>
		void Finish(bool success, LoggerBase logger);
	}
}
