/*
 * Adds an IFERROR function to the Telerik spreadsheet formula engine. A static constructor builds
 * its name and a two-argument description once, and the Name and FunctionInfo properties hand
 * these to the engine. EvaluateOverride then returns the second argument when the first evaluates
 * to an error, and the first argument otherwise.
 */
using System;
using System.Collections.Generic;
using Telerik.Windows.Documents.Spreadsheet.Expressions;
using Telerik.Windows.Documents.Spreadsheet.Expressions.Functions;

namespace RENLAREL.Services.Planning.PDT.PowerLoader.Extensions
{
    public class IfErrorFunction : FunctionWithArguments
    {
        public static readonly string FunctionName;

        private static readonly FunctionInfo Info;

        static IfErrorFunction()
        {
            FunctionName = "IFERROR";
            string description = "Excel compatible function. Returns value_if_error if the expression is an error and the value of the expression itself otherwise.";
            IEnumerable<ArgumentInfo> argInfos = new ArgumentInfo[]
            {
                new ArgumentInfo("value", "Any value or expression or reference", ArgumentType.Any),
                new ArgumentInfo("value_if_error", "The value to use if the first argument is an error.", ArgumentType.Any)
            };
            IfErrorFunction.Info = new FunctionInfo(FunctionName, FunctionCategory.MathTrig, description, argInfos);
        }

        public override string Name
        {
            get
            {
                return FunctionName;
            }
        }

        public override FunctionInfo FunctionInfo
        {
            get
            {
                return Info;
            }
        }

        protected override RadExpression? EvaluateOverride(FunctionEvaluationContext<object?> context)
        {
            try
            {
                var value = context.Arguments[0];
                var errorResult = context.Arguments[1];
                // Only the first argument is reduced to a constant, and only to test whether it is
                // an error. The chosen argument is returned as the expression it was passed as.
                ConstantExpression expr = ((RadExpression)context.Arguments[0]!).GetValueAsConstantExpression();

                return (expr is ErrorExpression ? errorResult : value) as RadExpression;
            }
            catch (Exception)
            {
                // Any exception becomes the null error instead of propagating. A missing argument
                // or a first argument that is not a RadExpression both end here.
                return ErrorExpressions.NullError;
            }
        }
    }
}
