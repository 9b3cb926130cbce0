/*
 * Token classes for a WHERE clause: string literals, the IN keyword, or other.
 */
namespace Wellano.Extractors.Table
{
    internal enum WhereTokenType
    {
        Other,
        StringLiteral,
        InKeyword
    }
}
