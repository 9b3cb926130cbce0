/*
 * Declares reading the Windows service user as a string.
 */
namespace RENLAREL.Services
{
	public interface IWindowsService
	{
		string GetWindowsServiceUser();
	}
}
