/*
 * Declares converting a wildcard pattern string into a regular expression string.
 */
namespace RENLAREL.Services
{
	public interface IUtilsService
	{
		string ConvertWildCardToRegex(string value);
	}
}
