using System;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;

using Wellano.Xml;
using Wellano.Common;

namespace ERPConnect
{
	/// <summary>
	/// Diese Klasse dient als Container für Objekte vom Typ RFCParameter.
	/// </summary>
	public sealed class RFCParameterCollection : IList<RFCParameter>, IXmlPersist
	{
		/// <summary>
		/// All positional and by-name access below delegates to this list.
		/// </summary>
		readonly NamedList<RFCParameter> parameters;

		/// <summary>
		/// Gibt die Anzahl der Elemente in der RFCParameterCollection zurück
		/// </summary>
		/// <value>Anzahl Elemente</value>
		public int Count
		{
			get
			{
				return parameters.Count;
			}
		}

		/// <summary>
		/// The collection always reports itself as writable through ICollection.
		/// </summary>
		bool ICollection<RFCParameter>.IsReadOnly
		{
			get { return false; }
		}

		/// <summary>
		/// Erstellt eine neue Instanz der RFCParameterCollection
		/// </summary>
		public RFCParameterCollection()
		{
			parameters = new NamedList<RFCParameter>();
		}

		/// <summary>
		/// This private constructor only preallocates capacity for NewSuppliedParameters.
		/// </summary>
		RFCParameterCollection(int capacity)
		{
			parameters = new NamedList<RFCParameter>(capacity);
		}

		/// <summary>
		/// Erstellt eine neue RFCParameterCollection, die nur die supplied Parameter enthält.
		/// Die enthaltenen Objekte sind die SELBEN wie in diesen RFCParameterCollection. Ein Change
		/// beeinflusst also beide Collections.
		/// </summary>
		/// <returns>Neue RFCParameterCollection mit nur den gelieferten Parametern</returns>
		internal RFCParameterCollection NewSuppliedParameters()
		{
			// Count is an upper bound on the supplied subset, so the new list never needs to grow.
			var suppliedCollection = new RFCParameterCollection(Count);

			// The result keeps the source order.
			foreach (var rfcParameter in this)
			{
				if (rfcParameter.IsSupplied)
				{
					suppliedCollection.Add(rfcParameter);
				}
			}

			return suppliedCollection;
		}

		/// <summary>
		/// Gibt einen Enumerator zurück, der diese RFCParameterCollection durchläuft.
		/// </summary>
		/// <returns>Enumerator</returns>
		public IEnumerator<RFCParameter> GetEnumerator()
		{
			return parameters.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		/// <summary>
		/// Kopiert das RFCParameterCollection in ein eindimensionales Array, wobei an einen bestimmten Zielarray Index kopiert wird.
		/// </summary>
		/// <param name="array">RFCParameter[] des eindimensionalen Zielarrays</param>
		/// <param name="arrayIndex">Nullbasierter Index im Ziegelarray</param>
		public void CopyTo(RFCParameter[] array, int arrayIndex)
		{
			parameters.CopyTo(array, arrayIndex);
		}

		/// <summary>
		/// Prüft, ob dieses RFCParameterCollection ein spezifisches Element enthält. Der Rückgabewert
		/// ist true wenn das Element enthalten ist.
		/// </summary>
		/// <param name="item">Element</param>
		/// <returns>true wenn das Element enthalten ist, sonst false</returns>
		public bool Contains(RFCParameter item)
		{
			return parameters.Contains(item);
		}

		/// <summary>
		/// Sucht ein spezifisches Objekt im RFCParameterCollection.
		/// </summary>
		/// <param name="parameterName">RFCParameter Name</param>
		/// <returns>true wenn das Element enthalten ist, sonst false</returns>
		public bool Contains(string parameterName)
		{
			int i;
			// Only the found or not-found result is used, and the index is discarded.
			return parameters.TryGetIndex(parameterName, out i);
		}

		/// <summary>
		/// Gibt den nullbasierenden Index von einem bestimmten Objekt im RFCParameterCollection zurück.
		/// </summary>
		/// <param name="item">Ein RFCParameter</param>
		/// <returns>Index des gesuchten Objektes</returns>
		public int IndexOf(RFCParameter item)
		{
			return parameters.IndexOf(item);
		}

		/// <summary>
		/// Gibt ein bestimmtes RFCParameter Objekt zurück, welches sich an bestimmten Index befindet.
		/// </summary>
		/// <returns>RFCParameter am Index</returns>
		public RFCParameter this[int index]
		{
			get
			{
				return parameters[index];
			}
			set
			{
				parameters[index] = value;
			}
		}
		/// <summary>
		/// Gibt ein bestimmtes RFCParameter Objekt zurück, welches im RFCParameterCollection eingetragen ist.
		/// </summary>
		/// <param name="name">Name des RFCParameter</param>
		/// <returns>RFCParameter im RFCParameterCollection</returns>
		public RFCParameter this[string name]
		{
			get
			{
				return parameters[name];
			}
			set
			{
				parameters[name] = value;
			}
		}

		/// <summary>
		/// Fügt ein RFCParameter Objekt im RFCParameterCollection ein.
		/// </summary>
        /// <param name="newParameter">Parameter der eingefügt wird</param>
		public void Add(RFCParameter newParameter)
		{
			parameters.Add(newParameter);
		}

		/// <summary>
		/// Erstellt und fügt Parameter im RFCParameterCollection ein
		/// </summary>
		/// <remarks>Überladungsversionen der Add-Methode bzw. Konstruktoren verwenden</remarks>
		/// <returns>RFCParameter im RFCParameterCollection</returns>
		public RFCParameter Add(string name, RFCTYPE type, int length, int decimals, object paramValue)
		{
			var newParameter = new RFCParameter(name, type, length, decimals, paramValue);
			// Each Add overload builds the parameter, adds it and returns it, so callers can still
			// set its value after insertion.
			Add(newParameter);
			return newParameter;
		}
		
		/// <summary>
		/// Erstellt und fügt Parameter im RFCParameterCollection ein
		/// </summary>
		/// <remarks>Überladungsversionen der Add-Methode bzw. Konstruktoren verwenden</remarks>
		/// <returns>RFCParameter im RFCParameterCollection</returns>
		public RFCParameter Add(string name, RFCTYPE type, int length, int decimals)
		{
			var newParameter = new RFCParameter(name, type, length, decimals);
			Add(newParameter);
			return newParameter;
		}

		/// <summary>
		/// Erstellt und fügt Parameter im RFCParameterCollection ein
		/// </summary>
		/// <remarks>Überladungsversionen der Add-Methode bzw. Konstruktoren verwenden</remarks>
		/// <returns>RFCParameter im RFCParameterCollection</returns>
		public RFCParameter Add(string name, RFCTYPE type, int length)
		{
			var newParameter = new RFCParameter(name, type, length);
			Add(newParameter);
			return newParameter;
		}

		/// <summary>
		/// Erstellt und fügt Parameter im RFCParameterCollection ein
		/// </summary>
		/// <remarks>Überladungsversionen der Add-Methode bzw. Konstruktoren verwenden</remarks>
		/// <returns>RFCParameter im RFCParameterCollection</returns>
		public RFCParameter Add(string name, RFCTYPE type)
		{
			var newParameter = new RFCParameter(name, type);					
			Add(newParameter);
			return newParameter;
		}

		/// <summary>
		/// Erstellt und fügt Parameter im RFCParameterCollection ein
		/// </summary>
		/// <remarks>Überladungsversionen der Add-Methode bzw. Konstruktoren verwenden</remarks>
		/// <returns>RFCParameter im RFCParameterCollection</returns>
		public RFCParameter Add(string name, RFCTableColumnCollection columns)
		{
			var newParameter = new RFCParameter(name, columns);
			Add(newParameter);
			return newParameter;
		}

		/// <summary>
		/// Fügt ein RFCParameter an spezifizierten Indexpositon im RFCParameterCollection ein.
		/// </summary>
		/// <param name="index">Nullbasierender Index - ab welchem Position</param>
		/// <param name="item">RFCParameter welcher eingefügt werden soll</param>
		public void Insert(int index, RFCParameter item)
		{
			parameters.Insert(index, item);
		}

		/// <summary>
		/// Entfernt an die spezifizierte Indexposition das RFCParameter Objekt.
		/// </summary>
		/// <param name="index">Nullbasierender Index - ab welchem Position</param>
		public void RemoveAt(int index)
		{
			parameters.RemoveAt(index);
		}

		/// <summary>
		/// Entfernt von der RFCParameterCollection einen RFCParameter mit dem angegebenen Namen.
		/// </summary>
		/// <param name="parameterName">Parameter im RFCParameterCollection</param>
		public void RemoveAt(string parameterName)
		{
			parameters.RemoveAt(parameterName);
		}

		/// <summary>
		/// Entfernt ein RFCParameter im RFCParameterCollection.
		/// </summary>
        /// <param name="item">RFCParameter im Objekt</param>
        /// <returns>True wenn erfolgreich</returns>
        public bool Remove(RFCParameter item)
		{
			return parameters.Remove(item);
		}

		/// <summary>
		/// Löscht alle Parameter im RFCParameterCollection.
		/// </summary>
		public void Clear()
		{
			parameters.Clear();
		}

		/// <summary>
		/// No enclosing element is written here, so the caller supplies it. Read expects the
		/// parameters to follow one another as sibling elements.
		/// </summary>
		void IXmlPersist.Write(XmlWriter writer)
		{
			foreach (var rfcParameter in this)
			{
				((IXmlPersist) rfcParameter).Write(writer);
			}
		}

		void IXmlPersist.Read(XmlReader reader)
		{
			// The loop stops at the first node that is not a start element, such as the parent's
			// end tag. Each parameter's Read must move the reader past its own element, or this
			// loop never ends.
			while (reader.IsStartElement())
			{
				// The empty name and CHAR type are only starting values before the parameter's own
				// Read is applied.
				var rfcParameter = new RFCParameter(string.Empty, RFCTYPE.CHAR);
				((IXmlPersist)rfcParameter).Read(reader);
				// Parameters are appended in document order, after any that the collection already
				// holds.
				Add(rfcParameter);
			}
		}

		internal void Align(bool isUnicode)
		{
			// isUnicode is passed unchanged to every parameter. The collection itself keeps no
			// alignment state.
			foreach(RFCParameter rfcParameter in this)
			{
				rfcParameter.Align(isUnicode);
			}
		}
	}
}
