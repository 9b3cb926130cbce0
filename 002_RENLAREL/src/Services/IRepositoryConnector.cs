/*
 * Declares reading the shared skeleton job, a transformation's content, and the integration folder
 * path per server and cluster.
 */
namespace RENLAREL.Services
{
	public interface IRepositoryConnector
	{
		string GetSharedSkeletonJob();
		string GetTransformationContent(string transformation);
		string GetIntegrationFolderPath(string server, string cluster);
	}
}
