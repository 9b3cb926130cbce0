using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace RENLAREL.Filters.Action
{
    /// <summary>
    /// Diese Attribugte <see cref="PreventNullOrEmptyArguments"/> sind in
    /// letztendlich work-arounds für falsche typisierung im Aufruf der API-Schnittstelle.
    /// Wenn der Aufruf z.B. mit dem Parameter serverId = null sollte diese Schnittstelle
    /// einen Fehler 400 zurückgeben statt im Server zu crashen, wie das mit dem default-
    /// ValidationFilter passiert.
    /// </summary>
    #pragma warning disable CS1591
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method,
                    Inherited = true,
                    AllowMultiple = true)]
    public class PreventNullOrEmptyArguments : Attribute,
                                               IActionFilter
    {
        private readonly string[] _argumentNames;

        public PreventNullOrEmptyArguments(params string[] argumentNames)
        {
            _argumentNames = argumentNames;
        }

        public void OnActionExecuted(ActionExecutedContext context)
        {
            // Do nothing
        }

        public void OnActionExecuting(ActionExecutingContext context)
        {
            if (SkipGlobalFilter(context))
            {
                return;
            }

            // With no names given, every action argument is checked. Otherwise only the named ones
            // are checked, and names absent from the action are ignored.
            var arguments = _argumentNames == null || _argumentNames.Length == 0
                          ? context.ActionArguments
                          : context.ActionArguments.Where(argument => _argumentNames.Contains(argument.Key));
            foreach (var argument in arguments)
            {
                var value = argument.Value;
                var isNullOrEmptyString = IsNullOrEmptyString(value);
                // The first null or empty argument sets a 400 result and stops. Model-state errors
                // are reported only when all checked arguments pass.
                if (value == null || isNullOrEmptyString)
                {
                    context.Result = new BadRequestObjectResult($"'{argument.Key}' argument cannot be null or empty.");
                    return;
                }
            }
            if (!context.ModelState.IsValid)
            {
                context.Result = new BadRequestObjectResult(context.ModelState);
            }
        }

        /// <summary>
        /// Solange FluentValidation 11.10.0 nicht implementiert ist, muss der 
        /// globale FluentValidationFilter übersprungen werden, falls auf Action-, Controller, oder
        /// Service-Ebene der PreventNullOrEmptyArguments Filter gesetzt ist. Denn die Behandlung 
        /// von leeren oder null werten funktioniert nur falls die PreventNullOrEmptyArguments auf
        /// Service-Ebene gesetzt wird ([ServiceFilter(typeof(PreventNullOrEmptyArguments))].
        /// </summary>
        private bool SkipGlobalFilter(ActionExecutingContext context)
        {
            // Skips only the nameless, global instance, and only when another instance of this
            // filter also applies; the check is then left to the instance with names.
            var hasDoublePreventNullFilter = context.Filters.Count(filter => filter.GetType() == typeof(PreventNullOrEmptyArguments)) > 1;
            var isGlobalFilter = _argumentNames.Length == 0;
            return hasDoublePreventNullFilter && isGlobalFilter;
        }

        private bool IsNullOrEmptyString(object obj)
        {
            // Only strings count here: "null" and "undefined" in any casing are treated as empty.
            // Non-string values pass unless they are null.
            return obj is string str && (
                string.IsNullOrEmpty(str) ||
                str.Equals("null", StringComparison.OrdinalIgnoreCase) ||
                str.Equals("undefined", StringComparison.OrdinalIgnoreCase)
            );
        }
    }
}
