/*
 * Turns the activated rows of a named pipeline loop table into a map from each column name to that
 * column's distinct values. GetActiveLoopTableFilters finds the table through the user preference
 * service and keeps the rows whose activation entry is true. It converts each dynamic row into a
 * string dictionary with ConvertDynamicToDictionary, merges those with
 * GroupLoopTableRowDictionariesByKey, and then drops the activation column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Configuration;
using RENLAREL.Data.SqlClient;
using RENLAREL.Models;
using System.Dynamic;
using System.ComponentModel;
using System.Collections;
using RENLAREL.Models.Integration;

namespace RENLAREL.Services.Integration.LoopTable
{
    public class LoopTableService : ILoopTableService
    {
        private readonly IUserPreferenceService _userPreferenceService;

        public LoopTableService(IUserPreferenceService userPreferenceService)
        {
            _userPreferenceService = userPreferenceService;
        }

        public Dictionary<string, List<string>> GetActiveLoopTableFilters(ConnectionCredentials connectionCredentials, string loopTableName)
        {
            // get all the loop table rows
            RENLAREL.Models.Integration.LoopTable loopTable = _userPreferenceService.GetPipelineLoopTables(connectionCredentials).Where(lt => lt.Name.Equals(loopTableName)).FirstOrDefault();
            // If no table has the given name, the null-conditional makes the whole chain null, and
            // the grouping method turns that into an empty map.
            List<Dictionary<string, string>> loopTableRows =
                loopTable?
                .Data
                .Where(d => d[LoopTableDataKeys.ACTIVATED] == true)
                .Select(ConvertDynamicToDictionary)
                .ToList();

            // group the rows by key
            Dictionary<string, List<string>> groupedRows = GroupLoopTableRowDictionariesByKey(loopTableRows);

            // remove the activation column
            groupedRows.Remove(LoopTableDataKeys.ACTIVATED);

            // return grouped rows
            return groupedRows;
        }

        /// <summary>
        /// Each key's values keep the order they were first seen in, and repeats are skipped; for
        /// example, rows {Region:East}, {Region:West}, {Region:East} give Region -&gt; [East,
        /// West].
        /// </summary>
        private Dictionary<string, List<string>> GroupLoopTableRowDictionariesByKey(IEnumerable<Dictionary<string,string>> loopTableRowDictionaries)
        {
            Dictionary<string, List<string>> returnObject = new Dictionary<string, List<string>>();

            // handle null case
            if (loopTableRowDictionaries == null)
            {
                return returnObject;
            }

            // each row is a dictionary
            foreach (Dictionary<string, string> row in loopTableRowDictionaries)
            {
                // go through each key value pair
                foreach (KeyValuePair<string, string> kv in row)
                {
                    string key = kv.Key;
                    string value = kv.Value;

                    // ensure the dictionary has the key present
                    if (!returnObject.ContainsKey(key))
                    {
                        returnObject.Add(key, new List<string>());
                    }

                    // The list is taken by reference, so adding to it updates the map in place.
                    List<string> values = returnObject[key];

                    // ensure the value is unique
                    if (!values.Contains(value))
                    {
                        values.Add(value);
                    }
                }
            }

            return returnObject;
        }

        private Dictionary<string, string> ConvertDynamicToDictionary(dynamic dynObj)
        {
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            // Every property value is stored as its ToString text, so the activation flag also
            // comes through as a key, which the caller then removes.
            foreach (PropertyDescriptor property in TypeDescriptor.GetProperties(dynObj))
            {
                object obj = property.GetValue(dynObj);
                dictionary.Add(property.Name, obj.ToString());
            }
            return dictionary;
        }
    }
}
