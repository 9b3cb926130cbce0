/*
 * Declares parsing either selected cells or a whole sheet into lists of ValueModel; neither method
 * takes connection credentials.
 */
using RENLAREL.Models;
using RENLAREL.Models.Planning;
using RENLAREL.Models.Planning.PDT;

namespace RENLAREL.Services.Planning.PDT
{
    public interface IPDTParserService
    {
        List<ValueModel> ParseCells(ParsePDTCellsModel model);

        List<ValueModel> ParseSheet(ParsePDTSheetModel model);
    }
}
