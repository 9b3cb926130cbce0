namespace ERPConnect
{
	/// <summary>
	/// A value that writes itself to and reads itself from the RFC wire format.
	/// </summary>
	internal interface IRfcSerializable
	{
		void Write(RfcWriter rfcWriter);

		void Write(RfcWriter rfcWriter, int position);

		void Read(RfcReader rfcReader);

		void Read(RfcReader rfcReader, int position);
	}
}
