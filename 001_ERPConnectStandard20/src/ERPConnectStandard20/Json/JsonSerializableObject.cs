using System;

namespace Wellano.Json
{
    /// <summary>
    /// Base class for implementing IJsonSerializable, which also
    /// declares virtual methods for reading and writing fields,
    /// so that inheriting classes only have to override those methods,
    /// not all of ReadJson and WriteJson.
    /// </summary>
    internal abstract class JsonSerializableObject : IJsonSerializable
    {
        /// <summary>
        /// By default the member's value is skipped, so an unknown member keeps the reader aligned
        /// for the next name.
        /// </summary>
        protected virtual void ReadJsonProperty(JsonReader reader, string member)
        {
            reader.Skip();
        }

        protected virtual void WriteJsonFields(JsonWriter writer)
        {
        }

        /// <summary>
        /// Returns false, with nothing read into this instance, when the next token is the end of
        /// an array or EOF. AddObjects relies on this to stop.
        /// </summary>
        public virtual bool ReadJson(JsonReader reader)
        {
            if (reader == null) throw new ArgumentNullException("reader");

            if (reader.ReadObjectStart())
            {
                while (true)
                {
                    var member = reader.ReadName();
                    // Null marks the end of the object, and the '}' is already consumed.
                    if (member == null)
                    {
                        break;
                    }
                    this.ReadJsonProperty(reader, member);
                }
                return true;
            }
            return false;
        }

        public void WriteJson(JsonWriter writer)
        {
            if (writer == null) throw new ArgumentNullException("writer");
            writer.WriteObjectStart();
            this.WriteJsonFields(writer);
            writer.WriteObjectEnd();
        }
    }
}
