/*
 * Declares turning one ProductData into a Spreadsheet in a single synchronous call.
 */
using RENLAREL.Models.Planning.PDT;

namespace RENLAREL.Services.Planning.PDT.Generators
{
    public interface ISpreadsheetGenerator
    {
        Spreadsheet Generate(ProductData productData);
    }
}
