using Azure.Storage;
using Azure.Storage.Files.Shares;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RENLAREL.Models.Integration.Companies;
using Serilog;

namespace RENLAREL.Models.Integration.DataSources
{
    /// <summary>
    /// An Azure storage account (file shares), reached with its account name and access key.
    /// </summary>
    public class AzureStorageDataSource : IDataSource
    {
        public string DataSourceID { get; set; }
        public string DataSourceName { get; set; }
        public string StorageAccountName { get; set; }
        public string StorageAccessKey { get; set; }
        public string SourceType => "AZURESTORAGE";

        public string TestConnection()
        {
            try
            {
                var serviceClient = new ShareServiceClient(
                    new Uri($"https://{StorageAccountName}.file.core.windows.net"),
                    new StorageSharedKeyCredential(StorageAccountName, StorageAccessKey));
                serviceClient.GetProperties();
                return null;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error when testing Azure storage data source connection: ");
                return e.Message;
            }
        }

        /// <summary>
        /// A storage account holds files, no companies.
        /// </summary>
        public Task<IReadOnlyCollection<Company>> GetAllCompaniesAsync(ConnectionCredentials connectionCredentials, string sourceSystemId, string moduleID = null)
        {
            return Task.FromResult<IReadOnlyCollection<Company>>(Array.Empty<Company>());
        }

        public JObject GetJSONConnectionParam(string dataSourceID)
        {
            return new JObject(
                new JProperty("datasourcekey", dataSourceID),
                new JProperty("source_type", SourceType),
                new JProperty("storage_account_name", StorageAccountName),
                new JProperty("storage_access_key", StorageAccessKey));
        }
    }
}
