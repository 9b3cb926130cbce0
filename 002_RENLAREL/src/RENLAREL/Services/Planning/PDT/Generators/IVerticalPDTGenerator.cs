namespace RENLAREL.Services.Planning.PDT.Generators
{
    /// <summary>
    /// Builds the spreadsheet of a product data table laid out vertically.
    /// </summary>
    public interface IVerticalPDTGenerator : ISpreadsheetGenerator
    {
    }
}
