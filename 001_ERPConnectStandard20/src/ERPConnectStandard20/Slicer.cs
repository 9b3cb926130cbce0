/*
 * Pairs a dimension with a slicer type; Type keeps its enum default until it is set.
 */
using System;
using ERPConnect.Queries;

namespace ERPConnect.BW;

public class Slicer
{
	private Dimension _Dimension;

	private SlicerType _Type;

	public Slicer(Dimension Dimension)
	{
		this.Dimension = Dimension;
	}

	public Dimension Dimension
	{
		get
		{
			return _Dimension;
		}
		set
		{
			_Dimension = value;
		}
	}

	public SlicerType Type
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
}
