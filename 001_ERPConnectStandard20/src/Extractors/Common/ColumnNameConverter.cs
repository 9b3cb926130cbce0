/*
 * Builds a column's display name from its technical name, description, an optional prefix and an
 * optional function name, following ColumnNameStyle. The result then goes through an optional
 * NameConverter. ColumnNameStyle can be changed after construction, so every column holding this
 * instance picks up the new style the next time its name is built.
 */
using System;
using System.Runtime.CompilerServices;

namespace Wellano.Extractors.Common
{
    internal class ColumnNameConverter
    {
        private readonly char separator;
        private readonly NameConverter nameConverter;

        public ColumnNameStyle ColumnNameStyle { get; set; }
        
        public ColumnNameConverter(NameConverter nameConverter, char separator, ColumnNameStyle columnNameStyle)
        {
            this.nameConverter = nameConverter;
            ColumnNameStyle = columnNameStyle;
            this.separator = separator;
        }

        public string Convert(string technicalName, string description, string namePrefix, string functionName)
        {
            string output = null;
            
            switch (ColumnNameStyle)
            {
                // PrefixedCode uses a fixed '~' instead of the configured separator and needs a
                // non-empty prefix. For example, prefix "T" and name "MATNR" give "T~MATNR".
                case ColumnNameStyle.PrefixedCode:
                    if (string.IsNullOrEmpty(namePrefix))
                    {
                        throw new InvalidOperationException("No valid name prefix defined");
                    }
                    output = FormattableString.Invariant($"{namePrefix}~{technicalName}");
                    break;
                case ColumnNameStyle.CodeAndText:
                    output = technicalName + separator + description;
                    break;
                case ColumnNameStyle.TextAndCode:
                    output = description + separator + technicalName;
                    break;
                case ColumnNameStyle.Code:
                // Code and any unrecognized style both give the bare technical name.
                default:
                    output = technicalName;
                    break;
            }

            // The function name goes in front of whatever the style produced. With separator '_',
            // function "SUM" and output "NETWR", the result is "SUM_NETWR". Null and empty are
            // both treated as no function name.
            if (!string.IsNullOrEmpty(functionName))
            {
                output = functionName + separator + output;
            }

            // Sanitizing and shortening run last, so they apply to the fully combined name, prefix
            // and function name included.
            return nameConverter != null ? nameConverter.Convert(output) : output;
        }
    }
}
