// Stand-in for Telerik RadSpreadProcessing (Telerik Document Processing is not served on NuGet):
// only the members RENLAREL calls.
namespace Telerik.Windows.Documents.Spreadsheet.Expressions.Functions
{
    /// <summary>Describes one argument of a function.</summary>
    public class ArgumentInfo
    {
        public ArgumentInfo(string name, string description, ArgumentType type)
        {
            this.Name = name;
            this.Description = description;
            this.Type = type;
        }

        internal string Name { get; }

        internal string Description { get; }

        internal ArgumentType Type { get; }
    }
}
