/*
 * Contract for an extraction that can be serialized to JSON and deep-copied, exposes its encrypted
 * column names, and creates result columns, an extractor or a preview over a connection.
 */
using System.Collections.Generic;
using ERPConnect;
using Wellano.Json;
using Wellano.Logging;

namespace Wellano.Extractors.Common
{
	interface IExtractionDefinition : IJsonSerializable, IDeepCopyable
	{
		string TechnicalName { get; }
		string Description { get; }
		HashSet<string> EncryptedColumns { get; set; }

		IEnumerable<ResultColumn> NewResultColumns(ColumnNameConverter columnNameConverter);
		IExtractor NewExtractor(R3Connection connection);
		IResultTable RunPreview(R3Connection connection, LoggerBase loggerBase);
	}
}
