/*
 * Enumerates MDB versions with explicit values, and the last value does not follow on from the
 * others.
 */
namespace RENLAREL.Services.Integration
{
	public enum MdbVersion
	{
		JET3 = 0x00,
		JET4 = 0x01,
		ACCDB2007 = 0x02,
		ACCDB2010 = 0x103,
	}
}
