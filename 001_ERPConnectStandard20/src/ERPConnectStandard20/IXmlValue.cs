using System.Xml;

using Wellano.Xml;

namespace ERPConnect
{
	/// <summary>
	/// A value that is written to XML and read back with the <see cref="SlimXmlReader"/>.
	/// </summary>
	internal interface IXmlValue
	{
		void Write(XmlWriter writer);

		void Read(SlimXmlReader reader);
	}
}
