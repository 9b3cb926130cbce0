/*
 * Reads an object from a JsonReader, reporting success, and writes it back.
 */
namespace Wellano.Json
{
	interface IJsonSerializable
	{
		bool ReadJson(JsonReader reader);
		void WriteJson(JsonWriter writer);
	}
}
