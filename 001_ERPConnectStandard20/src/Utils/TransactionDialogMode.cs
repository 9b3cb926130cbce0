/*
 * Public dialog modes for running a transaction: ShowAll, ShowOnlyErrors, or Background.
 */
namespace ERPConnect.Utils
{
	public enum TransactionDialogMode
	{
		ShowAll,
		ShowOnlyErrors,
		Background
	}
}
