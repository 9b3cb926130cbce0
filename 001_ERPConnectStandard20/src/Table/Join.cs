using System.Collections.Generic;

using Wellano.Json;

namespace Wellano.Extractors.Table
{
	/// <summary>
	/// A join of two tables of a <see cref="TableExtractionDefinition"/>: the tables, the operator and
	/// the pairs of fields that must be equal (LeftFields[i] = RightFields[i]).
	/// </summary>
	internal sealed class Join : JsonSerializableObject
	{
		public Join(TableExtractionDefinition definition)
		{
			Definition = definition;
		}

		/// <summary>
		/// The definition whose tables the join names.
		/// </summary>
		public TableExtractionDefinition Definition { get; private set; }

		public string LeftTableName { get; set; }

		public string RightTableName { get; set; }

		public JoinOperator Operator { get; set; }

		public IList<string> LeftFields { get; set; } = new List<string>();

		public IList<string> RightFields { get; set; } = new List<string>();

		protected override void ReadJsonProperty(JsonReader reader, string member)
		{
			switch (member)
			{
				case "leftTable":
					LeftTableName = reader.ReadString();
					break;
				case "rightTable":
					RightTableName = reader.ReadString();
					break;
				case "operator":
					Operator = reader.ReadEnum<JoinOperator>();
					break;
				case "leftFields":
					LeftFields = reader.ReadStrings();
					break;
				case "rightFields":
					RightFields = reader.ReadStrings();
					break;
				default:
					base.ReadJsonProperty(reader, member);
					break;
			}
		}

		protected override void WriteJsonFields(JsonWriter writer)
		{
			base.WriteJsonFields(writer);

			writer.Write("leftTable", LeftTableName);
			writer.Write("rightTable", RightTableName);
			writer.Write("operator", Operator);
			writer.Write("leftFields", LeftFields);
			writer.Write("rightFields", RightFields);
		}

		/// <summary>
		/// Copies the join for the copy of its definition.
		/// </summary>
		public Join CopyDeepAndUpdateReferences(TableExtractionDefinition definitionCopy)
		{
			return new Join(definitionCopy)
			{
				LeftTableName = LeftTableName,
				RightTableName = RightTableName,
				Operator = Operator,
				LeftFields = new List<string>(LeftFields),
				RightFields = new List<string>(RightFields),
			};
		}
	}
}
