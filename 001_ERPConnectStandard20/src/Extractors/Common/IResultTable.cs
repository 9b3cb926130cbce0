namespace Wellano.Extractors.Common
{
	interface IResultTable
	{
		/// <summary>
		/// Only a column index is passed; no row index appears in this signature.
		/// </summary>
		object GetValue(int columnIndex);

		int ColumnsCount { get; }
		int RowsCount { get; }

		int? SelectedRowIndex { get; set; } // required for extractors with local filter mechanism 
		IResultTable ShallowCopy();
	}
}
