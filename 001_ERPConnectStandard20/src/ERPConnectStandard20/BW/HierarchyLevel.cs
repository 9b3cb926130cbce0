namespace ERPConnect.BW
{
	/// <summary>
	/// Summary description for HierarchyLevel.
	/// </summary>
	public class HierarchyLevel
	{
		/// <summary>
		/// Read by HierarchyLevelCollection.Reap, which removes every level still flagged.
		/// </summary>
		internal bool markedForDeath;

		/// <summary>
		/// Back-reference only. It is not kept in step with the hierarchy's Levels collection.
		/// </summary>
		Hierarchy _hierarchy;
		string _Name="";											//Name of the HierarchyLevel 
		string _UniqueName = "";									//Unique Name of the HierarchyLevel
		string _Caption="";											//Caption of the HierarchyLevel

		#region -------------------	 Constructors  ---------------------------------
		/// <summary>
		/// New instance of class HierarchyLevel
		/// </summary>
		public HierarchyLevel()
		{}

		/// <summary>
		/// New instance of class HierarchyLevel with final properties
		/// </summary>
		public HierarchyLevel(Hierarchy Hierarchy,string Name, string UniqueName, string Caption)
		{
			// Fields are written directly. Constructing a level does not add it to the hierarchy's
			// Levels.
			_Name=Name;
			_UniqueName=UniqueName;
			_Caption=Caption;
			_hierarchy=Hierarchy;
		}
		#endregion --------- Constructors  ------------------------------------


		#region -------------------	 Properties  -----------------------------------
        #region Property Hierarchy ---------------------------------
		/// <summary>An instance of the class Hierarchy associated with this instance of class HierarchyLevel</summary>
		public Hierarchy Hierarchy 
		{
			get {return _hierarchy;}
			set {_hierarchy = value;}
        }
        #endregion
        #region Property Name --------------------------------------
		/// <summary>
		/// Name of the HierarchyLevel
		/// </summary>
		public string Name
		{
			get{return _Name;}
			set{_Name=value;}
        }
        #endregion
        #region Property UniqueName --------------------------------
		/// <summary>
		/// Unique Name of the HierarchyLevel
		/// </summary>
		public string UniqueName
		{
			get{return _UniqueName;}
			set{_UniqueName=value;}
        }
        #endregion
        #region Property Caption -----------------------------------
        /// <summary>
		/// Caption to be displayed for HierarchyLevel
		/// </summary>
		public string Caption
		{
			get{return _Caption;}
			set{_Caption=value;}
        }
        #endregion

		#endregion ---------- Properties  -------------------------------------


	}//end of class HierarchyLevel
}//end of NameSpace ERPConnect
