namespace ERPConnect
{
	/// <summary>
	/// The ABAP/RFC data types (the numbers of the SAP RFC libraries).
	/// </summary>
	public enum RFCTYPE
	{
		CHAR = 0,
		DATE = 1,
		BCD = 2,
		TIME = 3,
		BYTE = 4,
		ITAB = 5,
		NUM = 6,
		FLOAT = 7,
		INT = 8,
		INT2 = 9,
		INT1 = 10,
		STRUCTURE = 17,
		DECF16 = 23,
		DECF34 = 24,
		XMLDATA = 28,
		STRING = 29,
		XSTRING = 30,
		INT8 = 31,
		UTCLONG = 32,

		/// <summary>Name used by the classic RFC library for <see cref="BYTE"/>.</summary>
		RFCTYPE_BYTE = BYTE,
		/// <summary>Name used by the classic RFC library for <see cref="XMLDATA"/>.</summary>
		RFCTYPE_XMLDATA = XMLDATA,
		/// <summary>Name used by the classic RFC library for <see cref="STRING"/>.</summary>
		RFCTYPE_STRING = STRING,
		/// <summary>Name used by the classic RFC library for <see cref="XSTRING"/>.</summary>
		RFCTYPE_XSTRING = XSTRING,
	}
}
