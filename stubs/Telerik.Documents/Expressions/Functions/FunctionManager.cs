// Stand-in for Telerik RadSpreadProcessing (Telerik Document Processing is not served on NuGet):
// only the members RENLAREL calls. Registered functions are handed to NPOI's formula engine.
using System.Collections.Concurrent;
using NPOI.SS.Formula.Atp;
using NPOI.SS.Formula.UDF;

namespace Telerik.Windows.Documents.Spreadsheet.Expressions.Functions
{
    /// <summary>
    /// The functions that formulas may call beyond NPOI's own. NPOI evaluates every function it implements
    /// itself (IFERROR among them), so a registered function runs for names that NPOI lacks: names NPOI
    /// does not know at all (found through <see cref="Finder"/>, which every workbook adds as a tool pack)
    /// and Excel functions that NPOI's Analysis ToolPak lists but does not implement (handed to it).
    /// </summary>
    public static class FunctionManager
    {
        private static readonly ConcurrentDictionary<string, FunctionWithArguments> Functions =
            new ConcurrentDictionary<string, FunctionWithArguments>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Finds the registered functions for NPOI's formula engine.</summary>
        internal static readonly UDFFinder Finder = new RegisteredFunctionFinder();

        /// <summary>Makes <paramref name="function"/> callable by its name; a later registration of the same name replaces it.</summary>
        public static void RegisterFunction(FunctionWithArguments function)
        {
            string name = function.Name.ToUpperInvariant();
            lock (Functions)
            {
                Functions[name] = function;
                if (AnalysisToolPak.GetNotSupportedFunctionNames().Contains(name))
                {
                    AnalysisToolPak.RegisterFunction(name, new RegisteredFunction(name));
                }
            }
        }

        internal static FunctionWithArguments Find(string name)
        {
            return Functions.TryGetValue(name, out FunctionWithArguments function) ? function : null;
        }
    }
}
