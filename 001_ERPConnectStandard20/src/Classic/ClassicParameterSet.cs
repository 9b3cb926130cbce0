using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace ERPConnect.Classic
{
	/// <summary>
	/// The RFC_PARAMETER structs of one direction and the memory they point to.
	/// </summary>
	internal sealed unsafe class ClassicParameterSet : IDisposable
	{
		private readonly RFCParameterCollection parameters;
		private readonly SAPEncodingInfo encoding;
		private GCHandle namesPin;
		private readonly IntPtr[] strings;
		private GCHandle stringsPin;
		private readonly RFC_XSTRING[] xstrings;
		private GCHandle xstringsPin;
		private ByteBuffer bytes;

		internal readonly RFC_PARAMETER[] Structs;

		internal ClassicParameterSet(RFCParameterCollection parameters, SAPEncodingInfo encoding, bool send)
		{
			this.parameters = parameters;
			this.encoding = encoding;
			int count = parameters.Count;
			var names = new string[count];
			long byteCount = 0;
			for (int i = 0; i < count; i++)
			{
				names[i] = parameters[i].Name;
				if (IsByteValue(parameters[i].Type))
					byteCount += parameters[i].Length;
			}

			Structs = new RFC_PARAMETER[count + 1];
			strings = new IntPtr[count];
			xstrings = new RFC_XSTRING[count];
			namesPin = GCHandle.Alloc(RFCAPI.ConvertNames(names), GCHandleType.Pinned);
			stringsPin = GCHandle.Alloc(strings, GCHandleType.Pinned);
			xstringsPin = GCHandle.Alloc(xstrings, GCHandleType.Pinned);
			bytes = ByteBuffer.Allocate(checked((ulong)byteCount));
			try
			{
				byte* name = (byte*)namesPin.AddrOfPinnedObject().ToPointer();
				byte* value = bytes.Start;
				RfcWriter writer = send ? RfcWriter.Create(value, encoding) : null;
				for (int i = 0; i < count; i++)
				{
					RFCParameter parameter = parameters[i];
					int nameLength = parameter.Name.Length;
					switch (parameter.Type)
					{
						case RFCTYPE.STRING:
							if (send)
								strings[i] = RFCAPI.CreateString(parameter.ParamValue?.ToString() ?? string.Empty);
							Structs[i] = RFC_PARAMETER.CreateStringStruct(name, nameLength, (byte*)((IntPtr*)stringsPin.AddrOfPinnedObject().ToPointer() + i));
							break;
						case RFCTYPE.XSTRING:
							if (send)
								xstrings[i] = RFCAPI.CreateXString((byte[])parameter.ParamValue ?? new byte[0]);
							Structs[i] = RFC_PARAMETER.CreateXStringStruct(name, nameLength, (RFC_XSTRING*)xstringsPin.AddrOfPinnedObject().ToPointer() + i);
							break;
						case RFCTYPE.ITAB:
							int xmlLength = 0;
							if (send)
							{
								using (var stream = new MemoryStream())
								{
									parameter.ToXmldata(stream);
									xmlLength = (int)stream.Length;
									strings[i] = RFCAPI.CreateString(stream);
								}
								Structs[i] = RFC_PARAMETER.CreateXmlStruct(name, nameLength, (byte*)strings[i].ToPointer(), xmlLength);
							}
							else
							{
								Structs[i] = RFC_PARAMETER.CreateXmlStruct(name, nameLength, (byte*)((IntPtr*)stringsPin.AddrOfPinnedObject().ToPointer() + i), 0);
							}
							break;
						default:
							if (send)
								((IRfcSerializable)parameter).Write(writer);
							Structs[i] = RFC_PARAMETER.CreateByteStruct(name, nameLength, value, parameter.Length);
							value += parameter.Length;
							break;
					}
					name += nameLength;
				}
			}
			catch
			{
				Dispose();
				throw;
			}
		}

		private static bool IsByteValue(RFCTYPE type)
		{
			return type != RFCTYPE.STRING && type != RFCTYPE.XSTRING && type != RFCTYPE.ITAB;
		}

		/// <summary>
		/// Sets the parameters from the received memory.
		/// </summary>
		internal void ReadValues()
		{
			RfcReader reader = RfcReader.Create(bytes.Start, encoding);
			for (int i = 0; i < parameters.Count; i++)
			{
				RFCParameter parameter = parameters[i];
				switch (parameter.Type)
				{
					case RFCTYPE.STRING:
						parameter.ParamValue = ReadUtf8(strings[i]);
						break;
					case RFCTYPE.XSTRING:
						var value = new byte[xstrings[i].length];
						if (value.Length > 0)
							Marshal.Copy(xstrings[i].content, value, 0, value.Length);
						parameter.ParamValue = value;
						break;
					case RFCTYPE.ITAB:
						string xml = ReadUtf8(strings[i]);
						using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(xml)))
							parameter.ReadXmldata(stream);
						break;
					default:
						((IRfcSerializable)parameter).Read(reader);
						break;
				}
			}
		}

		private static string ReadUtf8(IntPtr address)
		{
			if (address == IntPtr.Zero)
				return string.Empty;
			byte* start = (byte*)address.ToPointer();
			int length = 0;
			while (start[length] != 0)
				length++;
			return Encoding.UTF8.GetString(start, length);
		}

		public void Dispose()
		{
			for (int i = 0; i < strings.Length; i++)
				RFCAPI.DestroyString(ref strings[i]);
			for (int i = 0; i < xstrings.Length; i++)
				RFCAPI.DestroyXString(ref xstrings[i]);
			if (namesPin.IsAllocated)
				namesPin.Free();
			if (stringsPin.IsAllocated)
				stringsPin.Free();
			if (xstringsPin.IsAllocated)
				xstringsPin.Free();
			bytes?.Dispose();
			bytes = null;
		}
	}
}
