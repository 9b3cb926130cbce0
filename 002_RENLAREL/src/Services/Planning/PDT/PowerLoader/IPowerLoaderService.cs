/*
 * Contract for recalculating planning sheets with spreadsheet formulas and posting the results.
 * Its members read the user's powerload settings and narrow factories and product lines to those
 * the user may write. They also regenerate, recalculate and post one product's sheet.
 */
using RENLAREL.Models;
using RENLAREL.Models.Planning;
using RENLAREL.Models.Planning.PDT;
using RENLAREL.Models.Planning.ProductLine;
using RENLAREL.Models.Users;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RENLAREL.Services.Planning.PDT.PowerLoader
{
    public interface IPowerLoaderService
    {
        void Calculate(Sheet sheet);
        Task<bool> IsPowerloadEnabled(ConnectionCredentials connectionCredentials);
        Task<string> GetPowerLoaderUser(ConnectionCredentials connectionCredentials);
        IEnumerable<Factory> GetFactoriesToRecalculate(IEnumerable<UserRightInformation> userRights, IEnumerable<Factory> factories);
        IEnumerable<ProductLine> GetProductLinesToRecalculate(IEnumerable<UserRightInformation> userRights, IEnumerable<ProductLine> productLines);
        Task PowerloadProduct(ConnectionCredentials connectionCredentials, Product product);
    }
}
