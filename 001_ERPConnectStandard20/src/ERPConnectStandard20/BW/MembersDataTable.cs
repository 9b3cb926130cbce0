using System.Collections;
using System.ComponentModel;
using System.Data;

namespace ERPConnect.BW
{
	/// <summary>
	/// Represents the strongly named DataTable class.
	/// </summary>
	public class MembersDataTable : DataTable, IEnumerable
	{
		private DataColumn columnMemberName;
        private DataColumn columnUniqueName;
        private DataColumn columnParentUniqueName;
        private DataColumn columnMemberCaption;

		/// <summary>
		/// The table is named "Members" and has four string columns in a fixed order, which
		/// AddMembersRow relies on.
		/// </summary>
		internal MembersDataTable() : 
				base("Members")
		{
			InitClass();
		}

		/// <summary>
		/// The source table must belong to a DataSet, because its settings are compared against
		/// that DataSet. Settings are copied only where they differ from it. This path adds no
		/// columns or rows and leaves the column fields unset.
		/// </summary>
		internal MembersDataTable(DataTable table) : 
				base(table.TableName)
		{
			if (table.CaseSensitive!=table.DataSet.CaseSensitive) 
			{
				this.CaseSensitive=table.CaseSensitive;
			}
		
			if (table.Locale.ToString()!=table.DataSet.Locale.ToString()) 
			{
				this.Locale=table.Locale;
			}

			if (table.Namespace!=table.DataSet .Namespace) 
			{
				this.Namespace= table.Namespace;
			}
			
			this.Prefix = table.Prefix ;
			this.MinimumCapacity = table.MinimumCapacity ;
			this.DisplayExpression=table.DisplayExpression ;
		}
		
		#region --------------  Properties  -------------------------------
		/// <summary>
		/// Returns the number of Rows
		/// </summary>
		[Browsable(false)]
		public int Count
		{get{return this.Rows.Count;}}


		#region Property MemberNameColumn
		internal DataColumn MemberNameColumn
		{get{return columnMemberName;}}
		#endregion

		#region Property UniqueNameColumn
		internal DataColumn UniqueNameColumn
		{get{return columnUniqueName;}}
		#endregion

		#region Property ParentUniqueNameColumn
		internal DataColumn ParentUniqueNameColumn
		{get{return columnParentUniqueName;}}
		#endregion

        #region Property MemberCaptionColumn
        internal DataColumn MemberCaptionColumn
		{get{return columnMemberCaption;}}
		#endregion

		#endregion          //---  Properties  ------------

		#region -------------- Index accessor -------------------
		/// <summary>
		///	Handles index accesses to the table's rows
		/// </summary>
		/// <param name="index">Index of row to retrieve</param>
		public MembersRow this [int index] 
		{
			get {return (MembersRow)(this.Rows[index]);}
		}
		#endregion

		#region ----------  Add, New, Enumerator --------------	
		/// <summary>
		/// Handles add of a typed row to the table
		/// </summary>
		public void AddMembersRow (MembersRow row) 
		{
			this.Rows.Add(row);
		}

        /// <summary>
        /// Handles adding a row of parameters.  Returns the new typed row
        /// </summary>
        public MembersRow AddMembersRow(string MemberName, string UniqueName, string ParentUniqueName, string MemberCaption)
        {
            MembersRow rowMembersRow = (MembersRow)(NewRow());
            // Values are matched to columns by position in InitClass order: MemberName,
            // UniqueName, ParentUniqueName, MemberCaption. Reordering the columns would silently
            // swap the values.
            rowMembersRow.ItemArray = new object[] {
					MemberName,
					UniqueName,
                    ParentUniqueName,
                    MemberCaption
                    };
            this.Rows.Add(rowMembersRow);
            return rowMembersRow;
        }

		/// <summary>
		/// Returns an ennumerator for all rows in the table
		/// </summary>
		public System.Collections.IEnumerator GetEnumerator() 
		{
			return this.Rows.GetEnumerator();
		}
		#endregion
		
		/// <summary>
		/// Clones the table's structure - including all Rows, all constraints, and all schema
		/// </summary>
		public override DataTable Clone()
		{
			// InitVars looks the columns up by name in the clone, so the typed accessors read the
			// clone's own columns.
			MembersDataTable cln = ((MembersDataTable)(base.Clone()));
			cln.InitVars();
			return cln;
		}

		/// <summary> Create a new instance of the same Datatable</summary>
		protected override DataTable CreateInstance()
		{
			return new MembersDataTable();
		}

		internal void InitVars()
		{
            // These names must match the ones created in InitClass exactly. A name that is not
            // found leaves its field null.
            columnMemberName=base.Columns["MemberName"];
            columnUniqueName = base.Columns["UniqueName"];
            columnParentUniqueName = base.Columns["ParentUniqueName"];
            columnMemberCaption = base.Columns["MemberCaption"];
        }

        private void InitClass()
        {
		
			//Create new columns, add to table 
            columnMemberName=new DataColumn("MemberName",typeof(string),null,MappingType.Element);
            base.Columns.Add(columnMemberName);

            columnUniqueName=new DataColumn("UniqueName",typeof(string),null,MappingType.Element);
            base.Columns.Add(columnUniqueName);

            columnParentUniqueName=new DataColumn("ParentUniqueName",typeof(string),null,MappingType.Element);
            base.Columns.Add(columnParentUniqueName);

            columnMemberCaption = new DataColumn("MemberCaption", typeof(string), null, MappingType.Element);
            base.Columns.Add(columnMemberCaption);
		} 

		/// <summary>
		/// Handles creation of a blank new row 
		/// </summary>
		public MembersRow NewMembersRow() 
		{
			return (MembersRow)(this.NewRow());
		}

        /// <summary> Create a row from an existing data row</summary>
        protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
        {
            // Every row this table creates comes through here, which lets MembersRow cast its
            // Table to MembersDataTable.
            return new MembersRow(builder);
        }

		/// <summary> return the type of the data rows</summary>
        protected override System.Type GetRowType()
        {
            return typeof(MembersRow);
        }
	}//end MembersDataTable class
}
