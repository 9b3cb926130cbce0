// Stand-in for Telerik RadSpreadProcessing (Telerik Document Processing is not served on NuGet):
// only the members RENLAREL calls.
namespace Telerik.Windows.Documents.Spreadsheet.Expressions.Functions
{
    /// <summary>Describes a function: its name, category and required arguments.</summary>
    public class FunctionInfo
    {
        public FunctionInfo(string name, FunctionCategory category, string description, IEnumerable<ArgumentInfo> requiredArgumentsInfos)
        {
            this.Name = name;
            this.Category = category;
            this.Description = description;
            this.RequiredArguments = requiredArgumentsInfos.ToList();
        }

        internal string Name { get; }

        internal FunctionCategory Category { get; }

        internal string Description { get; }

        /// <summary>A call must pass exactly these arguments, else it yields #VALUE!.</summary>
        internal IReadOnlyList<ArgumentInfo> RequiredArguments { get; }
    }
}
