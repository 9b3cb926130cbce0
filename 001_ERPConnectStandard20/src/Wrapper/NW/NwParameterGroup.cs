using System;
using System.Text;

namespace ERPConnect.NW
{
	/// <summary>
	/// The parameters of one direction of a call, marshalled for the NetWeaver RFC library:
	/// fixed-length values as bytes in one buffer, strings and xstrings as byte arrays, deep values (tables) as nested XML-like values.
	/// </summary>
	internal sealed class NwParameterGroup : IDisposable
	{
		/// <summary>The byte length of one fixed-length value.</summary>
		internal struct Slot
		{
			internal int Length;
		}

		internal readonly int count;
		internal readonly RFCParameterCollection parameters;
		internal readonly NwParameterType[] parameterTypes;
		internal readonly Slot[] structs;
		internal readonly uint[] indices;
		internal readonly byte[][] xstrings;
		internal readonly object[] xmlValues;
		internal ByteBuffer bytes;

		/// <param name="parameters">The parameters.</param>
		/// <param name="firstIndex">The index of the first parameter in the function description.</param>
		internal NwParameterGroup(RFCParameterCollection parameters, uint firstIndex)
		{
			this.parameters = parameters;
			this.count = parameters.Count;
			this.parameterTypes = new NwParameterType[count];
			this.structs = new Slot[count];
			this.indices = new uint[count];
			int xstringCount = 0;
			int xmlCount = 0;
			long byteCount = 0;
			for (int i = 0; i < count; i++)
			{
				indices[i] = checked(firstIndex + (uint)i);
				parameterTypes[i] = GetParameterType(parameters[i].Type);
				switch (parameterTypes[i])
				{
					case NwParameterType.Xstring:
						++xstringCount;
						break;
					case NwParameterType.Xml:
						++xmlCount;
						break;
					default:
						structs[i].Length = parameters[i].Length;
						byteCount += parameters[i].Length;
						break;
				}
			}
			this.xstrings = new byte[xstringCount][];
			this.xmlValues = new object[xmlCount];
			this.bytes = ByteBuffer.Allocate(checked((ulong)byteCount));
		}

		internal static NwParameterType GetParameterType(RFCTYPE type)
		{
			switch (type)
			{
				case RFCTYPE.STRING:
				case RFCTYPE.XSTRING:
					return NwParameterType.Xstring;
				case RFCTYPE.ITAB:
					return NwParameterType.Xml;
				default:
					return NwParameterType.Byte;
			}
		}

		/// <summary>
		/// Writes the parameters' values into the group.
		/// </summary>
		internal unsafe void WriteValues(SAPEncodingInfo encoding)
		{
			RfcWriter writer = RfcWriter.Create(bytes.Start, encoding);
			int xstringIndex = 0;
			int xmlIndex = 0;
			for (int i = 0; i < count; i++)
			{
				RFCParameter parameter = parameters[i];
				switch (parameterTypes[i])
				{
					case NwParameterType.Byte:
						((IRfcSerializable)parameter).Write(writer);
						break;
					case NwParameterType.Xstring:
						xstrings[xstringIndex++] = parameter.Type == RFCTYPE.STRING
							? Encoding.UTF8.GetBytes(parameter.ParamValue?.ToString() ?? string.Empty)
							: (byte[])parameter.ParamValue ?? new byte[0];
						break;
					case NwParameterType.Xml:
						xmlValues[xmlIndex++] = NwValues.FromTable((RFCTable)parameter.ParamValue);
						break;
				}
			}
		}

		/// <summary>
		/// Sets the parameters' values from what the group received.
		/// </summary>
		internal unsafe void ReadValues(SAPEncodingInfo encoding)
		{
			RfcReader reader = RfcReader.Create(bytes.Start, encoding);
			int xstringIndex = 0;
			int xmlIndex = 0;
			for (int i = 0; i < count; i++)
			{
				RFCParameter parameter = parameters[i];
				switch (parameterTypes[i])
				{
					case NwParameterType.Byte:
						((IRfcSerializable)parameter).Read(reader);
						break;
					case NwParameterType.Xstring:
						byte[] value = xstrings[xstringIndex++] ?? new byte[0];
						parameter.ParamValue = parameter.Type == RFCTYPE.STRING ? Encoding.UTF8.GetString(value) : value;
						break;
					case NwParameterType.Xml:
						NwValues.ToTable(xmlValues[xmlIndex++], (RFCTable)parameter.ParamValue);
						break;
				}
			}
		}

		/// <summary>
		/// The parameter descriptions for the function description.
		/// </summary>
		internal RFC_PARAMETER_DESC[] MakeDescriptions(RFC_DIRECTION direction, IntPtr[] xmlTypes)
		{
			var result = new RFC_PARAMETER_DESC[count];
			int xmlIndex = 0;
			for (int i = 0; i < count; i++)
			{
				RFCParameter parameter = parameters[i];
				result[i].name = parameter.Name;
				result[i].direction = direction;
				switch (parameterTypes[i])
				{
					case NwParameterType.Byte:
						result[i].type = (uint)RFCTYPE.BYTE;
						result[i].nucLength = result[i].ucLength = (uint)structs[i].Length;
						break;
					case NwParameterType.Xstring:
						result[i].type = (uint)parameter.Type;
						break;
					case NwParameterType.Xml:
						result[i].type = (uint)parameter.Type;
						result[i].typeDescHandle = xmlTypes[xmlIndex++];
						break;
				}
			}
			return result;
		}

		public void Dispose()
		{
			bytes?.Dispose();
			bytes = null;
		}
	}
}
