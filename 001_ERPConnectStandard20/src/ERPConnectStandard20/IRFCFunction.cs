namespace ERPConnect
{
	/// <summary>
	/// What all function kinds (client, server, callback) share: their parameters and tables.
	/// </summary>
	public interface IRFCFunction
	{
		RFCParameterCollection Imports { get; }

		RFCParameterCollection Exports { get; }

		RFCTableCollection Tables { get; }
	}
}
