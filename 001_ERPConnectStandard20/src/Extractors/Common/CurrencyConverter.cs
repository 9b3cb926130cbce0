/*
 * Scales amounts per currency. It reads each currency's decimal count from the SAP table TCURX and
 * treats two decimals as the baseline. Create builds the per-field maps (which fields to convert,
 * and where each one's currency key field is) and then loads the factor map over the connection.
 * WrapResult later passes this instance and those maps to a CurrencyConversionResult, which calls
 * Convert for each value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ERPConnect;
using ERPConnect.Utils;
using Wellano.Common;
using Wellano.Logging;

namespace Wellano.Extractors.Common
{
    internal sealed class CurrencyConverter
    {
        /// <summary>
        /// Keyed by currency key. Item1 true means multiply by Item2; false means divide by it.
        /// </summary>
        private readonly Dictionary<string, Tuple<bool, long>> currencyFactorMap;
        private readonly bool[] conversionEnabledMap;
        private readonly int[] referenceFieldIndexMap;

        public CurrencyConverter(Dictionary<string, Tuple<bool, long>> currencyFactorMap, bool[] conversionEnabledMap, int[] referenceFieldIndexMap)
        {
            this.currencyFactorMap = currencyFactorMap;
            this.conversionEnabledMap = conversionEnabledMap;
            this.referenceFieldIndexMap = referenceFieldIndexMap;
        }
        
        private static void Log(LoggerBase logger, LogLevel level, string message) => logger?.Log("Currency Converter", level, message);

        public decimal Convert(decimal value, string key)
        {
            // Keys that are not in the map return the value unchanged. This includes two-decimal
            // currencies, which are skipped when the map is built. A null key makes ContainsKey
            // throw ArgumentNullException.
            if (!currencyFactorMap.ContainsKey(key))
            {
                return value;
            }
            
            Tuple<bool, long> factor = currencyFactorMap[key];

            if (factor.Item1)
            {
                // A currency with 0 decimals gets (true, 100), so 12.34 becomes 1234. One with 3
                // decimals gets (false, 10), so 12.345 becomes 1.2345.
                return value * factor.Item2;
            }

            return value / factor.Item2;
        }
        
        private static Dictionary<string, Tuple<bool, long>> CreateFactorMapFromConnection(R3Connection connection, LoggerBase logger)
        {
            Log(logger, LogLevel.Debug, "Retrieving SAP currency information");

            // Only CURRKEY and CURRDEC are requested from TCURX.
            ReadTable tableCurrencyFactors = new ReadTable(connection) { TableName = "TCURX" };
            
            tableCurrencyFactors.AddField("CURRKEY");
            tableCurrencyFactors.AddField("CURRDEC");
            tableCurrencyFactors.Run();

            // Capacity is set to the row count; Dictionary.Add throws if a currency key appears
            // twice.
            Dictionary<string, Tuple<bool, long>> dictionary = new Dictionary<string, Tuple<bool, long>>(tableCurrencyFactors.Result.Rows.Count);
            
            foreach (System.Data.DataRow row in tableCurrencyFactors.Result.Rows)
            {
                string invariantKey = (string) row["CURRKEY"];
                int decimalPosition = AbapString.ParseUnsignedInteger((string) row["CURRDEC"]);
                
                if (decimalPosition >= 0)
                {
                    // Two decimals is the baseline, so these rows are left out and their values
                    // pass through Convert unchanged.
                    if (decimalPosition == 2)
                    {
                        continue;
                    }
                }
                else
                {
                    // Since decimal position is an unsigned byte we should never get a value less than zero
                    throw new InvalidDataException("Cannot have negative decimals count");
                }

                // CURRDEC 0 gives exponent 2 and factor 100. CURRDEC 4 also gives factor 100, but
                // it is used for division.
                int exponent = Math.Abs(2 - decimalPosition);
                long factor = (long) Math.Pow(10, exponent);
                
                // Multiplies for currencies with fewer than two decimals and divides for those
                // with more.
                dictionary.Add(invariantKey, new Tuple<bool, long>(2 > decimalPosition, factor));
            }

            return dictionary;
        }

        public static CurrencyConverter Create<T>(R3Connection connection, IList<T> fields, Predicate<T> shouldConvert, Func<T, int?> getCurrencyKeyFieldIndex, LoggerBase logger) where T : IReferencedField
        {
            // For each of our fields, find and store the index of the currency key field if the field should be converted 
            bool[] conversionEnabledMap = new bool[fields.Count];
            int[] referenceFieldMap = new int[fields.Count];
            
            for (int fieldIndex = 0; fieldIndex < fields.Count; fieldIndex++)
            {
                T field = fields[fieldIndex];
                
                // Fields that are not converted keep false and 0 in the two maps.
                if (!shouldConvert(field))
                {
                    continue;
                }
                
                conversionEnabledMap[fieldIndex] = true;
                // A field marked for conversion that has no reference field index stops the whole
                // setup; the message names the field and its GUI reference hint.
                referenceFieldMap[fieldIndex] = getCurrencyKeyFieldIndex(field) ?? throw new InvalidOperationException($"Cannot initialize currency conversion because the reference field for field '{field.Name}' ({field.CreateGuiReferenceHint()}) was not found");
            }
            
            // An empty field list also triggers this warning, because All returns true on an empty
            // array. The factor map is still loaded afterwards.
            if (conversionEnabledMap.All(conversionEnabled => !conversionEnabled))
            {
                Log(logger, LogLevel.Warning, "No currency fields found");
            }
            
            return new CurrencyConverter(CreateFactorMapFromConnection(connection, logger), conversionEnabledMap, referenceFieldMap);
        }

        /// <summary>
        /// Takes the instance as a parameter, so a null converter raises InvalidOperationException
        /// instead of a null dereference.
        /// </summary>
        public static IResultTable WrapResult(CurrencyConverter instance, IResultTable resultTable)
        {
            if (instance == null)
            {
                throw new InvalidOperationException("Currency conversion is not initialized");
            }

            return new CurrencyConversionResult(resultTable, instance, instance.conversionEnabledMap, instance.referenceFieldIndexMap);
        }
    }
}
