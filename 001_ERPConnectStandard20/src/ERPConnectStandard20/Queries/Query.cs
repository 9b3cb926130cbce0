using System;

namespace ERPConnect.Queries
{
	/// <summary>
	/// An ABAP query (SQ01) of a user group in a work area.
	/// </summary>
	public class Query
	{
		private readonly R3Connection connection;

		public Query(R3Connection connection)
		{
			this.connection = connection ?? throw new ArgumentNullException(nameof(connection));
		}

		public string Name { get; set; } = string.Empty;

		public WorkSpace WorkArea { get; set; }

		public string UserGroup { get; set; } = string.Empty;

		/// <summary>
		/// The query's output fields, as RSAQ_REMOTE_QUERY_FIELDLIST returns them (table FLDLST).
		/// </summary>
		public RFCTable Fields { get; private set; }

		/// <summary>
		/// The query's selection fields, as RSAQ_REMOTE_QUERY_FIELDLIST returns them (table SEL_FIELDS).
		/// </summary>
		public RFCTable Selections { get; private set; }

		/// <summary>
		/// Reads the fields and selection fields of the query from the SAP system.
		/// </summary>
		public void RefreshFieldsAndSelections()
		{
			RFCFunction fieldList = connection.CreateFunction("RSAQ_REMOTE_QUERY_FIELDLIST");
			fieldList.Exports["WORKSPACE"].ParamValue = WorkArea == WorkSpace.GlobalArea ? "X" : " ";
			fieldList.Exports["QUERY"].ParamValue = Name;
			fieldList.Exports["USERGROUP"].ParamValue = UserGroup;
			fieldList.Execute();
			Fields = fieldList.Tables["FLDLST"];
			Selections = fieldList.Tables["SEL_FIELDS"];
		}
	}
}
