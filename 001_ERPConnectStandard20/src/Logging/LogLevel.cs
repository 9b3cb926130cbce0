/*
 * Log levels whose values are the character codes of 'D', 'I', 'W' and 'E', with None at zero.
 */
namespace Wellano.Logging
{
	internal enum LogLevel
	{
		None    = 0,
		Debug   = 'D',
		Info    = 'I',
		Warning = 'W',
		Error   = 'E'
	}
}
