/*
 * Declares a method that returns the SQL command text after global parameters are injected, using
 * the given credentials.
 */
using RENLAREL.Models;
using Newtonsoft.Json.Linq;
using RENLAREL.Models.Parameters;

namespace RENLAREL.Services.Integration.Pipelines
{
    public interface IGlobalParametersService
    {
        Task<string> InjectGlobalParameters(ConnectionCredentials connectionCredentials, string sqlCommand);
    }
}
