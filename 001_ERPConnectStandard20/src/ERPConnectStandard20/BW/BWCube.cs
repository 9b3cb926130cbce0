/*
 * Wraps a multidimensional cube reached through an R3Connection. It reads the cube's metadata
 * through a chain of BAPI_MDPROVIDER function calls into dimension, measure, hierarchy, level,
 * property and variable collections, builds a flat MDX statement from the items a caller has
 * flagged with SelectForFlatMDX, and runs that statement through MDXExecuter into a DataTable.
 * RefreshMetaData must run before hierarchies, levels and properties can attach, because each of
 * those steps looks its rows up in the Dimensions collection that is filled first. A refresh
 * reuses existing objects matched by name and drops the ones no longer returned, so caller
 * selections survive. The selection and settings can be written to XML and read back without
 * connection details.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Xml;
using System.Text;
using ERPConnect;
using ERPConnect.Queries;
using ERPConnect.Utils;
using Wellano.Xml;
using System.Globalization;

namespace ERPConnect.BW
{
	/// <summary>
	/// Represents a BW element. This is a container for dimensions, measures, and variables
	/// </summary>
	public class BWCube
	{
        /// <summary>
        /// An event which fires for each incoming package (only applicable when PackageSize > 0).
        /// </summary>
		public event OnIncomingPackage IncomingPackage;

        /// <summary>
        /// A delegate for the IncomingPackage event.
        /// </summary>
        public delegate void OnIncomingPackage(BWCube Sender, MDXExecuter mdxexecuter, DataTable PackageResult);

        /// <summary>
        /// Backing field for Name. The setter keeps it non-null, trimmed and upper-case, so later
        /// string operations on Name need no null check.
        /// </summary>
        private string name = string.Empty;

        /// <summary>
        /// Instantiates a new BWCube object.
        /// </summary>
        /// <param name="connection">The R3 connection to associate with this cube.</param>
		public BWCube(R3Connection connection)
		{
			// Every collection is created here and Name goes through its setter as empty, so the
			// object can load from XML without any SAP call. RefreshMetaData still refuses to run
			// until a name is set.
			Connection = connection;
			Dimensions = new DimensionCollection();
			Measures = new DimensionCollection();
			Name = string.Empty;
			Variables = new BWVariableCollection();
		}

        /// <summary>
        /// Gets or sets the name of the BW cube.
        /// </summary>
		public string Name
		{
			get
			{
				return name;
			}
			set
			{
				// Null and empty both collapse to string.Empty, which RefreshMetaData later
				// rejects.
				if (string.IsNullOrEmpty(value))
				{
					name = string.Empty;
					return;
				}
				// Example: " abc " becomes "ABC" and then gets a "$" prefix, giving "$ABC". A name
				// containing "/" such as "x/q1" only becomes "X/Q1", and a name already starting
				// with "$" only gets trimmed and upper-cased. XML loading also assigns through
				// this setter, so saved names are normalized again on load.
				value = value.Trim().ToUpperInvariant();
				if (!value.Contains("/") && !value.StartsWith("$", StringComparison.Ordinal))
				{
					value = "$" + value;
				}
				name = value;
			}
		}

        /// <summary>
        /// An R3 connection to associate with the cube.
        /// </summary>
		public R3Connection Connection { get; set; }

        /// <summary>
        /// Collection of dimensions for this cube.
        /// </summary>
		public DimensionCollection Dimensions { get; set; }

        /// <summary>
        /// Collection of measures for this cube.
        /// </summary>
		public DimensionCollection Measures { get; set; }

        /// <summary>
        /// Collection of BW variables for this cube.
        /// </summary>
		public BWVariableCollection Variables { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to move all extra columns
        /// which come from dimension properties to the left in the result table.
        /// This attribute has no effect unless you <c>Execute</c> after calling <c>GetFlatMDX.</c>
        /// </summary>
		public bool AdjustFlatOutputColumnsOrdinal { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to use FormattedValue instead of the value (if any) in the result table.
        /// </summary>
		public bool UseFormattedValue { get; set; }

        /// <summary>
        /// Get or set the size of a result package.
        /// A value of 0 will swicth off the incoming package event and you will receive a complete result.
        /// You will get multiple results if the size is too small.
        /// If size is too small, incoming package event will be invoked
        /// on each incoming package and finaly, the complete Result will be
        /// assigned as ususal.
        /// </summary>
		public int PackageSize { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to use the new OLAP BAPIs.
        /// </summary>
		public bool UseNewOlapBapis { get; set; }

		/// <summary>
		/// Maps the DIM_TYPE code from the DIMENSIONS table: "1" to Time, "2" to Measure and "4" to
		/// NormalWithNoAggregation. "3" and any unrecognized code give Normal.
		/// </summary>
		static DimensionType ToDimensionType(string rrtDimensionType)
		{
			switch (rrtDimensionType)
			{
				case "3":
					return DimensionType.Normal;
				case "1":
					return DimensionType.Time;
				case "4":
					return DimensionType.NormalWithNoAggregation;
				case "2":
					return DimensionType.Measure;
				default:
					return DimensionType.Normal;
			}
		}

        /// <summary>
        /// Gets information about the dimensions in the cube.
        /// </summary>
        /// <param name="onlyStructures">True = Select only structure info. False = also get description.</param>
		void GetDimensions(bool onlyStructures)
		{
			var cubeName = Name;

			// Sends the cube name and the structure flag ("X" for true, a single blank for false),
			// then reads one row per dimension from the DIMENSIONS table.
			var fun = Connection.CreateFunction("BAPI_MDPROVIDER_GET_DIMENSIONS");
			fun.Exports["CUBE_NAM"].ParamValue = cubeName;
			fun.Exports["ONLY_STRUCTURES"].ParamValue = onlyStructures ? "X" : " ";


            fun.Execute();

            // We get one row for each dimension:
			var rows = fun.Tables["DIMENSIONS"].Rows;
			var n = rows.Count;
			// An empty answer is reported as an unknown cube. The later steps accept zero rows
			// without raising this error.
			if (n == 0)
			{
				throw new ERPException("Could not find cube '" + cubeName + "'");
			}

            var ds = Dimensions;
            // Capacity is raised up front when the answer has more rows than it allows, and it is
            // never lowered.
            if (n > ds.Capacity)
            {
                ds.Capacity = n;
            }

            // Mark-and-reap update: when the collection already holds items, all are marked first,
            // and each row whose DIM_UNAM matches an existing item clears that item's mark. Reap
            // then runs over what stays marked. Reusing objects keeps caller settings such as
            // SelectForFlatMDX and FlatOrdinal across refreshes. An empty collection skips the
            // marking and lookup, so every row becomes a new Dimension.
            var deletableDimensions = ds.Count != 0;
            if (deletableDimensions)
            {
                ds.MarkForDeath();
            }

            for (var i = 0; n > i; i = checked(i + 1))
			{
				var type = ToDimensionType((string)rows[i, "DIM_TYPE"]);
                var uniqueName = (string)rows[i, "DIM_UNAM"];
                Dimension dim = null;
                if (deletableDimensions)
                {
                    if (ds.TryGetValue(uniqueName, out dim))
                    {
                        dim.markedForDeath = false;
                    }
                    else
                    {
                        dim = null;
                    }
                }

                // A new item is added to the collection before its UniqueName is assigned. The
                // fields below are overwritten on every refresh, for reused and new items alike.
                if (dim == null)
                {
                    dim = new Dimension();
                    ds.Add(dim);
                    dim.UniqueName = uniqueName;
                }

                dim.Connection = Connection;
				dim.Cube = this;
				dim.Description = (string)rows[i, "DSCRPTN"];
				dim.Caption = (string) rows[i, "DIM_CAP"];
				dim.Name = (string) rows[i, "DIM_NAM"];
				dim.Type = type;
			}

            if (deletableDimensions)
            {
                ds.Reap();
            }
        }

        /// <summary>
        /// Get information about measures in the cube.
        /// </summary>
        /// <param name="onlyStructures">True = Only structure info. False = Also get description.</param>
		void GetMeasures(bool onlyStructures)
		{
			// Follows the same mark-and-reap update as GetDimensions, against MEASURES rows keyed
			// by MES_UNAM. Unlike dimensions, zero rows raises no error here.
			var fun = Connection.CreateFunction("BAPI_MDPROVIDER_GET_MEASURES");
			fun.Exports["CUBE_NAM"].ParamValue = Name;
			fun.Exports["ONLY_STRUCTURES"].ParamValue = onlyStructures ? "X" : " ";


			fun.Execute();

            // We get one row for each measurement:
			var rows = fun.Tables["MEASURES"].Rows;
			var rowCount = rows.Count;

            var ms = Measures;
            if (rowCount > ms.Capacity)
            {
                ms.Capacity = rowCount;
            }

            var deletableMes = ms.Count != 0;
            if (deletableMes)
            {
                ms.MarkForDeath();
            }

            for (var i = 0; rowCount > i; i = checked (i + 1))
			{
				var dataType = (string) rows[i, "DATA_TYPE"];

				int numPrec;
				// When NUM_PREC is not an integer, decimals are derived from DATA_TYPE: QUAN and
				// DEC give 3, CURR gives 2, FLTP gives 16 and any other type gives 0. For example,
				// a blank NUM_PREC with DATA_TYPE "CURR" yields Decimals 2, while a NUM_PREC of
				// "5" is used as is whatever the type.
				if (!int.TryParse((string)rows[i, "NUM_PREC"], out numPrec))
				{
					switch (dataType)
					{
						case "QUAN":
						case "DEC":
							numPrec = 3;
							break;
						case "CURR":
							numPrec = 2;
							break;
						case "FLTP":
							numPrec = 16;
							break;
						default:
							numPrec = 0;
							break;
					}
				}

                var uniqueName = (string)rows[i, "MES_UNAM"];
                Dimension dim = null;
                if (deletableMes)
                {
                    if (ms.TryGetValue(uniqueName, out dim))
                    {
                        dim.markedForDeath = false;
                    }
                    else
                    {
                        dim = null;
                    }
                }

                if (dim == null)
                {
                    dim = new Dimension();
                    ms.Add(dim);
                    dim.UniqueName = uniqueName;
                }

				dim.Caption = (string) rows[i, "MES_CAP"];
				dim.Connection = Connection;
				dim.Cube = this;
				dim.DataType = dataType;
				dim.Decimals = numPrec;
				dim.Description = (string) rows[i, "DSCRPTN"];
				dim.Name = (string) rows[i, "MES_NAM"];
				// Every measure gets type Measure regardless of the row's content.
				dim.Type = DimensionType.Measure;
			}

            if (deletableMes)
            {
                ms.Reap();
            }
        }

		/// <summary>
		/// Reads HIERARCHIES rows and attaches each one to the Dimension whose unique name is in
		/// DIM_UNAM, so GetDimensions must have run first. Rows that name no known dimension are
		/// dropped.
		/// </summary>
		void GetHierarchies()
		{
			var fun = Connection.CreateFunction("BAPI_MDPROVIDER_GET_HIERARCHYS");
			fun.Exports["CUBE_NAM"].ParamValue = Name;

			fun.Execute();

            // We get one row for each hierarchy:
            var rows = fun.Tables["HIERARCHIES"].Rows;
			int rowCount = rows.Count;

            var dicDims = Dimensions;
            var n = dicDims.Count;
            // hasBeenNew is indexed by dimension position and records which hierarchy collections
            // were empty before this call, so that only the others are marked and later reaped. It
            // is sized from the current count, which relies on Dimensions not changing while the
            // method runs.
            var hasBeenNew = new bool[n];

            // Mark all hierarchies of dimensions as to-be-deleted.
            for (var i = 0; n > i; i = checked(i + 1))
			{
				var col = dicDims[i].Hierarchies;
                var colCount = col.Count;
                if (hasBeenNew[i] = colCount == 0)
                {
                    // Skip all calculations regarding such collections, since they are empty.
                    continue;
                }

                col.MarkForDeath();
            }

            for (var i = 0; rowCount > i; i = checked (i + 1))
			{
				var dimName = (string) rows[i, "DIM_UNAM"];
				// The measures dimension gets no hierarchies.
				if (dimName.Equals("[Measures]", StringComparison.Ordinal))
				{
					continue;
				}
				var hryUniqueName = (string) rows[i, "HRY_UNAM"];
				// A row whose hierarchy unique name equals its dimension's unique name is skipped.
				// For example, a row with both values "[D1]" adds nothing, while "[D1].[H1]" under
				// "[D1]" is kept.
				if (dimName.Equals(hryUniqueName, StringComparison.Ordinal))
				{
					continue;
				}
				Dimension dim;
				if (!dicDims.TryGetValue(dimName, out dim))
				{
					continue;
				}
				var col = dim.Hierarchies;

                Hierarchy hie = null;
                // Here the lookup runs even for collections that were empty; it finds nothing
                // there and falls through to creating a new Hierarchy.
                if (col.TryGetValue(hryUniqueName, out hie))
                {
                    // Not-new collection items should be saved.
                    hie.markedForDeath = false;
                }
                else
                {
                    hie = null;
                }

                if (hie == null)
                {
                    hie = new Hierarchy();
                    col.Add(hie);
                    hie.UniqueName = hryUniqueName;
                }

                hie.Caption = (string)rows[i, "HRY_CAP"];
				hie.Dimension = dim;
				hie.Name = (string) rows[i, "HRY_NAM"];
			}

            // Remove collection items that the RFC didn't recognized.
            for (var i = 0; n > i; i = checked (i + 1))
			{
				// Non-new collections should be curated of the trash (Hierarchies).
                if (hasBeenNew[i])
                {
                    // Skip because collection is new.
                    continue;
                }

                dicDims[i].Hierarchies.Reap();
            }
        }

		/// <summary>
		/// Reads LEVELS rows and attaches each one to a hierarchy found first by DIM_UNAM and then
		/// by HRY_UNAM, so it depends on GetDimensions and GetHierarchies having run. Rows that
		/// match neither are dropped.
		/// </summary>
		void GetLevels()
		{
			var fun = Connection.CreateFunction("BAPI_MDPROVIDER_GET_LEVELS");
			fun.Exports["CUBE_NAM"].ParamValue = Name;

			fun.Execute();

            // We get one row for each level:
            var rows = fun.Tables["LEVELS"].Rows;
			var rowCount = rows.Count;

            var dicDims = Dimensions;
            var n = dicDims.Count;
            // Jagged flags: hasBeenNew[i][j] is true when the level collection of hierarchy j of
            // dimension i was empty before the call. Example: dimension 0 with two hierarchies,
            // where only the second already has levels, gives hasBeenNew[0] = {true, false}, so
            // only the second is marked and later reaped.
            var hasBeenNew = new bool[n][];

            // Mark each hierarchy level as to-be-deleted.
            for (var i = 0; n > i; i = checked(i + 1))
            {
                var dimHierarchies = dicDims[i].Hierarchies;
                var m = dimHierarchies.Count;
                hasBeenNew[i] = new bool[m];
                for (var j = 0; m > j; j = checked(j + 1))
                {
                    var col = dimHierarchies[j].Levels;
                    if (hasBeenNew[i][j] = col.Count == 0)
                    {
                        // Since this collection is empty, skip calculations for this item. It's new and should be skipped.
                        continue;
                    }

                    col.MarkForDeath();
                }
            }

            for (var i = 0; rowCount > i; i = checked (i + 1))
			{
				var dimName = (string) rows[i, "DIM_UNAM"];
				// The same skips as in GetHierarchies apply, so no level is attached to the
				// measures dimension or to a row whose hierarchy name equals its dimension name.
				if (dimName.Equals("[Measures]", StringComparison.Ordinal))
				{
					continue;
				}
				var hryUniqueName = (string) rows[i, "HRY_UNAM"];
                if (dimName.Equals(hryUniqueName, StringComparison.Ordinal))
				{
					continue;
				}
				Dimension dim;
				if (!dicDims.TryGetValue(dimName, out dim))
				{
					continue;
				}

				var col = dim.Hierarchies;
				Hierarchy hr;
				if (!col.TryGetValue(hryUniqueName, out hr))
				{
					continue;
				}

				var lvlUniqueName = (string) rows[i, "LVL_UNAM"];
                HierarchyLevel lvl = null;
                var levelCollection = hr.Levels;
                if (levelCollection.TryGetValue(lvlUniqueName, out lvl))
                {
                    lvl.markedForDeath = false;
                }
                else
                {
                    lvl = null;
                }

                if (lvl == null)
                {
                    lvl = new HierarchyLevel();
                    levelCollection.Add(lvl);
                    lvl.UniqueName = lvlUniqueName;
                }

                lvl.Caption = (string)rows[i, "LVL_CAP"];
				lvl.Hierarchy = hr;
				lvl.Name = (string) rows[i, "LVL_NAM"];
			}

            for (var i = 0; n > i; i = checked(i + 1))
            {
                var dimHierarchies = dicDims[i].Hierarchies;
                // The inner bound is read again from the hierarchy count. It equals the size
                // recorded in hasBeenNew[i] because this method adds no hierarchies.
                for (int m = dimHierarchies.Count, j = 0; m > j; j = checked(j + 1))
                {
                    // Non-new collections should be curated.
                    if (hasBeenNew[i][j])
                    {
                        continue;
                    }

                    dimHierarchies[j].Levels.Reap();
                }
            }
        }

		/// <summary>
		/// Reads PROPERTIES rows and keeps only those whose PRPTY_TYPE is "1". Each dimension's
		/// Properties are updated by property name (PRPTY_NAM), using the same per-dimension
		/// mark-and-reap pattern as hierarchies.
		/// </summary>
		void GetProperties()
		{
			var fun = Connection.CreateFunction("BAPI_MDPROVIDER_GET_PROPERTIES");
			fun.Exports["CUBE_NAM"].ParamValue = Name;


			fun.Execute();

            // We get one row for each property:
			var rows = fun.Tables["PROPERTIES"].Rows;
			var rowCount = rows.Count;

            var dicDims = Dimensions;
            var n = dicDims.Count;
            var hasBeenNew = new bool[n];

            // Mark everything as to-be-deleted.
            for (var i = 0; n > i; i = checked(i + 1))
            {
                var col = dicDims[i].Properties;
                if (hasBeenNew[i] = col.Count == 0)
                {
                    // Everything new, therefore everything should also be saved.
                    continue;
                }

                col.MarkForDeath();
            }

            for (var i = 0; rowCount > i; i = checked (i + 1))
			{
				// Any PRPTY_TYPE other than exactly "1" is ignored. Calling Equals on the constant
				// also returns false for a null value instead of throwing.
				if (!"1".Equals((string) rows[i, "PRPTY_TYPE"], StringComparison.Ordinal))
				{
					continue;
				}
				var dimName = (string) rows[i, "DIM_UNAM"];
				Dimension dim;
				if (!dicDims.TryGetValue(dimName, out dim))
				{
					continue;
				}

				var col = dim.Properties;

                Property pTemp = null;
                var propertyName = (string)rows[i, "PRPTY_NAM"];
                // Properties are matched by Name, not by a unique name, and the lookup runs
                // whether or not the collection was empty before.
                if (col.TryGetValue(propertyName, out pTemp))
                {
                    // Non-new properties should be saved.
                    pTemp.markedForDeath = false;
                }
                else
                {
                    pTemp = null;
                }
                if (pTemp == null)
                {
                    pTemp = new Property();
                    col.Add(pTemp);
                    pTemp.Name = propertyName;
                }

				pTemp.Caption = (string) rows[i, "PRPTY_CAP"];
				pTemp.DataType = (string) rows[i, "DATA_TYPE"];
			}

            // Reap all non-new collections from collection items that the RFC didn't recognize.
            for (var i = 0; n > i; i = checked(i + 1))
            {
                // Non-new collections should be curated of the garbage.
                if (hasBeenNew[i])
                {
                    // Skip because collection is new.
                    continue;
                }

                dicDims[i].Properties.Reap();
            }
        }

		/// <summary>
		/// Maps VAR_SELC_TYPE: "2" to Interval, "3" to Complex and "4" to MultipleSingle. Any other
		/// code, "1" included, gives Single.
		/// </summary>
		static BWVariableSelectionType ToBWVariableSelectionType(string rrtVSelcTp)
		{
			switch (rrtVSelcTp)
			{
				case "2":
					return BWVariableSelectionType.Interval;
				case "3":
					return BWVariableSelectionType.Complex;
				case "4":
					return BWVariableSelectionType.MultipleSingle;
				default:
					return BWVariableSelectionType.Single;
			}
		}

		/// <summary>
		/// Maps VAR_TYPE: "1" to Member, "2" to Numeric and "3" to Hierarchy. Unknown codes also
		/// fall back to Member.
		/// </summary>
		static BWVariableType ToBWVariableType(string rrtVType)
		{
			switch (rrtVType)
			{
				case "1":
					return BWVariableType.Member;
				case "2":
					return BWVariableType.Numeric;
				case "3":
					return BWVariableType.Hierarchy;
				default:
					return BWVariableType.Member;
			}
		}

		/// <summary>
		/// When the value starts with the prefix, strips that prefix and the last character; other
		/// values come back unchanged. Example: value "[D1].[100]" with prefix "[D1].[" (prefix
		/// length 6, value length 10) returns Substring(6, 3), which is "100".
		/// </summary>
		static string RemoveBrackets(string value, string prefix)
		{
			var n = prefix.Length;
			if (!value.StartsWith(prefix, StringComparison.Ordinal))
			{
				return value;
			}
			return value.Substring(n, checked (value.Length - n - 1));
		}

		/// <summary>
		/// Reads VARIABLES rows into Variables, keyed by the bracket-stripped VAR_NAM, with the
		/// same mark-and-reap update as dimensions.
		/// </summary>
		void GetVariables()
		{
			var fun = Connection.CreateFunction("BAPI_MDPROVIDER_GET_VARIABLES");
			fun.Exports["CUBE_NAM"].ParamValue = Name;


			fun.Execute();

            // We get one row for each variable:
			var rows = fun.Tables["VARIABLES"].Rows;
			var rowCount = rows.Count;

            var vs = Variables;
            if (rowCount > vs.Capacity)
            {
                vs.Capacity = rowCount;
            }

            var deletableVariables = vs.Count != 0;
            if (deletableVariables)
            {
                vs.MarkForDeath();
            }

            for (var i = 0; rowCount > i; i = checked(i + 1))
			{
				var variableSelectionType = ToBWVariableSelectionType((string) rows[i, "VAR_SELC_TYPE"]);
				var variableType = ToBWVariableType((string) rows[i, "VAR_TYPE"]);
				// A VAR_NAM of "[V1]" is stored as "V1". GetFlatMDX adds the brackets back when it
				// writes the SAP VARIABLES clause.
				var name = RemoveBrackets((string) rows[i, "VAR_NAM"], "[");
				var referenceDimensionName = ((string) rows[i, "REF_DIM"]);
				// Default values arrive as members qualified by the reference dimension, so the
				// prefix REF_DIM + ".[" and the closing bracket are removed. A default that lacks
				// this prefix, such as an empty one, is kept as is.
				var referenceDimensionPrefix = referenceDimensionName + ".[";
				var low = RemoveBrackets((string) rows[i, "DFLT_LOW"], referenceDimensionPrefix);
				var high = RemoveBrackets((string) rows[i, "DFLT_HIGH"], referenceDimensionPrefix);

				// Only an entry type of exactly "0" makes the variable optional; every other code
				// marks it Required.
				var required = !"0".Equals((string) rows[i, "VAR_ENTRY_TYPE"], StringComparison.Ordinal);

                BWVariable v = null;

                if (deletableVariables)
                {
                    if (vs.TryGetValue(name, out v))
                    {
                        // Non-new variables should be saved.
                        v.markedForDeath = false;
                    }
                    else
                    {
                        v = null;
                    }
                }

                // Default values go into a variable only when it is created. A reused variable
                // keeps whatever values the caller set, while its caption, type and the other
                // metadata below are refreshed.
                if (v == null)
                {
                    v = new BWVariable();
                    vs.Add(v);
                    v.Name = name;
                    v.SetValues(low, high);
                }

                v.Caption = (string)rows[i, "VAR_CAP"];
                v.Cube = this;
				v.DataType = (string) rows[i, "DATA_TYPE"];
				v.ReferenceDimensionName = referenceDimensionName;
				v.Required = required;
				v.SelectionType = variableSelectionType;
				v.Type = variableType;
			}

            if (deletableVariables)
            {
                vs.Reap();
            }
        }

        /// <summary>
        /// Creates a new BW cube.
        /// </summary>
        /// <param name="cubeName">The name of the BW cube to create. Must not be null.</param>
		public void CreateCube(string cubeName)
		{
			// A null name throws before anything is cleared. Clearing the collections makes the
			// following refresh take the new-item path everywhere, so no selection from the
			// previous cube survives.
			Name = cubeName ?? throw new ArgumentNullException("cubeName");
            Dimensions.Clear();
            Measures.Clear();
            Variables.Clear();
            RefreshMetaData();
        }
        
        /// <summary>
        /// Refreshes the cube MetaData from SAP.
        /// </summary>
        public void RefreshMetaData()
        {
            // Defaults to structure-only reads.
            RefreshMetaData(true);
        }

        /// <summary>
        /// Refreshes the cube MetaData from SAP.
        /// </summary>
        /// <param name="onlyStructures">`true' if you want to receive only structures, without captions or descriptions. `false' if you want everything.</param>
		public void RefreshMetaData(bool onlyStructures)
		{
			// The name must be set first, through CreateCube, the Name property or an XML load.
			if (string.IsNullOrEmpty(Name))
			{
				throw new InvalidOperationException("name is null or empty");
			}

			// Order matters: hierarchies, levels and properties are attached to dimensions by
			// unique name, and levels are attached to hierarchies. So dimensions come first and
			// hierarchies come before levels.
			GetDimensions(onlyStructures);
			GetMeasures(onlyStructures);

			// Failures while reading hierarchies or levels are wrapped in an ERPException that
			// carries the original as its inner exception. Errors from the other steps propagate
			// unchanged.
			try
			{
				GetHierarchies();
				GetLevels();
			}
			catch (Exception e)
			{
				throw new ERPException(Messages.ErrorwhilereadingHierarchies, e);
			}

			GetProperties();
			GetVariables();
		}

		/// <summary>
		/// Looks up DATS-typed field names in DD03L through ReadTable, for a table name derived
		/// from the cube name. Example: Name "$ABC" is trimmed of "$" to "ABC" and cut at its first
		/// "/" (no change here), giving TABNAME = '/BI0/VABC2'. A missing Connection throws before
		/// any read.
		/// </summary>
		string[] GetBWDateColumnNames()
		{
			if (Connection == null)
			{
				throw new ERPException(Messages.NoConnectionAssigned);
			}
				
			var rt = new ReadTable(Connection);
			rt.AddField("FIELDNAME");

			var name = Name;
			name = name.Trim('$');
			name = name.Split('/')[0];
			// Single quotes are doubled so the name stays one literal inside the WHERE clause.
			name = name.Replace("'", "''");
			rt.WhereClause = "DATATYPE = 'DATS' AND TABNAME = '/BI0/V" + name + "2'";
			rt.TableName = "DD03L";


			rt.Run();

			// The result table is disposed once its field names are copied into the returned
			// array. The array is empty when no field matches.
			using (var dt = rt.Result)
			{
				var names = new string[dt.Rows.Count];
				for(var i = 0;i<dt.Rows.Count;i = checked (i + 1))
				{
					names[i] = dt.Rows[i]["FIELDNAME"].ToString();
				}
				return names;
			}
		}

		/// <summary>
		/// Marks the dimensions whose fields are BW date fields.
		/// </summary>
		public void SetBWDateFlags()
		{
			// Every dimension's flag is reset first, then set when its Name equals one of the
			// returned field names under an ordinal, case-sensitive comparison. Measures are not
			// touched, and each call performs one table read.
			var names = GetBWDateColumnNames();
			var n = names.Length;
			var col = Dimensions;
            var m = col.Count;
            for (var i = 0; m > i; i = checked (i + 1))
			{
				col[i].IsBWDate = false;
				for (var j = 0; n > j; j = checked(j + 1))
				{
					if (col[i].Name.Equals(names[j], StringComparison.Ordinal))
					{
						Dimensions[i].IsBWDate = true;
						break;
					}
				}
			}
		}

        /// <summary>
        /// Gets a string representation of dimensions, measures, variables for this cube.
        /// </summary>
        /// <returns>A string.</returns>
		public override string ToString()
		{
			// Lists, for every dimension and measure, the name and unique name and then the
			// caption, with properties indented by "-->". The variables' own text follows, and
			// lines end with CRLF.
			var msg = "";
			msg = msg + "CubeName: " + Name + "\r\n\r\n";
			msg += "Dimensions:\r\n";
			for (var i = 0; i < Dimensions.Count; i = checked(i + 1))
			{
				msg = msg + "-" + Dimensions[i].Name + " / " + Dimensions[i].UniqueName + "\r\n";
				msg = msg + "-" + Dimensions[i].Caption + "\r\n";
				for (var j = 0; j < Dimensions[i].Properties.Count; j = checked(j + 1))
				{
					msg = msg + "-->" + Dimensions[i].Properties[j].Name + ", " + Dimensions[i].Properties[j].Caption + "\r\n";
				}
			}
			msg += "\r\nMeasures:\r\n";
			for (var k = 0; k < Measures.Count; k = checked(k + 1))
			{
				msg = msg + "-" + Measures[k].Name + " / " + Measures[k].UniqueName + "\r\n";
				msg = msg + "-" + Measures[k].Caption + "\r\n";
				for (var l = 0; l < Measures[k].Properties.Count; l = checked(l + 1))
				{
					msg = msg + "-->" + Measures[k].Properties[l].Name + ", " + Measures[k].Properties[l].Caption + "\r\n";
				}
			}
			msg += Variables.ToString();
			return msg;
		}

        /// <summary>
        /// Selects all properties, dimensions, measures for this cube.
        /// </summary>
        public void SelectAllForFlatMDX()
        {
            // Selects every dimension, every dimension property and every measure, and gives each
            // a FlatOrdinal of 100; hierarchies are left as they are. When
            // AdjustFlatOutputColumnsOrdinal is set, Execute spreads the equal ordinals apart by
            // bumping each duplicate to the next free value, in the order it walks the items.
            for (var i = 0L; Dimensions.Count > i; i = checked(i + 1L))
            {
                for (var j = 0L; Dimensions[(int)i].Properties.Count > j; j = checked(j + 1L))
                {
                    Dimensions[(int)i].Properties[(int)j].SelectForFlatMDX = true;
                    Dimensions[(int)i].Properties[(int)j].FlatOrdinal = 100;
                }
                Dimensions[(int)i].SelectForFlatMDX = true;
                Dimensions[(int)i].FlatOrdinal = 100;
            }
            for (var k = 0L; Measures.Count > k; k = checked (k + 1L))
            {
                Measures[(int)k].SelectForFlatMDX = true;
                Measures[(int)k].FlatOrdinal = 100;
            }
        }

        /// <summary>
        /// Assembles the MDX for selected properties, dimensions, measures, and variables.
        /// This can be executed by calling <c>Execute</c> and retrieving the <c>Result</c>. This function changes
        /// the <c>Result</c> statement by adding to it if called more than once without executing an asynchronous
        /// call in the meantime.
        /// </summary>
        /// <returns>The MDX to be run (either independently or as a part of <c>Execute</c>).</returns>
        public string GetFlatMDX()
        {
            var mdx = "";
            // The column axis lists the unique names of the selected measures, separated by
            // commas. With M1 and M2 selected it reads "SELECT {[M1],[M2]} ON COLUMNS ", and with
            // none selected the braces stay empty.
            mdx = "SELECT {";
            var flag = false;
            int i;
            for (i = 0; i < Measures.Count; i = checked (i + 1))
            {
                if (!Measures[i].SelectForFlatMDX)
                {
                    continue;
                }
                mdx = mdx + (flag ? "," : "") + Measures[i].UniqueName;
                flag = true;
            }
            mdx += "} ON COLUMNS ";
            var flag2 = false;
            var text = "";
            // The row axis nests CROSSJOIN calls in order. Selected dimension D1 gives
            // "[D1].[LEVEL01].MEMBERS", adding D2 wraps it as
            // "CROSSJOIN([D1].[LEVEL01].MEMBERS,[D2].[LEVEL01].MEMBERS) ", and a third dimension
            // wraps that again. Every level of a selected hierarchy joins the same chain as
            // "<level unique name>.MEMBERS", whether or not its dimension is selected.
            for (i = 0; i < Dimensions.Count; i = checked(i + 1))
            {
                if (Dimensions[i].SelectForFlatMDX)
                {
                    if (!flag2)
                    {
                        text = text + Dimensions[i].UniqueName + ".[LEVEL01].MEMBERS";
                    }
                    else
                    {
                        text = "CROSSJOIN(" + text + "," + Dimensions[i].UniqueName + ".[LEVEL01].MEMBERS) ";
                    }
                    flag2 = true;
                }
                foreach (Hierarchy hierarchy in Dimensions[i].Hierarchies)
                {
                    if (!hierarchy.SelectForFlatMDX)
                    {
                        continue;
                    }
                    foreach (HierarchyLevel hierarchyLevel in hierarchy.Levels)
                    {
                        if (!flag2)
                        {
                            text = text + hierarchyLevel.UniqueName + ".MEMBERS";
                        }
                        else
                        {
                            text = "CROSSJOIN(" + text + "," + hierarchyLevel.UniqueName + ".MEMBERS) ";
                        }
                        flag2 = true;
                    }
                }
            }
            // NON EMPTY is applied only when there is a row axis. flag2 later also decides whether
            // "ON ROWS" is written.
            if (flag2)
            {
                mdx = mdx + ", NON EMPTY " + text;
            }
            // Properties are emitted only for selected dimensions, each as dimension unique name
            // plus property name, comma-separated after a single DIMENSION PROPERTIES keyword.
            // With PackageSize above 0, MEMBER_CAPTION is requested first, for example " DIMENSION
            // PROPERTIES MEMBER_CAPTION, [D1].P1, [D1].P2".
            flag = false;
            for (i = 0; i < Dimensions.Count; i = checked(i + 1))
            {
                if (!Dimensions[i].SelectForFlatMDX)
                {
                    continue;
                }
                for (var num = 0; num < Dimensions[i].Properties.Count; num = checked(num + 1))
                {
                    if (Dimensions[i].Properties[num].SelectForFlatMDX)
                    {
                        if (!flag)
                        {
                            if (PackageSize > 0)
                            {
                                mdx = mdx + " DIMENSION PROPERTIES MEMBER_CAPTION, " + Dimensions[i].UniqueName + "." + Dimensions[i].Properties[num].Name;
                            }
                            else
                            {
                                mdx = mdx + " DIMENSION PROPERTIES " + Dimensions[i].UniqueName + "." + Dimensions[i].Properties[num].Name;
                            }
                        }
                        else
                        {
                            mdx = mdx + ", " + Dimensions[i].UniqueName + "." + Dimensions[i].Properties[num].Name;
                        }
                        flag = true;
                    }
                }
            }
            if (flag2)
            {
                mdx += " ON ROWS ";
            }
            // The cube name goes in brackets as stored, for example "FROM [$ABC] ".
            mdx = mdx + "FROM [" + Name + "] ";
            // varFlag makes " SAP VARIABLES " appear once, before the first variable that
            // contributes a value. Variables with nothing to contribute are skipped without any
            // output.
            var varFlag = true;
            foreach (BWVariable variable in Variables)
            {
                // Complex and MultipleSingle variables write one clause per entry in
                // ComplexRanges, each repeating the variable name, and are skipped when that list
                // is empty. All other selection types use SingleRange only.
                if (variable.SelectionType == BWVariableSelectionType.Complex || variable.SelectionType == BWVariableSelectionType.MultipleSingle)
                {
                    if (variable.ComplexRanges.Count <= 0)
                    {
                        continue;
                    }
                    if (varFlag)
                    {
                        mdx += " SAP VARIABLES ";
                    }
                    foreach (Range range in variable.ComplexRanges)
                    {
                        mdx = mdx + "[" + variable.Name + "] ";
                        mdx = mdx + (range.Sign == Sign.Include ? " INCLUDING " : " EXCLUDING ");
                        if (range.Option == RangeOption.Between)
                        {
                            // Between joins low and high with a colon. A Member variable with
                            // reference dimension [D1] and a range from 1 to 5 gives
                            // "[D1].[1]:[D1].[5] "; any other type gives " 1:5 ".
                            mdx = ((variable.Type != BWVariableType.Member) ? (mdx + " " + range.LowValue + ":" + range.HighValue + " ") : (mdx + variable.ReferenceDimensionName + ".[" + range.LowValue + "]:" + variable.ReferenceDimensionName + ".[" + range.HighValue + "] "));
                            continue;
                        }
                        // Only GreaterThan, LessThan, the two or-equal options and NotEquals add
                        // an operator. Equals and the remaining options write the value directly
                        // after INCLUDING or EXCLUDING, for example "[V1]  INCLUDING [D1].[7] ".
                        if (range.Option == RangeOption.GreaterThan)
                        {
                            mdx += " > ";
                        }
                        if (range.Option == RangeOption.LessThan)
                        {
                            mdx += " < ";
                        }
                        if (range.Option == RangeOption.GreaterThanOrEqualTo)
                        {
                            mdx += " >= ";
                        }
                        if (range.Option == RangeOption.LessThanOrEqualTo)
                        {
                            mdx += " <= ";
                        }
                        if (range.Option == RangeOption.NotEquals)
                        {
                            mdx += " <> ";
                        }
                        mdx = ((variable.Type != BWVariableType.Member) ? (mdx + " " + range.LowValue + " ") : (mdx + variable.ReferenceDimensionName + ".[" + range.LowValue + "] "));
                    }
                    varFlag = false;
                }
                else
                {
                    // A SingleRange whose LowValue is empty contributes nothing, so the variable
                    // is left out.
                    if (variable.SingleRange.LowValue.Equals(""))
                    {
                        continue;
                    }
                    if (varFlag)
                    {
                        mdx += " SAP VARIABLES ";
                    }
                    // The single-range branch writes the same clause shapes as one complex range.
                    mdx = mdx + "[" + variable.Name + "] ";
                    mdx = mdx + (variable.SingleRange.Sign == Sign.Include ? " INCLUDING " : " EXCLUDING ");
                    if (variable.SingleRange.Option == RangeOption.Between)
                    {
                        mdx = ((variable.Type != BWVariableType.Member) ? (mdx + " " + variable.SingleRange.LowValue + ":" + variable.SingleRange.HighValue + " ") : (mdx + variable.ReferenceDimensionName + ".[" + variable.SingleRange.LowValue + "]:" + variable.ReferenceDimensionName + ".[" + variable.SingleRange.HighValue + "] "));
                    }
                    else
                    {
                        if (variable.SingleRange.Option == RangeOption.GreaterThan)
                        {
                            mdx += " > ";
                        }
                        if (variable.SingleRange.Option == RangeOption.LessThan)
                        {
                            mdx += " < ";
                        }
                        if (variable.SingleRange.Option == RangeOption.GreaterThanOrEqualTo)
                        {
                            mdx += " >= ";
                        }
                        if (variable.SingleRange.Option == RangeOption.LessThanOrEqualTo)
                        {
                            mdx += " <= ";
                        }
                        if (variable.SingleRange.Option == RangeOption.NotEquals)
                        {
                            mdx += " <> ";
                        }
                        mdx = ((variable.Type != BWVariableType.Member) ? (mdx + " " + variable.SingleRange.LowValue + " ") : (mdx + variable.ReferenceDimensionName + ".[" + variable.SingleRange.LowValue + "] "));
                    }
                    varFlag = false;
                }
            }
            return mdx;
        }

        /// <summary>
        /// Executes the BW cube, using the current configuration.
        /// </summary>
        /// <returns>A <c>DataTable</c> holding the result.</returns>
		public DataTable Execute()
		{
			// Always builds the statement fresh from the current selection and variable values.
			return Execute(GetFlatMDX());
		}

        /// <summary>
        /// Executes the given MDX statement.
        /// </summary>
        /// <param name="mdx">The MDX statement to run.</param>
        /// <returns>A <c>DataTable</c> holding the result.</returns>
		DataTable Execute(string mdx)
		{
			// A new MDXExecuter is built per call and given the cube's package, formatting and
			// BAPI settings. The package handler is attached only when PackageSize is positive, so
			// IncomingPackage never fires otherwise.
			MDXExecuter mde = new MDXExecuter(Connection);
            mde.UseNewOlapBapis = UseNewOlapBapis;
            mde.UseFormattedValue = UseFormattedValue;
            mde.PackageSize = PackageSize;
            if (PackageSize > 0)
            {
                mde.IncomingPackage += new MDXExecuter.OnIncomingPackage(mdxexec_IncomingPackage);
            }
            mde.MDX = mdx;
            mde.Execute();

            DataTable result = mde.Result;

            // Captions rely on the executer's column order: selected dimensions first in
            // collection order, then the selected properties of selected dimensions. Measure
            // columns keep their own captions.
            SetCaptionForDestination(result);

            // Reordering maps each selected item to the result column at the same running index,
            // keyed by FlatOrdinal in a SortedList. It follows the order SetCaptionForDestination
            // assumes, followed by the selected measures. A taken ordinal is bumped until free,
            // and the bumped value is written back to the item. Example: D1 100, D2 100, property
            // P1 5 and measure M1 100 become 100, 101, 5 and 102, giving columns P1, D1, D2, M1.
            if (AdjustFlatOutputColumnsOrdinal == true)
            {
                SortedList colOrd = new SortedList();
                int colIndex = 0;

                for (int i = 0; i < Dimensions.Count;i=checked(i+1))
                {
                    if (Dimensions[i].SelectForFlatMDX == true)
                    {
                        while(colOrd.Contains(Dimensions[i].FlatOrdinal))
                        {
                            Dimensions[i].FlatOrdinal = checked (Dimensions[i].FlatOrdinal + 1);
                        }
                        colOrd.Add(Dimensions[i].FlatOrdinal, result.Columns[colIndex].ColumnName);
                        colIndex=checked(colIndex+1);
                    }
                }

                for (int j = 0; j<Dimensions.Count;j=checked(j+1))
                {
                    if (Dimensions[j].SelectForFlatMDX == true)
                    {
                        for (int k = 0;k<checked(Dimensions[j].Properties.Count);k=checked(k+1))
                        {
                            if (Dimensions[j].Properties[k].SelectForFlatMDX==true)
                            {
                                while(colOrd.Contains(Dimensions[j].Properties[k].FlatOrdinal))
                                {
                                    Dimensions[j].Properties[k].FlatOrdinal = checked (Dimensions[j].Properties[k].FlatOrdinal + 1);
                                }
                                colOrd.Add(Dimensions[j].Properties[k].FlatOrdinal, result.Columns[colIndex].ColumnName);
                                colIndex = checked(colIndex+1);
                            }
                        }
                    }
                }
                for (int k = 0;k<Measures.Count;k=checked(k+1))
                {
                    if (Measures[k].SelectForFlatMDX==true)
                    {
                        while(colOrd.Contains(Measures[k].FlatOrdinal))
                        {
                            Measures[k].FlatOrdinal = checked (Measures[k].FlatOrdinal + 1);
                        }
                        colOrd.Add(Measures[k].FlatOrdinal, result.Columns[colIndex].ColumnName);
                        colIndex = checked(colIndex+1);
                    }
                }

                // The new table gets only the columns registered in colOrd, in ascending ordinal
                // order, and copies each column's type and caption by name.
                DataTable resultAdjusted = new DataTable();
                resultAdjusted.BeginInit();
                for (int i2 = 0; i2 < checked(colOrd.Count); i2 = checked(i2 + 1))
                {
                    string colName = colOrd.GetByIndex(i2).ToString();
                    DataColumn col = new DataColumn(colName);
                    col.DataType = result.Columns[colName].DataType;
                    col.Caption = result.Columns[colName].Caption;
                    resultAdjusted.Columns.Add(col);
                }
                resultAdjusted.EndInit();

                // Rows are copied value by value, reading each source column by name and writing
                // it at its new position.
                for (int l = 0; l < result.Rows.Count; l = checked(l + 1))
                {
                    DataRow newRow = resultAdjusted.NewRow();
                    for (int l2 = 0; l2 < checked(colOrd.Count); l2 = checked(l2 + 1))
                    {
                        newRow[l2] = result.Rows[l][colOrd.GetByIndex(l2).ToString()];
                    }
                    resultAdjusted.Rows.Add(newRow);
                }
                return resultAdjusted;
            }
			return result;
		}

		/// <summary>
		/// Walks the columns with a running index. Each selected dimension takes one column,
		/// captioned with its Description. Then each selected property of a selected dimension
		/// takes one, captioned "dimension caption - property caption" with both parts trimmed, for
		/// example "Customer - City". Each incoming package is captioned the same way.
		/// </summary>
		void SetCaptionForDestination(DataTable dest)
		{
			int loop = 0;
			for (int i = 0; i < Dimensions.Count;i=checked(i+1))
			{
				if (Dimensions[i].SelectForFlatMDX == true)
				{
					dest.Columns[loop].Caption = Dimensions[i].Description;
					loop=checked(loop+1);
				}
			}
			for (int i = 0; i < Dimensions.Count;i=checked(i+1))
			{
				if (Dimensions[i].SelectForFlatMDX==true)
				{
					for (int j = 0;j<Dimensions[i].Properties.Count;j=checked(j+1))
					{
						if (Dimensions[i].Properties[j].SelectForFlatMDX == true)
						{
							dest.Columns[loop].Caption = Dimensions[i].Caption.Trim() + " - " + Dimensions[i].Properties[j].Caption.Trim();
							loop=checked(loop+1);
						}
					}
				}
			}
		}

        /// <summary>
        /// Saves the settings, excluding connection details, to an XML file. This pulls data from <c>SaveToXML</c>.
        /// </summary>
        /// <param name="Filename">The file to save the XML to.</param>
		public void SaveToXML(string Filename)
		{
			// The string from SaveToXML() is parsed and then saved through XmlDocument, so it must
			// be well-formed; a parse failure happens before the file is touched.
			var xDocument = new XmlDocument();
			xDocument.LoadXml(SaveToXML());
			xDocument.Save(Filename);
		}

        /// <summary>
        /// Compiles the settings, excluding connection details, in XML form.
        /// </summary>
        /// <returns>A <c>string</c> carrying the XML cube.</returns>
		public string SaveToXML()
		{
			// Writes an ISO-8859-1 declaration and a BWCube root that holds Dimensions, Measures
			// and Variables. Connection, PackageSize and the other execution settings are not
			// written, and booleans are written as "X" or an empty value.
			var sb = new StringBuilder();
			sb.Append("<?xml version=\"1.0\" encoding=\"ISO-8859-1\" ?>");
			sb.Append("<BWCube Name=\"" + Name + "\">");
			sb.Append("<Dimensions>");
			DimensionCollectionToXML(sb, Dimensions);
			sb.Append("</Dimensions>");
			sb.Append("<Measures>");
			DimensionCollectionToXML(sb, Measures);
			sb.Append("</Measures>");
			sb.Append("<Variables>");
			VariableCollectionToXML(sb, Variables);
			sb.Append("</Variables>");
			sb.Append("</BWCube>");
			return sb.ToString();
		}

		/// <summary>
		/// Writes one Dimension element per item, with attributes and nested Properties and
		/// Hierarchies. Decimals uses the invariant culture so the number reads back the same under
		/// any locale. Text attributes go through XmlHelper.AppendXMLString, while Type and
		/// DataType are appended directly.
		/// </summary>
		static void DimensionCollectionToXML(StringBuilder b, DimensionCollection col)
		{
			for (var i = 0; i < col.Count; i = checked(i + 1))
			{
				b.Append("<Dimension  UniqueName=\"");
				XmlHelper.AppendXMLString(b, col[i].UniqueName);
				b.Append("\"  Name=\"");
				XmlHelper.AppendXMLString(b, col[i].Name);
				b.Append("\" Caption=\"");
				XmlHelper.AppendXMLString(b, col[i].Caption);
				b.Append("\" Type=\"");
				b.Append(col[i].Type.ToString());
				b.Append("\" DataType=\"");
				b.Append(col[i].DataType);
				b.Append("\" Decimals=\"");
				b.Append(col[i].Decimals.ToString(CultureInfo.InvariantCulture));
				b.Append("\" SelectForFlatMDX=\"");
				b.Append(col[i].SelectForFlatMDX ? "X" : "");
				b.Append("\" Description=\"");
				XmlHelper.AppendXMLString(b, col[i].Description);
				b.Append("\" IsBWDate=\"");
				b.Append(col[i].IsBWDate ? "X" : "");
				b.Append("\"><Properties>");
				PropertiesCollectionToXML(b, col[i].Properties);
				b.Append("</Properties>");
				b.Append("<Hierarchies>");
				HierarchyCollectionToXML(b, col[i].Hierarchies);
				b.Append("</Hierarchies>");
				b.Append("</Dimension>");
			}
		}

		/// <summary>
		/// Writes each variable's metadata as attributes and its values as a SingleRange element
		/// plus a ComplexRanges list of Range elements; XMLToVariableCollection reads both back.
		/// </summary>
		static void VariableCollectionToXML(StringBuilder b, BWVariableCollection col)
		{
			for (var i = 0; i < col.Count; i = checked(i + 1))
			{
				b.Append("<Variable ");
				b.Append(" Name=\"");
				XmlHelper.AppendXMLString(b, col[i].Name);
				b.Append("\" Caption=\"");
				XmlHelper.AppendXMLString(b, col[i].Caption);
				b.Append("\" SelectionType=\"");
				b.Append(col[i].SelectionType.ToString());
				b.Append("\" Type=\"");
				b.Append(col[i].Type.ToString());
				b.Append("\" DataType=\"");
				b.Append(col[i].DataType);
				b.Append("\" Required=\"");
				b.Append(col[i].Required ? "X" : "");
				b.Append("\" ReferenceDimensionName=\"");
				XmlHelper.AppendXMLString(b, col[i].ReferenceDimensionName);
				b.Append("\"><SingleRange>");
				RangeToXML(b, col[i].SingleRange);
				b.Append("</SingleRange>");
				b.Append("<ComplexRanges>");
				foreach (Range range in col[i].ComplexRanges)
				{
					RangeToXML(b, range);
				}
				b.Append("</ComplexRanges>");
				b.Append("</Variable>");
			}
		}

		static void PropertiesCollectionToXML(StringBuilder b, PropertyCollection col)
		{
			for (var i = 0; i < col.Count; i = checked(i + 1))
			{
				b.Append("<Property Name=\"");
				XmlHelper.AppendXMLString(b, col[i].Name);
				b.Append("\" Caption=\"");
				XmlHelper.AppendXMLString(b, col[i].Caption);
				b.Append("\" DataType=\"");
				b.Append(col[i].DataType);
				b.Append("\" SelectForFlatMDX=\"");
				b.Append(col[i].SelectForFlatMDX ? "X" : "");
				b.Append("\" ></Property>");
			}
		}

		static void HierarchyCollectionToXML(StringBuilder b, HierarchyCollection col)
		{
			for (var i = 0; i < col.Count; i = checked(i + 1))
			{
				b.Append("<Hierarchy Name=\"");
				XmlHelper.AppendXMLString(b, col[i].Name);
				b.Append("\" Caption=\"");
				XmlHelper.AppendXMLString(b, col[i].Caption);
				b.Append("\" UniqueName=\"");
				XmlHelper.AppendXMLString(b, col[i].UniqueName);
				b.Append("\" SelectForFlatMDX=\"");
				XmlHelper.AppendXMLString(b, col[i].SelectForFlatMDX ? "X" : "");
				b.Append("\">");
				b.Append("<HierarchyLevels>");
				HierarchyLevelCollectionToXML(b, col[i].Levels);
				b.Append("</HierarchyLevels>");
				b.Append("</Hierarchy>");
			}
		}

		static void HierarchyLevelCollectionToXML(StringBuilder b, HierarchyLevelCollection col)
		{
			for (var i = 0; i < col.Count; i = checked(i + 1))
			{
				b.Append("<HierarchyLevel Name=\"");
				XmlHelper.AppendXMLString(b, col[i].Name);
				b.Append("\" Caption=\"");
				XmlHelper.AppendXMLString(b, col[i].Caption);
				b.Append("\" UniqueName=\"");
				XmlHelper.AppendXMLString(b, col[i].UniqueName);
				b.Append("\" ></HierarchyLevel>");
			}
		}

		/// <summary>
		/// Sign and Option are written by enum name, which XMLToRange compares against when
		/// loading.
		/// </summary>
		static void RangeToXML(StringBuilder b, Range range)
		{
			b.Append("<Range><Sign>");
			b.Append(range.Sign.ToString());
			b.Append("</Sign><Option>");
			b.Append(range.Option.ToString());
			b.Append("</Option><Low>");
			XmlHelper.AppendXMLString(b, range.LowValue);
			b.Append("</Low><High>");
			XmlHelper.AppendXMLString(b, range.HighValue);
			b.Append("</High></Range>");
		}

        /// <summary>
        /// Loads the cube from an XML file.
        /// </summary>
        /// <param name="FileName">The file to load from.</param>
		public void LoadFromXML(string FileName)
		{
			var xDoc = new XmlDocument();
			// Setting XmlResolver to null stops the document from resolving external resources
			// such as a referenced DTD.
			xDoc.XmlResolver = null;
			xDoc.Load(FileName);
			InnerLoadFromXML(xDoc);
		}

        /// <summary>
        /// Loads the cube from an XML stream.
        /// </summary>
        /// <param name="reader">A <c>StreamReader</c> carrying XML to load cube from.</param>
		public void LoadFromXML(StreamReader reader)
		{
			var xDoc = new XmlDocument();
			xDoc.XmlResolver = null;
			// Parses as the file overload does, but reads from the given reader.
			xDoc.Load(reader);
			InnerLoadFromXML(xDoc);
		}

        /// <summary>
        /// Loads the cube from an XML string.
        /// </summary>
        /// <param name="XMLString">A <c>string</c> carrying XML to load the cube from.</param>
        public void LoadFromXMLString(string XMLString)
        {
            var xDoc = new XmlDocument();
            xDoc.XmlResolver = null;
            // Parses as the other overloads do, but from an in-memory string.
            xDoc.LoadXml(XMLString);
            InnerLoadFromXML(xDoc);
        }

        void InnerLoadFromXML(XmlDocument xdoc)
		{
			// The existing collections are emptied before any validation. A document that fails a
			// later check therefore leaves the cube without its previous metadata.
			Dimensions.Clear();
			Measures.Clear();
			Variables.Clear();
			XmlElement rootNode = xdoc.DocumentElement;
			if (!rootNode.HasChildNodes)
			{
				throw new ERPException(Messages.Nonodesfound);
			}
			XmlNode bwcubeNode = XmlHelper.FindNodeInNode(rootNode, "BWCube");
			if (bwcubeNode == null)
			{
				throw new ERPException(Messages.NoRfcFunctionnodefound);
			}
			// Name passes through the property setter, so it is upper-cased again and given the
			// "$" prefix when needed.
			Name = XmlHelper.GetAttributeValueFromNode(bwcubeNode, "Name");
			XmlNode dimsNode = XmlHelper.FindNodeInNode(bwcubeNode, "Dimensions");
			if (dimsNode == null)
			{
				throw new ERPException(Messages.NoDimensionsnodefound);
			}
			// The Dimensions, Measures and Variables nodes are all required. A missing one throws,
			// and the items read before it stay loaded.
			XMLToDimensionCollection(this, dimsNode, Dimensions);
			XmlNode mesNode = XmlHelper.FindNodeInNode(bwcubeNode, "Measures");
			if (mesNode == null)
			{
				throw new ERPException(Messages.NoMeasuresnodefound);
			}
			XMLToDimensionCollection(this, mesNode, Measures);
			XmlNode varNode = XmlHelper.FindNodeInNode(bwcubeNode, "Variables");
			if (varNode == null)
			{
				throw new ERPException(Messages.NoVariablesnodefound);
			}
			XMLToVariableCollection(this, varNode, Variables);
		}

		/// <summary>
		/// Rebuilds each item through DimensionCollection.Add, using the cube's current connection.
		/// It then restores the selection and date flags and any nested properties and hierarchies.
		/// </summary>
		static void XMLToDimensionCollection(BWCube cube, XmlNode node, DimensionCollection parcol)
		{
            foreach (XmlNode childNode in node.ChildNodes)
            {
                var uniqueName = SlimXmlReader.Unescape(XmlHelper.GetAttributeValueFromNode(childNode, "UniqueName"));
                var name = SlimXmlReader.Unescape(XmlHelper.GetAttributeValueFromNode(childNode, "Name"));
                var caption = SlimXmlReader.Unescape(XmlHelper.GetAttributeValueFromNode(childNode, "Caption"));
                var dataType = XmlHelper.GetAttributeValueFromNode(childNode, "DataType");
                // A missing or non-numeric Decimals attribute yields 0.
                if (!int.TryParse(XmlHelper.GetAttributeValueFromNode(childNode, "Decimals"), out int decimals))
                {
                    decimals = 0;
                }
                var dimensionValueFromNode = XmlHelper.GetAttributeValueFromNode(childNode, "Type");
                var selectForFlatMDX = XmlHelper.GetAttributeValueFromNode(childNode, "SelectForFlatMDX").ToString().Equals("X");
                var description = SlimXmlReader.Unescape(XmlHelper.GetAttributeValueFromNode(childNode, "Description"));
                var isBWDate = false;
                // IsBWDate is optional; a document without it loads with the flag false.
                if (childNode.Attributes["IsBWDate"] != null)
                {
                    isBWDate = XmlHelper.GetAttributeValueFromNode(childNode, "IsBWDate").ToString().Equals("X");
                }
                // Type is matched by enum name. Measure, Normal and NormalWithNoAggregation map
                // directly, and any other text, "Time" included, becomes Time.
                DimensionType dimensionType;
                if (dimensionValueFromNode == DimensionType.Measure.ToString())
                {
                    dimensionType = DimensionType.Measure;
                }
                else if (dimensionValueFromNode == DimensionType.Normal.ToString())
                {
                    dimensionType = DimensionType.Normal;
                }
                else if (dimensionValueFromNode == DimensionType.NormalWithNoAggregation.ToString())
                {
                    dimensionType = DimensionType.NormalWithNoAggregation;
                }
                else
                {
                    dimensionType = DimensionType.Time;
                }
                var dimension = parcol.Add(cube.Connection, cube, name, uniqueName, description, caption, dimensionType, dataType, decimals);
                dimension.SelectForFlatMDX = selectForFlatMDX;
                dimension.IsBWDate = isBWDate;

                var xmlNodeProperties = XmlHelper.FindNodeInNode(childNode, "Properties");
                if (xmlNodeProperties != null)
                {
                    XMLToPropertiesCollection(xmlNodeProperties, dimension.Properties);
                }
                var xmlNodeHierarchies = XmlHelper.FindNodeInNode(childNode, "Hierarchies");
                if (xmlNodeHierarchies != null)
                {
                    XMLToHierarchiesCollection(xmlNodeHierarchies, dimension);
                }
            }
        }

		/// <summary>
		/// Adds one Property per child node and restores its selection flag from the "X" marker.
		/// </summary>
		static void XMLToPropertiesCollection(XmlNode node, PropertyCollection parcol)
		{
			foreach (XmlNode childNode in node.ChildNodes)
			{
				var name = SlimXmlReader.Unescape(XmlHelper.GetAttributeValueFromNode(childNode, "Name"));
				var caption = SlimXmlReader.Unescape(XmlHelper.GetAttributeValueFromNode(childNode, "Caption"));
				var dataType = XmlHelper.GetAttributeValueFromNode(childNode, "DataType");
				var selectForFlatMDX =
					XmlHelper.GetAttributeValueFromNode(childNode, "SelectForFlatMDX").ToString().Equals("X");
				var property = parcol.Add(name, caption, dataType);
				property.SelectForFlatMDX = selectForFlatMDX;
			}
		}

		/// <summary>
		/// Adds each hierarchy to the given dimension, restores its selection flag, and then loads
		/// its levels when a HierarchyLevels node is present.
		/// </summary>
		static void XMLToHierarchiesCollection(XmlNode node, Dimension dimension)
		{
			foreach (XmlNode childNode in node.ChildNodes)
			{
				var name = SlimXmlReader.Unescape(XmlHelper.GetAttributeValueFromNode(childNode, "Name"));
				var caption = SlimXmlReader.Unescape(XmlHelper.GetAttributeValueFromNode(childNode, "Caption"));
				var uniqueName = SlimXmlReader.Unescape(XmlHelper.GetAttributeValueFromNode(childNode, "UniqueName"));
				var selectForFlatMDX =
					XmlHelper.GetAttributeValueFromNode(childNode, "SelectForFlatMDX").ToString().Equals("X");
				var hierarchy = dimension.Hierarchies.Add(dimension, name, uniqueName, caption);
				hierarchy.SelectForFlatMDX = selectForFlatMDX;
				var xmlNodeHierarchies = XmlHelper.FindNodeInNode(childNode, "HierarchyLevels");
				if (xmlNodeHierarchies != null)
				{
					XMLToHierarchyLevelCollection(xmlNodeHierarchies, hierarchy);
				}
			}
		}

		/// <summary>
		/// Adds one level per child node, linked to the given hierarchy.
		/// </summary>
		static void XMLToHierarchyLevelCollection(XmlNode node, Hierarchy hier)
		{
			foreach (XmlNode childNode in node.ChildNodes)
			{
				var name = SlimXmlReader.Unescape(XmlHelper.GetAttributeValueFromNode(childNode, "Name"));
				var caption = SlimXmlReader.Unescape(XmlHelper.GetAttributeValueFromNode(childNode, "Caption"));
				var uniqueName = SlimXmlReader.Unescape(XmlHelper.GetAttributeValueFromNode(childNode, "UniqueName"));
				hier.Levels.Add(hier, name, uniqueName, caption);
			}
		}

		/// <summary>
		/// Unknown SelectionType text becomes Single, and unknown Type text becomes Numeric, unlike
		/// the Member fallback used when reading from SAP.
		/// </summary>
		static void XMLToVariableCollection(BWCube cube, XmlNode node, BWVariableCollection parcol)
		{
			foreach (XmlNode childNode in node.ChildNodes)
			{
				var name = SlimXmlReader.Unescape(XmlHelper.GetAttributeValueFromNode(childNode, "Name"));
				var caption = SlimXmlReader.Unescape(XmlHelper.GetAttributeValueFromNode(childNode, "Caption"));
				var dataType = XmlHelper.GetAttributeValueFromNode(childNode, "DataType");
				var referenceDimensionName = SlimXmlReader.Unescape(XmlHelper.GetAttributeValueFromNode(childNode, "ReferenceDimensionName"));
				var xmlValue = XmlHelper.GetAttributeValueFromNode(childNode, "SelectionType");
				BWVariableSelectionType selectionType;
				if (xmlValue.Equals(BWVariableSelectionType.Complex.ToString()))
				{
					selectionType = BWVariableSelectionType.Complex;
				}
				else if (xmlValue.Equals(BWVariableSelectionType.Interval.ToString()))
				{
					selectionType = BWVariableSelectionType.Interval;
				}
				else if (xmlValue.Equals(BWVariableSelectionType.MultipleSingle.ToString()))
				{
					selectionType = BWVariableSelectionType.MultipleSingle;
				}
				else
				{
					selectionType = BWVariableSelectionType.Single;
				}
				var varType = XmlHelper.GetAttributeValueFromNode(childNode, "Type");
				BWVariableType variableType;
				if (varType.Equals(BWVariableType.Member.ToString()))
				{
					variableType = BWVariableType.Member;
				}
				else if (varType.Equals(BWVariableType.Hierarchy.ToString()))
				{
					variableType = BWVariableType.Hierarchy;
				}
				else
				{
					variableType = BWVariableType.Numeric;
				}
				var required = XmlHelper.GetAttributeValueFromNode(childNode, "Required").ToString().Equals("X");
				var bwvar = parcol.Add(cube, name, caption, dataType, required, selectionType, referenceDimensionName, variableType);
				var xmlNodeRange = XmlHelper.FindNodeInNode(childNode, "SingleRange");
				if (xmlNodeRange != null)
				{
					XMLToRange(xmlNodeRange, bwvar.SingleRange);
				}
				var xmlNodeComplexRanges = XmlHelper.FindNodeInNode(childNode, "ComplexRanges");
				if (xmlNodeComplexRanges != null)
				{
					// Only child nodes named Range become ranges. Each one is added to
					// ComplexRanges before its fields are filled.
					foreach (XmlNode node2 in xmlNodeComplexRanges.ChildNodes)
					{
						if (node2.Name == "Range")
						{
							var range = new Range();
							bwvar.ComplexRanges.Add(range);
							XMLToRange(node2, range);
						}
					}
				}
			}
		}

		/// <summary>
		/// Reads the Sign, Option, Low and High child nodes by name. A Sign or Option text that
		/// matches no enum name leaves the range's current value in place. Low and High are
		/// unescaped, so characters escaped on save come back as written.
		/// </summary>
		static void XMLToRange(XmlNode node, Range range)
		{
			var xmlNodeSign = XmlHelper.FindNodeInNode(node, "Sign");
			if (xmlNodeSign.InnerXml.Equals(Sign.Include.ToString()))
			{
				range.Sign = Sign.Include;
			}
			if (xmlNodeSign.InnerXml.Equals(Sign.Exclude.ToString()))
			{
				range.Sign = Sign.Exclude;
			}
			xmlNodeSign = XmlHelper.FindNodeInNode(node, "Option");
			if (xmlNodeSign.InnerXml.Equals(RangeOption.Between.ToString()))
			{
				range.Option = RangeOption.Between;
			}
			if (xmlNodeSign.InnerXml.Equals(RangeOption.Equals.ToString()))
			{
				range.Option = RangeOption.Equals;
			}
			if (xmlNodeSign.InnerXml.Equals(RangeOption.GreaterThan.ToString()))
			{
				range.Option = RangeOption.GreaterThan;
			}
			if (xmlNodeSign.InnerXml.Equals(RangeOption.GreaterThanOrEqualTo.ToString()))
			{
				range.Option = RangeOption.GreaterThanOrEqualTo;
			}
			if (xmlNodeSign.InnerXml.Equals(RangeOption.LessThan.ToString()))
			{
				range.Option = RangeOption.LessThan;
			}
			if (xmlNodeSign.InnerXml.Equals(RangeOption.LessThanOrEqualTo.ToString()))
			{
				range.Option = RangeOption.LessThanOrEqualTo;
			}
			if (xmlNodeSign.InnerXml.Equals(RangeOption.MatchesPattern.ToString()))
			{
				range.Option = RangeOption.MatchesPattern;
			}
			if (xmlNodeSign.InnerXml.Equals(RangeOption.NotBetween.ToString()))
			{
				range.Option = RangeOption.NotBetween;
			}
			if (xmlNodeSign.InnerXml.Equals(RangeOption.NotEquals.ToString()))
			{
				range.Option = RangeOption.NotEquals;
			}
			if (xmlNodeSign.InnerXml.Equals(RangeOption.NotMatchesPattern.ToString()))
			{
				range.Option = RangeOption.NotMatchesPattern;
			}
			xmlNodeSign = XmlHelper.FindNodeInNode(node, "Low");
			range.LowValue = SlimXmlReader.Unescape(xmlNodeSign.InnerXml);
			xmlNodeSign = XmlHelper.FindNodeInNode(node, "High");
			range.HighValue = SlimXmlReader.Unescape(xmlNodeSign.InnerXml);
		}

		void mdxexec_IncomingPackage(MDXExecuter Sender, DataTable PackageResult)
		{
			// Captions are set on every package before subscribers see it, and they are applied
			// even with no subscribers. Sender is forwarded as the executer argument.
			SetCaptionForDestination(PackageResult);
			if (IncomingPackage != null)
			{
				IncomingPackage(this, Sender, PackageResult);
			}
		}
	}
}
