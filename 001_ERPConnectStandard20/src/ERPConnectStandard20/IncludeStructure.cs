using System;

namespace ERPConnect
{
	/// <summary>
	/// Bei RFC Funktionsbausteinen, die Nested Structures unterstützen (im allgemeinen IDOC Schnittstellen),
	/// gibt der IncludeStructure an, welchen Bereich im RFCTable Parameter die Structure umschliesst.
	/// </summary>
	public sealed class IncludeStructure
	{
		/// <summary>
		/// The start index is fixed at construction. Together with ElementsCount it spans rows
		/// FirstElementIndex through LastElementIndex, both inclusive.
		/// </summary>
		private readonly int		firstElementIndex;
		private readonly string		structureName;
		private int					elementsCount;
		private int					alignment;

		/// <param name="firstElementIndex">Position (Index basierend auf 0), an welcher die Struktur im RFCTable beginnt.</param>
		/// <param name="structureName">Name der Struktur, die auf diesen Bereich gemapped werden soll.</param>
		internal IncludeStructure(int firstElementIndex, string structureName)
		{
			// This internal path leaves elementsCount at 0. Until ElementsCount is set,
			// LastElementIndex is FirstElementIndex - 1, which is an empty span.
			this.firstElementIndex	= firstElementIndex;
			this.structureName		= structureName;
		}

		/// <param name="firstElementIndex">Position (Index basierend auf 0), an welcher die Struktur im RFCTable beginnt.</param>
		/// <param name="structureName">Name der Struktur, die auf diesen Bereich gemapped werden soll.</param>
		/// <param name="elementsCount">Die minimale Anzahl Zeilen, welche später von dieser Struktur umfasst werden müssen.</param>
		public IncludeStructure(int firstElementIndex, string structureName, int elementsCount) : this(firstElementIndex, structureName)
		{
			// Only the public constructor demands at least one row. The internal ElementsCount
			// setter accepts any value.
			if(elementsCount < 1)
				throw new ArgumentOutOfRangeException("elementsCount", "value must be greater than 0");

			this.elementsCount = elementsCount;
		}


		/// <summary>
		/// Position (Index basierend auf 0) im RFCTable an der die verknüpfte Struktur beginnt.
		/// </summary>
		public int FirstElementIndex
		{
			get
			{
				return firstElementIndex;
			}
		}

		/// <summary>
		/// Name der Structure oder des Container (INCLUDE), der in der Tabelle enthalten ist.
		/// </summary>
		public string StructureName
		{
			get
			{
				return structureName;
			}
		}

		/// <summary>
		/// Anzahl Zeilen bzw. Tabellenstücke, die in der von der Structure einnehmen. Dieser Wert bestimmt in welchem
		/// Wertebereich des RFCTables die Structure abgebildet wird.
		/// </summary>
		public int ElementsCount
		{
			get
			{
				return elementsCount;
			}
			internal set
			{
				elementsCount = value;
			}
		}

		/// <summary>
		/// Position (Index basierend auf 0) an welcher die abgebildete Struktur im RFCTable endet.
		/// </summary>
		public int LastElementIndex
		{
			get
			{
				// The end is inclusive. Starting at 5 with 3 elements covers 5, 6 and 7, so the
				// end is 7.
				return firstElementIndex + elementsCount - 1;
			}
		}

		internal int Alignment
		{
			get
			{
				return alignment;
			}

			set
			{
				alignment = value;
			}
		}
	}
}
