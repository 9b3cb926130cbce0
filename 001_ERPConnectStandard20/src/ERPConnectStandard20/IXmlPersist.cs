using System.Xml;

namespace ERPConnect
{
	/// <summary>
	/// A definition (with its values) that is saved to and loaded from XML.
	/// </summary>
	internal interface IXmlPersist
	{
		void Write(XmlWriter writer);

		void Read(XmlReader reader);
	}
}
