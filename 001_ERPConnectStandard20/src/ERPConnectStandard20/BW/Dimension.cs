using System.Globalization;

namespace ERPConnect.BW
{
	/// <summary>
	/// Summary description for Dimension.
	/// </summary>
	public class Dimension
	{
		/// <summary>
		/// Set by DimensionCollection.MarkForDeath and read by DimensionCollection.Reap. Reap drops
		/// every dimension that still carries the flag, so the code that runs between the two calls
		/// must clear it on each dimension to be kept.
		/// </summary>
		internal bool markedForDeath;

		#region "Variables"
		private R3Connection _Con;											//RFC-Connection
		private string _Name = "";											//Name of Dimension
		private string _UniqueName = "";									//Unique Name of Dimension
		private string _Description = "";									//Description of Dimension
		private string _Caption = "";										//Caption of Dimension
		/// <summary>
		/// Stays "CHAR" when the seven-argument constructor or the parameterless one is used. Only
		/// the nine-argument constructor overwrites it.
		/// </summary>
		private string _DataType = "CHAR";									//SAP Datatype of Dimension
		private bool _IsBWDate = false;										//Indicates Format of Date (BW=legacy YYYYMMDD;ISO=YYYY-MM-DD) default= ISO
		private int _Decimals = 0;											//Number of Decimaldigits if Datatype is AMT or CURR
		private PropertyCollection _Properties = new PropertyCollection();	//Properties of Dimension
		private HierarchyCollection _Hierarchies = new HierarchyCollection();//Hierarchies of Dimension
		/// <summary>
		/// No constructor sets this, so it stays 0 until a caller assigns it.
		/// </summary>
		private int _FlatOrdinal;											//Position in Datatable 
		private bool _SelectForFlatMDX = false;								//Indicates if Dimension should be selected in the extra MDX Statement with parent element.
		private BWCube _Cube;												//Corresponding Cube
		private DimensionType _Type;											//Type of Dimension
		#endregion

		/// <summary>
		/// Create a new instance of class Dimension
		/// </summary>
		public Dimension()
		{
		}

		/// <summary>
		/// Create a new instance of class Dimension
		/// </summary>
		public Dimension(R3Connection Connection, BWCube Cube, string Name, string UniqueName,string Description,string Caption, DimensionType Type)
		{ 
			// Values go through the property setters unchecked, so null or empty names are stored
			// as given.
			this.Name =Name;
			this.UniqueName =UniqueName;
			this.Description =Description;
			this.Caption =Caption;
			this.Type =Type;
			_Con=Connection;
			_Cube=Cube;
		}

        /// <summary>
        /// Create a new instance of class Dimension
        /// </summary>
        public Dimension(R3Connection Connection, BWCube Cube, string Name, string UniqueName, string Description, string Caption, DimensionType Type, string DataType, int Decimals)
        {
            this.Name = Name;
            this.UniqueName = UniqueName;
            this.Description = Description;
            this.Caption = Caption;
            this.Type = Type;
            this.DataType = DataType;
            this.Decimals = Decimals;
            _Con = Connection;
            _Cube = Cube;
        }

        #region -------------------	 Props  ----------------------------------------
		/// <summary>
		/// Associated Connection
		/// </summary>
		public R3Connection Connection
		{
			get{return _Con;}
			set{_Con=value;}
		}

        /// <summary>
        /// Name of Dimension.
        /// Lengh=9 Chars
        /// </summary>
        public string Name
        {
            get { return _Name; }
            set { _Name = value; }
        }

        /// <summary>
        /// Unique Name of Dimension.
        /// Format:[<Cube>].[<Dimension>]
        /// Length= up to 60 Chars
        /// </summary>
        public string UniqueName
        {
            get { return _UniqueName; }
            set { _UniqueName = value; }
        }

        /// <summary>
        /// Describes the Dimension
        /// </summary>
        public string Description
        {
            get { return _Description; }
            set { _Description = value; }
        }
       
		/// <summary>
		/// Spezifies any label
		/// </summary>
		public string Caption
		{
			get{ return _Caption;}
			set{_Caption=value;}
		}

		/// <summary>
		/// Specifies the SAP datatype of the value returned in the result set.
		/// </summary>
        public string DataType
        {
            get { return _DataType; }
            set { _DataType = value; }
        }
        /// <summary>
		/// Indicates a BW-Date
		/// </summary>
		public bool IsBWDate
		{
			get{ return _IsBWDate;}
			set{_IsBWDate=value;}
		}

		/// <summary>
		/// Indicates number of decimalsd of Datatype AMT or CURR
		/// </summary>
		public int Decimals
		{
			get{ return _Decimals;}
            set { _Decimals = value; }
        }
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

		#region Property Cube
		/// <summary>
		/// Cube associated with this instance of class Dimension
		/// </summary>
		public BWCube Cube
		{
			get{ return _Cube;}
			set{_Cube=value;}
		}
		#endregion

		#region Property Type
        /// <summary>
		/// Type of dimension
		/// </summary>
		public DimensionType Type
		{
			get{ return _Type;}
			set{_Type=value;}
		}
		#endregion

		/// <summary>
		/// Defined properties of dimension (SAP terminology:Reporting Features)
		/// </summary>
		public PropertyCollection Properties
		{
			get{return _Properties;}
			set{_Properties=value;}
		}

		/// <summary>
		/// Defined hierarchies of dimension
		/// </summary>
		public HierarchyCollection Hierarchies
		{
			get{return _Hierarchies;}
			set{_Hierarchies=value;}
		}

        /// <summary>
        /// Indicates if children select also the parent element in the MDX statement. This ist only needed if a property like "Description" ist selected. In this case SAP WON'T return the parent element.
        /// </summary>
        public bool SelectForFlatMDX
        {
            get
            {
                // True if either the dimension itself or any one of its properties is flagged.
                // Setting this to false does not clear the properties' flags. For example, with
                // one of three properties flagged, the getter still returns true.
                if (_SelectForFlatMDX) return true;
                for (int i = 0; i < _Properties.Count; i++)
                {
                    if (_Properties[i].SelectForFlatMDX) return true;
                }
                return false;
            }
            set { _SelectForFlatMDX = value; }
        }
		#endregion ------------ Props  -------------------------------------

		
		#region -------------------	 Public Methods  --------------------------------
        /// <summary>
        /// Get all members of this dimension
        /// </summary>
        public MembersDataTable GetMembers()
        {
            // Both row bounds are sent as "0". This overload adds no range of its own.
            return this.GetMembers(0, 0);
        }

        /// <summary>
        /// Get all members of this dimension
        /// </summary>
        public MembersDataTable GetMembers(int StartRow, int EndRow)
		{
			// These checks sit outside the try on purpose. A missing connection or cube fails with
			// its own message instead of being wrapped as a read error.
			if (_Con==null) throw new ERPException(Messages.NoConnectionAssigned);
			if (_Cube==null) throw new ERPException(Messages.NoCubepropertyassignedtoDimensionclass);

			MembersDataTable tbl= new MembersDataTable();

            try
            {
                RFCFunction fncGetMembers = _Con.CreateFunction("BAPI_MDPROVIDER_GET_MEMBERS");
                fncGetMembers.Exports["CUBE_NAM"].ParamValue = Cube.Name;
                fncGetMembers.Exports["DIM_UNAM"].ParamValue = this.UniqueName;
                // The hierarchy unique name is sent empty, so the request names no hierarchy.
                fncGetMembers.Exports["HRY_UNAM"].ParamValue = "";
                // Invariant formatting keeps the row numbers free of culture-specific signs or
                // grouping, so 1500 is sent as "1500".
                fncGetMembers.Exports["START_ROW"].ParamValue = StartRow.ToString(NumberFormatInfo.InvariantInfo);
                fncGetMembers.Exports["END_ROW"].ParamValue = EndRow.ToString(NumberFormatInfo.InvariantInfo);

                fncGetMembers.Execute();

                // Rows are copied in the order the function returns them. Each field is converted
                // with ToString.
                for (int i = 0; i < fncGetMembers.Tables["MEMBERS"].Rows.Count; i++)
                {
                    RFCStructure row = fncGetMembers.Tables["MEMBERS"].Rows[i];
                    tbl.AddMembersRow(row["MEM_NAM"].ToString(), row["MEM_UNAM"].ToString(), row["PARENT_UNAM"].ToString(), row["MEM_CAP"].ToString());
                }
            }
            catch (System.Exception e)
            {
                // Any failure, including from CreateFunction or Execute, is rethrown as
                // ERPException, with the original kept as the inner exception.
                throw new ERPException(Messages.ErrorwhilereadingHierarchies, e);
            }
            return tbl;
		}
		#endregion ------------  Public Methods  ------------------------------------
	}
}
