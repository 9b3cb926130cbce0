using System;

namespace ERPConnect
{
	/// <summary>
	/// A method of a business object (a BAPI), called through the function module that implements it.
	/// </summary>
	public class BusinessObjectMethod : RFCFunction
	{
		private BusinessObjectMethod(R3Connection connection, string functionName, string businessObjectName, string methodName)
			: base(connection, functionName)
		{
			BusinessObjectName = businessObjectName;
			MethodName = methodName;
		}

		/// <summary>
		/// The business object's name, e.g. PurchaseOrder.
		/// </summary>
		public string BusinessObjectName { get; }

		/// <summary>
		/// The method's name, e.g. GetDetail.
		/// </summary>
		public string MethodName { get; }

		/// <summary>
		/// Finds the function module of the BAPI in the Business Object Repository (SWO_QUERY_API_METHODS)
		/// and creates the method with that function's interface.
		/// </summary>
		internal static BusinessObjectMethod CreateFromDataDictionary(R3Connection connection, string businessObjectName, string methodName)
		{
			if (string.IsNullOrEmpty(businessObjectName))
				throw new ArgumentException("cannot be null or empty", nameof(businessObjectName));
			if (string.IsNullOrEmpty(methodName))
				throw new ArgumentException("cannot be null or empty", nameof(methodName));

			RFCFunction query = connection.CreateFunction("SWO_QUERY_API_METHODS");
			query.Execute();
			string functionName = null;
			foreach (RFCStructure row in query.Tables["API_METHODS"].Rows)
			{
				if (businessObjectName.Equals(row["OBJNAME"].ToString().Trim(), StringComparison.OrdinalIgnoreCase)
					&& methodName.Equals(row["METHOD"].ToString().Trim(), StringComparison.OrdinalIgnoreCase))
				{
					functionName = row["FUNCTION"].ToString().Trim();
					break;
				}
			}
			if (string.IsNullOrEmpty(functionName))
				throw new ERPException("BAPI " + businessObjectName + "." + methodName + " not found");

			RFCFunction function = RFCFunction.CreateFromDataDictionary(connection, functionName);
			var result = new BusinessObjectMethod(connection, functionName, businessObjectName, methodName);
			foreach (RFCParameter parameter in function.Exports)
				result.Exports.Add(parameter);
			foreach (RFCParameter parameter in function.Imports)
				result.Imports.Add(parameter);
			foreach (RFCTable table in function.Tables)
				result.Tables.Add(table);
			return result;
		}
	}
}
