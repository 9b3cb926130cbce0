/*
 * Declares reading the password of an MDB file given its path.
 */
namespace RENLAREL.Services.Integration
{
	public interface IMdbService
	{
		string ReadMdbPassword(string mdbFilePath);
	}
}
