/*
 * Transaction update mode: Asynchronous as the zero default, Synchronous, or Local.
 */
namespace ERPConnect.Utils
{
	public enum TransactionUpdateMode
	{
		Asynchronous,
		Synchronous,
		Local
	}
}
