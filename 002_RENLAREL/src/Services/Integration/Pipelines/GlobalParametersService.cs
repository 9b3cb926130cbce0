/*
 * Replaces each {{NAME}} placeholder in a SQL command with the value of the matching global
 * parameter, loaded for the given connection through the user preference service. A placeholder
 * stays unchanged when no parameter has that ID, when the parameter has no active value, or when
 * that value is empty.
 */
using RENLAREL.Exceptions;
using RENLAREL.Models;
using RENLAREL.Models.Parameters;
using System;
using System.Text.RegularExpressions;

namespace RENLAREL.Services.Integration.Pipelines
{
    public class GlobalParametersService : IGlobalParametersService
    {
        private readonly IUserPreferenceService _userPreferenceService;

        public GlobalParametersService(IUserPreferenceService userPreferenceService)
        {
            _userPreferenceService = userPreferenceService;
        }

        /// <summary>
        /// If we have {{PARAM_NAME}} in the command, it will be replaced with the value of the parameter Name from GlobalParameters Json File
        /// </summary>
        /// <param name="sqlCommand"></param>
        /// <returns></returns>
        public async Task<string> InjectGlobalParameters(ConnectionCredentials connectionCredentials, string sqlCommand)
        {
            var gparams = await _userPreferenceService.GetPipelineGlobalParameters(connectionCredentials);
            var result = sqlCommand;
            // The lazy quantifier matters. In "{{A}} and {{B}}" it yields two matches, "{{A}}" and
            // "{{B}}", instead of one match that runs from the first "{{" to the last "}}".
            var regex = @"\{\{.*?\}\}";

            try
            {
                var matches = Regex.Matches(sqlCommand, regex);
                foreach (Match match in matches)
                {
                    // Strips two characters from each end, so "{{DB_NAME}}" becomes "DB_NAME"
                    // before the lookup.
                    var jsonParameter = match.ToString().Remove(match.Length - 2).Remove(0, 2);
                    var parameterValue = GetParameterValue(jsonParameter, gparams);
                    if (!string.IsNullOrEmpty(parameterValue))
                    {
                        // Replace swaps every occurrence of the token in the result. A placeholder
                        // that appears twice is fully substituted on its first match, and its
                        // later match finds nothing left to replace.
                        result = result.Replace(match.ToString(), parameterValue);
                    }
                }
            } catch(Exception ex)
            {
                // Wraps any failure from matching or lookup, such as a null parameter array making
                // Array.Find throw. A failure in the earlier preference load is not wrapped here.
                throw new RenlarelException("Error when trying to replace global parameters in the SQL command.", ex);
            }

            return result;
        }

        private string GetParameterValue(string parameterName, Parameter[] globalParameters)
        {
            // The parameter ID must match exactly, case included. The first parameter with that ID
            // is used, and within it the first value flagged Active.
            var selectedParam = Array.Find(globalParameters, gp => gp.ParameterID.Equals(parameterName))?.
                                      Values?.FirstOrDefault(param => param.Active)?.Value;

            return selectedParam?.ToString() ?? string.Empty;
        }
    }
}
