/*
 * Holds one BW query variable: its descriptive fields, the cube it belongs to, and its value
 * restrictions, kept either in one range or in a range collection. GetMembers reads the members of
 * the variable's reference dimension through the cube's connection. The internal SetValues sends a
 * low/high pair to SingleRange or to ComplexRanges, depending on SelectionType.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using ERPConnect.Queries;

namespace ERPConnect.BW;

public class BWVariable
{
	private string _Caption;
	private RangeCollection _ComplexRanges;
	private string _DataType;
	private string _Name;
	private string _ReferenceDimensionName;
	private bool _Required;
	private BWVariableSelectionType _SelectionType;
	private Range _SingleRange;
	private BWVariableType _Type;
	/// <summary>
	/// Set for every variable by BWVariableCollection.MarkForDeath; BWVariableCollection.Reap
	/// removes the variables that still carry the flag.
	/// </summary>
	internal bool markedForDeath;

	/// <summary>
	/// Strings start empty and DataType starts as "CHAR", while Cube stays null, so GetMembers
	/// throws until a cube is assigned.
	/// </summary>
	public BWVariable()
	{
		_Caption = string.Empty;
		_ComplexRanges = new RangeCollection();
		_DataType = "CHAR";
		_Name = string.Empty;
		_ReferenceDimensionName = string.Empty;
		_SingleRange = new Range();
	}

	/// <summary>
	/// Each new variable gets its own empty SingleRange and ComplexRanges, so no two variables
	/// share range objects.
	/// </summary>
	public BWVariable(BWCube cube, string name, string caption, string dataType, bool isRequired, BWVariableSelectionType selectionType, string referenceDimension, BWVariableType type)
	{
		Cube = cube;
		Name = name;
		Caption = caption;
		DataType = dataType;
		Required = isRequired;
		SelectionType = selectionType;
		ReferenceDimensionName = referenceDimension;
		Type = type;
		_SingleRange = new Range();
		_ComplexRanges = new RangeCollection();
	}

	public BWCube Cube { get; set; }

	public string Name
	{
		get
		{
			return _Name;
		}
		set
		{
			_Name = value;
		}
	}

	public string Caption
	{
		get
		{
			return _Caption;
		}
		set
		{
			_Caption = value;
		}
	}

	public string ReferenceDimensionName
	{
		get
		{
			return _ReferenceDimensionName;
		}
		set
		{
			_ReferenceDimensionName = value;
		}
	}

	public string DataType
	{
		get
		{
			return _DataType;
		}
		set
		{
			_DataType = value;
		}
	}

	public bool Required
	{
		get
		{
			return _Required;
		}
		set
		{
			_Required = value;
		}
	}

	public BWVariableSelectionType SelectionType
	{
		get
		{
			return _SelectionType;
		}
		set
		{
			_SelectionType = value;
		}
	}

	public BWVariableType Type
	{
		get
		{
			return _Type;
		}
		set
		{
			_Type = value;
		}
	}

	public Range SingleRange
	{
		get
		{
			return _SingleRange;
		}
		set
		{
			_SingleRange = value;
		}
	}

	public RangeCollection ComplexRanges
	{
		get
		{
			return _ComplexRanges;
		}
		set
		{
			_ComplexRanges = value;
		}
	}

	public override string ToString()
	{
		// For example: "VAR1 (Month)CHAR Single Required=True". No space is written between the
		// caption's closing parenthesis and the data type.
		return $"{Name} ({Caption}){DataType} {SelectionType} Required={Required}";
	}

	/// <summary>
	/// The Cube and Connection checks run before the try block, so they throw their own messages.
	/// Any later failure is wrapped in ERPException with ErrorwhilereadingMembers.
	/// </summary>
	public MembersDataTable GetMembers(int StartRow, int EndRow)
	{
		if (Cube == null)
		{
			throw new ERPException(Messages.NoCubepropertyassigned);
		}

		if (Cube.Connection == null)
		{
			throw new ERPException(Messages.NoConnectionAssigned);
		}

		var membersDataTable = new MembersDataTable();
		try
		{
			// This calls the SAP BAPI BAPI_MDPROVIDER_GET_MEMBERS with the cube name, the
			// reference dimension, an empty hierarchy name, and the requested row window. The row
			// numbers are passed as invariant-culture strings.
			var rFCFunction = Cube.Connection.CreateFunction("BAPI_MDPROVIDER_GET_MEMBERS");
			rFCFunction.Exports["CUBE_NAM"].ParamValue = Cube.Name;
			rFCFunction.Exports["DIM_UNAM"].ParamValue = ReferenceDimensionName;
			rFCFunction.Exports["HRY_UNAM"].ParamValue = "";
			rFCFunction.Exports["START_ROW"].ParamValue = StartRow.ToString(CultureInfo.InvariantCulture);
			rFCFunction.Exports["END_ROW"].ParamValue = EndRow.ToString(CultureInfo.InvariantCulture);
			rFCFunction.Execute();
			// The loop copies each row of the MEMBERS table, in order, into the result as its
			// name, unique name, parent unique name and caption.
			var num = rFCFunction.Tables["MEMBERS"].Rows.Count - 1;
			for (var i = 0; i <= num; i++)
			{
				var rFCStructure = rFCFunction.Tables["MEMBERS"].Rows[i];
				membersDataTable.AddMembersRow(rFCStructure["MEM_NAM"].ToString(), rFCStructure["MEM_UNAM"].ToString(), rFCStructure["PARENT_UNAM"].ToString(), rFCStructure["MEM_CAP"].ToString());
			}
		}
		catch (Exception innerException)
		{
			throw new ERPException(Messages.ErrorwhilereadingMembers, innerException);
		}

		return membersDataTable;
	}

	/// <summary>
	/// Single and Interval variables overwrite their one range on each call. The other selection
	/// types append to ComplexRanges, so repeated calls add up there.
	/// </summary>
	internal void SetValues(string low, string high)
	{
		switch (SelectionType)
		{
			case BWVariableSelectionType.Single:
			case BWVariableSelectionType.Interval:
				_SingleRange.LowValue = low;
				_SingleRange.HighValue = high;
				break;
			// Only the low value is used here, as an Include/Equals entry, and an empty low adds
			// nothing.
			case BWVariableSelectionType.MultipleSingle:
				if (!string.IsNullOrEmpty(low))
				{
					_ComplexRanges.Add(Sign.Include, RangeOption.Equals, low);
				}

				break;
			// Any other selection type appends an Include/Between entry, but only if at least one
			// bound is non-empty. For example, ("", "") adds nothing, while ("", "100") adds a
			// Between entry with an empty low.
			default:
				if (!string.IsNullOrEmpty(low) || !string.IsNullOrEmpty(high))
				{
					_ComplexRanges.Add(Sign.Include, RangeOption.Between, low, high);
				}

				break;
		}
	}
}
