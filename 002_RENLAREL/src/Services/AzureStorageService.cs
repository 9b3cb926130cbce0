/*
 * Turns stored Azure Storage connection details into the single string the storage services take.
 * For the "AccessKey" type it is an account connection string built from the account name and key;
 * for any other type it is the stored storage URL, unchanged.
 */
using Azure.Storage.Blobs;
using RENLAREL.Models.Integration.StepDetails;

namespace RENLAREL.Services
{
    public class AzureStorageService : IAzureStorageService
    {
        public string GetConnectionStringOrUrl(AzureStorageConnectionDetails azureStorageConnectionDetails)
        {
            if (azureStorageConnectionDetails.AuthenticationType == "AccessKey")
            {
                return GetConnectionString(azureStorageConnectionDetails.StorageAccountName, azureStorageConnectionDetails.AccessKey);
            }
            else
            {
                return azureStorageConnectionDetails.StorageUrl;
            }
        }

        #region Private Members

        private string GetConnectionString(string storageAccountName, string accessKey)
        {
            // The endpoint suffix is fixed, so the account is always addressed over HTTPS at
            // core.windows.net.
            return $"DefaultEndpointsProtocol=https;AccountName={storageAccountName};AccountKey={accessKey};EndpointSuffix=core.windows.net";
        }
        #endregion

    }
}
