/*
 * Declares a check of whether an integer status code counts as success.
 */
namespace RENLAREL.Services
{
	public interface IResponseService
	{
		bool IsSuccessStatusCode(int statusCode);
	}
}
