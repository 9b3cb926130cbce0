/*
 * Single or Multiple transaction type, set explicitly to zero and one.
 */
namespace ERPConnect.Utils
{
	public enum TransactionType
	{
		Single = 0,
		Multiple = 1
	}
}
