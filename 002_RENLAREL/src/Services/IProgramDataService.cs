/*
 * Declares locating the program data, license, shared repository, repository and staging paths,
 * with the last two given per server and cluster. It also declares listing, reading and
 * downloading database files under a path, where several files download as one byte array.
 */
using RENLAREL.Models.Integration.FileExplorer;
using System.Collections.Generic;

namespace RENLAREL.Services
{
	public interface IProgramDataService
	{
		string GetProgramDataPath();
		string GetRENLARELLicenseFilePath();
		string GetSharedRepositoryPath();
		string GetRepositoryPath(string server, string cluster);
		string GetStagingPath(string server, string cluster);
		FileMetadata[] GetDatabaseFiles(string server, string cluster, string path);
		byte[] DownloadDatabaseFiles(string server, string cluster, string path, List<string> files);
		FileMetadata GetFileContent(string server, string cluster, string path);
		byte[] GetBinaryFileContent(string server, string cluster, string path);
	}
}
