/*
 * Decides which actions apply in a given context by checking the caller's rights and a JSON
 * condition tree. FilterActions narrows the actions by state and rights, then calls
 * CheckActionFilter for each one. CheckActionFilter parses the condition into a JArray and passes
 * it, with the context as a dictionary, to CheckConditions. CheckConditions recurses through
 * negations and and/or groups down to [key, operator, value] leaves, which EvaluateCondition
 * tests.
 */
using Newtonsoft.Json.Linq;
using RENLAREL.Extensions;
using RENLAREL.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RENLAREL.Services
{
    /// <summary>
    /// Service for handling action filters.
    /// </summary>
    public class ActionFilterService : IActionFilterService
    {
        /// <summary>
        /// Tests one leaf against the string form of the context value. For example,
        /// ["Name","startswith","ab"] with Name set to "ABC" is true, because every operator except
        /// = and &lt;&gt; ignores case.
        /// </summary>
        public bool EvaluateCondition(IEnumerable<string> collection, IDictionary<string, object> context)
        {
            var enumerable = collection.ToList();
            var key = enumerable.ElementAtOrDefault(0);
            var operatorName = enumerable.ElementAtOrDefault(1);
            var value = enumerable.ElementAtOrDefault(2);

            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(operatorName))
            {
                return false;
            }

            // A missing key or a null object gives null, which is not the same as an empty string.
            // So "=" with an empty value matches null, but a context value of "" fails it.
            var contextValue = context.TryGetValue(key, out var contextObj) ? contextObj?.ToString() : null;
            bool hasContextValue = !string.IsNullOrEmpty(contextValue);

            // Apart from "=" or "<>" with an empty value, every operator, notcontains included,
            // returns false when the context value is missing or empty.
            return operatorName switch
            {
                "=" => string.IsNullOrEmpty(value) ? contextValue == null : (hasContextValue && contextValue == value),
                "<>" => string.IsNullOrEmpty(value) ? contextValue != null : (hasContextValue && contextValue != value),
                "contains" => hasContextValue && contextValue.Contains(value, StringComparison.OrdinalIgnoreCase),
                "notcontains" => hasContextValue && !contextValue.Contains(value, StringComparison.OrdinalIgnoreCase),
                "startswith" => hasContextValue && contextValue.StartsWith(value, StringComparison.OrdinalIgnoreCase),
                "endswith" => hasContextValue && contextValue.EndsWith(value, StringComparison.OrdinalIgnoreCase),
                _ => false
            };
        }

        public bool CheckActionFilter(Models.Action action, ActionContext actionContext)
        {
            // An absent or empty condition lets the action through.
            if (string.IsNullOrWhiteSpace(action.Condition) || action.Condition == "[]")
            {
                return true;
            }

            var context = actionContext.ToDictionary();
            var filter = JArray.Parse(action.Condition);

            return CheckConditions(filter, context);
        }

        /// <summary>
        /// Handles three shapes: ["!", inner] negates inner; a first element that is not an array
        /// marks a leaf; anything else is a group such as [[a],"or",[b]].
        /// </summary>
        private bool CheckConditions(JArray filter, IDictionary<string, object> context)
        {
            bool isNot = filter[0].ToString() == "!";
            bool isSimpleCondition = !isNot && !(filter[0] is JArray);

            if (isSimpleCondition)
            {
                var conditions = GetConditionElements(filter);
                return EvaluateCondition(conditions, context);
            }
            else if (isNot)
            {
                return !CheckConditions(filter[1] as JArray, context);
            }
            else
            {
                var operation = filter[1]?.ToString() ?? "and";
                // Removes the operator tokens so only the nested arrays remain; the operator is
                // read from the second element alone.
                var nestedConditions = filter.Where(token => token.ToString() != operation);

                if (operation == "and")
                {
                    return nestedConditions.All(condition => CheckConditions(condition as JArray, context));
                }
                else
                {
                    // Any operator other than "and", such as "or", needs just one nested condition
                    // to hold.
                    return nestedConditions.Any(condition => CheckConditions(condition as JArray, context));
                }
            }
        }

        public IReadOnlyCollection<Models.Action> FilterActions(ActionContext actionContext, IEnumerable<Models.Action> actions, bool hasClusterWriteRights, bool hasObjectWriteRights)
        {
            var activeActions = actions.Where(action => action.Active && action.ValidationState.IsValid);

            // Actions needing rights the caller lacks are dropped before their conditions are
            // parsed.
            var clusterFilteredActions = hasClusterWriteRights ? activeActions : activeActions.Where(action => !action.RequiresClusterWriteRights);
            var objectFilteredActions = hasObjectWriteRights ? clusterFilteredActions : clusterFilteredActions.Where(action => !action.RequiresWriteRights);
            var finalFilteredActions = objectFilteredActions.Where(action => CheckActionFilter(action, actionContext));

            // The chain is lazy, so all the filters run here.
            return finalFilteredActions.ToList();
        }

        private static IReadOnlyCollection<string> GetConditionElements(JArray condition)
        {
            return condition.Select(item => item.ToString()).ToList();
        }
    }
}
