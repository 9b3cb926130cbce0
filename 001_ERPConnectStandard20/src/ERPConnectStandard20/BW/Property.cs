namespace ERPConnect.BW
{
	/// <summary>
	/// Summary description for Property.
	/// </summary>
	public class Property
	{
		internal bool markedForDeath;

		/// <summary>
		/// No constructor sets this, so it stays 0 until assigned.
		/// </summary>
		private int _FlatOrdinal;							//Position in Datatable 
		/// <summary>
		/// When true, the owning Dimension's SelectForFlatMDX also reports true, whatever the
		/// dimension's own flag is.
		/// </summary>
		private bool _SelectForFlatMDX=false;	//Indicates if Dimension should be selected in the extra MDX Statement with parent element.
		private string _Name="";							//Name of the Property 
		private string _Caption="";						//Caption of the property
		/// <summary>
		/// Stays "CHAR" with the parameterless constructor. The three-argument constructor
		/// overwrites it, even with null.
		/// </summary>
		private string _DataType="CHAR";				//SAP Datatype of Property

		#region -------------------	 Constructors  ---------------------------------
		/// <summary>
		/// New instance of class Property
		/// </summary>
		public Property()
		{}

		/// <summary>
		/// New instance of class Property with final properties
		/// </summary>
		public Property(string Name,string Caption, string DataType)
		{
			// Assigned through the setters without checks, so null values are stored as given.
			this.Name=Name;
			this.Caption=Caption;
			this.DataType=DataType;
		}
		#endregion --------- Constructors  ------------------------------------


		#region -------------------	 Properties  -----------------------------------
		
		#region Property Name
		/// <summary>
		/// Name of the Property
		/// </summary>
		public string Name
		{
			get{return _Name;}
			set{_Name=value;}
		}
		#endregion

		#region Property Caption
		/// <summary>
		/// Caption to be displayed for Property
		/// </summary>
		public string Caption
		{
			get{return _Caption;}
			set{_Caption=value;}
		}
		#endregion

		#region Property FlatOrdinal
		/// <summary>
		/// specifies the column offset within the result set for this data member. The value must be greater than 0.
		/// </summary>
		public int FlatOrdinal
		{
			get{ return _FlatOrdinal;}
			set{_FlatOrdinal=value;}
		}
		#endregion

		#region Property DataType
		/// <summary>
		/// Specifies the SAP datatype of the value returned in the result set.
		/// </summary>
		public string DataType
		{
			get{ return _DataType;}
			set{_DataType=value;}
		}
		#endregion

		#region Property SelectForFlatMDX
		/// <summary>
		/// Selected for MDX SELECT-Clause
		/// </summary>
		public bool SelectForFlatMDX
		{
			get{return _SelectForFlatMDX;}
			set{_SelectForFlatMDX = value;}
		}
		#endregion
		#endregion ---------- Properties  -------------------------------------


	}//end of class Property
}//end of NameSpace ERPConnect
