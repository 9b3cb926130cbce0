namespace ERPConnect.BW
{
	/// <summary>
	/// Summary description for Hierarchy.
	/// </summary>
	public class Hierarchy
	{
		/// <summary>
		/// Read by HierarchyCollection.Reap, which removes every hierarchy still flagged.
		/// </summary>
		internal bool markedForDeath;

		Dimension _dimension;
		string _Name="";											//Name of the Hierarchy 
		string _UniqueName = "";									//Unique Name of the Hierarchy
		string _Caption="";											//Caption of the Hierarchy
		/// <summary>
		/// Starts as an empty collection, so Levels is non-null until a caller assigns null.
		/// </summary>
		HierarchyLevelCollection _Levels = new HierarchyLevelCollection();
		/// <summary>
		/// A plain flag. Unlike Dimension.SelectForFlatMDX, it does not look at the levels.
		/// </summary>
		bool _SelectForFlatMDX = false;

		#region -------------------	 Constructors  ---------------------------------
		/// <summary>
		/// New instance of class Hierarchy
		/// </summary>
		public Hierarchy()
		{}

		/// <summary>
		/// New instance of class Hierarchy with final properties
		/// </summary>
		public Hierarchy(Dimension Dimension,string Name, string UniqueName, string Caption)
		{
			// Fields are written directly. Dimension is only a back-reference: this hierarchy is
			// not added to that dimension's Hierarchies.
			_Name=Name;
			_UniqueName=UniqueName;
			_Caption=Caption;
			_dimension=Dimension;
		}
		#endregion --------- Constructors  ------------------------------------


		#region -------------------	 Properties  -----------------------------------
        #region Property Dimension ---------------------------------
		/// <summary>An instance of the class Dimension associated with this instance of class Hierarchy</summary>
		public Dimension Dimension 
		{
			get {return _dimension;}
			set {_dimension = value;}
        }
        #endregion
        #region Property Name --------------------------------------
		/// <summary>
		/// Name of the Hierarchy
		/// </summary>
		public string Name
		{
			get{return _Name;}
			set{_Name=value;}
        }
        #endregion
        #region Property UniqueName --------------------------------
		/// <summary>
		/// Unique Name of the hierarchy
		/// </summary>
		public string UniqueName
		{
			get{return _UniqueName;}
			set{_UniqueName=value;}
        }
        #endregion
        #region Property Caption -----------------------------------
        /// <summary>
		/// Caption to be displayed for hierarchy
		/// </summary>
		public string Caption
		{
			get{return _Caption;}
			set{_Caption=value;}
        }
        #endregion

		/// <summary>
		/// Collection of associated levels
		/// </summary>
		public HierarchyLevelCollection Levels
		{
			get{return _Levels;}
			set{_Levels=value;}
		}

		/// <summary>
		/// Selected for MDX SELECT-Clause
		/// </summary>
		public bool SelectForFlatMDX
		{
			get{return _SelectForFlatMDX;}
			set{_SelectForFlatMDX = value;}
		}
		#endregion ---------- Properties  -------------------------------------


	}//end of class Hierachy
}//end of NameSpace ERPConnect
