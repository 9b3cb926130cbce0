/*
 * Declares deriving a storage connection string or URL from connection details.
 */
using RENLAREL.Models.AzureStorage;

namespace RENLAREL.Services.AzureStorage
{
	public interface IAzureStorageService
	{
		string GetConnectionStringOrUrl(AzureStorageConnectionDetails azureStorageConnectionDetails);
	}
}
