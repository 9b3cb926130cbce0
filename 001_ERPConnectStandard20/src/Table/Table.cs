/*
 * Describes an SAP table or view by a normalized name and a NamedList of TableField, each holding
 * a back-reference to its Table. RetrieveAllFields calls DDIF_FIELDINFO_GET with a row layout
 * built by hand and replaces Fields with the result. Merge reconciles this field list with a
 * fresher one, dropping fields that are gone, merging known ones and taking on the other list's
 * order. JSON reading, GetOrAddField and ObjectCopyDeep keep the back-references pointing at the
 * owning Table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Wellano.Common;
using Wellano.Extractors.Common;
using Wellano.Json;

namespace Wellano.Extractors.Table
{
	/// <summary>
	/// Describes an SAP table or view.
	/// <see cref="IDeepCopyable.ObjectCopyDeep"/>
	/// </summary>
	internal class Table : JsonSerializableObject, IHasName, IDeepCopyable
	{
		private string name;

		/// <summary>
		/// The technical name. This is an unique key.
		/// <inheritdoc cref="StringHelper.ToUpperTrimNull"/>
		/// </summary>
		public string Name
		{
			get { return this.name; }
			set { this.name = StringHelper.ToUpperTrimNull(value); }
		}

		/// <summary>
		/// Description of this table or view.
		/// </summary>
		public string Description { get; set; }

		/// <summary>
		/// The table's field descriptions, including <see cref="TableField.Name"/> and <see cref="TableField.IsSelected"/> fields.
		/// </summary>
		public NamedList<TableField> Fields { get; set; }

		/// <summary>
		/// Indicates whether is this a view. Otherwise is a table.
		/// </summary>
		public bool IsView { get; private set; }

		public Table()
		{
		}

		public Table(string name)
		{
			Name = name;
			// Rejects a name that normalizes to null; the (name, isView) constructor does no such
			// check.
			if (Name == null)
				throw new ArgumentException(nameof(name));
		}

		public Table(string name, bool isView)
		{
			Name = name;
			IsView = isView;
		}

		public static Table New(string name, params string[] fieldNames)
		{
			if (string.IsNullOrEmpty(name))
				throw new ArgumentNullOrEmptyException(nameof(name));

			Table table = new Table
			{
				Name = name
			};

			// A null fieldNames array leaves Fields null.
			if (fieldNames == null)
				return table;

			int fieldNamesLength = fieldNames.Length;

			NamedList<TableField> fields = new NamedList<TableField>(fieldNamesLength);
			// Every field is created selected and bound to the new table.
			for (var i = 0; fieldNamesLength > i; i++)
				fields.Add(new TableField(table, fieldNames[i])
				{
					IsSelected = true
				});

			table.Fields = fields;

			return table;
		}

		public void Merge(Table table)
		{
			if (table == null)
				return;

			// Our name is replaced with theirs.
			Name = table.Name;

			NamedList<TableField> theirFields = table.Fields;
			// When theirs has no field list, our fields stay as they are.
			if (theirFields == null)
				return;

			NamedList<TableField> ourFields = Fields;
			if (ourFields == null)
			{
				Fields = theirFields;
				return;
			}

			// Walks backwards so removing a field does not shift indices still to be visited.
			for (var i = ourFields.Count - 1; i >= 0; i--)
			{
				TableField ourField = ourFields[i];
				if (!theirFields.TryGetIndex(ourField.Name, out int _))
				{
					//this field was deleted
					ourFields.Remove(ourField);
				}
			}

			int theirFieldsCount = theirFields.Count;
			// Puts our fields into their order. E.g. ours [A,B,C], theirs [C,A,D]: removal leaves
			// [A,C]; i=0 merges C and swaps to [C,A]; i=1 merges A in place; i=2 appends D to give
			// [C,A,D].
			for (var i = 0; theirFieldsCount > i; i++)
			{
				TableField theirField = theirFields[i];

				if (ourFields.TryGetIndex(theirField.Name, out int index))
				{
					//their field already known to us!
					ourFields[index].Merge(theirField);

					if (i != index)
						ourFields.SwitchPlaces(i, index);
				}
				else if (ourFields.Count > i)
				{
					ourFields.Insert(i, theirField);
				}
				else
				{
					ourFields.Add(theirField);
				}
			}
		}

		/// <summary>
		/// Gets the field with the specified name, referencing itself as its Table.
		/// </summary>
		public TableField GetOrAddField(string name)
		{
			if (string.IsNullOrEmpty(name))
				throw new ArgumentNullOrEmptyException(nameof(name));

			NamedList<TableField> fields = Fields;
			if (fields == null)
			{
				fields = new NamedList<TableField>();
				this.Fields = fields;
			}
			else
			{
				// An existing field is returned as found, without changing its state.
				if (fields.TryGetValue(name, out TableField existing))
					return existing;
			}

			TableField theField = new TableField(this, name);
			fields.Add(theField);

			return theField;
		}

		private static ERPConnect.RFCFunction NewDdifFieldInfoGet(ERPConnect.R3Connection connection, string tabName)
		{
			// On a Unicode connection every length and position in the layout, RowLength included,
			// is doubled.
			int stringCoefficient = connection.IsUnicode ? 2 : 1;

			ERPConnect.RFCFunction ddif_fieldInfo_get = new ERPConnect.RFCFunction(connection, "DDIF_FIELDINFO_GET");
			ddif_fieldInfo_get.Exports.Add("TABNAME", ERPConnect.RFCTYPE.CHAR, 30 * stringCoefficient, 0, tabName);
			// The connection language is passed as a one-character key.
			ddif_fieldInfo_get.Exports.Add("LANGU", ERPConnect.RFCTYPE.CHAR, 1 * stringCoefficient, 0, SapLanguageKey.GetOneCharKey(connection.Language));

			var dfies_tabCols = new ERPConnect.RFCTableColumnCollection();
			dfies_tabCols.Add("FIELDNAME", 30 * stringCoefficient, 0, ERPConnect.RFCTYPE.CHAR, 30 * stringCoefficient);
			dfies_tabCols.Add("CHECKTABLE", 30 * stringCoefficient, 0, ERPConnect.RFCTYPE.CHAR, 131 * stringCoefficient);
			dfies_tabCols.Add("LENG", 6 * stringCoefficient, 0, ERPConnect.RFCTYPE.NUM, 161 * stringCoefficient);
			dfies_tabCols.Add("INTLEN", 6 * stringCoefficient, 0, ERPConnect.RFCTYPE.NUM, 167 * stringCoefficient);
			dfies_tabCols.Add("OUTPUTLEN", 6 * stringCoefficient, 0, ERPConnect.RFCTYPE.NUM, 173 * stringCoefficient);
			dfies_tabCols.Add("DECIMALS", 6 * stringCoefficient, 0, ERPConnect.RFCTYPE.CHAR, 179 * stringCoefficient);
			dfies_tabCols.Add("DATATYPE", 4 * stringCoefficient, 0, ERPConnect.RFCTYPE.CHAR, 185 * stringCoefficient);
			dfies_tabCols.Add("INTTYPE", 1 * stringCoefficient, 0, ERPConnect.RFCTYPE.CHAR, 189 * stringCoefficient);
			dfies_tabCols.Add("REFTABLE", 30 * stringCoefficient, 0, ERPConnect.RFCTYPE.CHAR, 190 * stringCoefficient);
			dfies_tabCols.Add("REFFIELD", 30 * stringCoefficient, 0, ERPConnect.RFCTYPE.CHAR, 220 * stringCoefficient);
			dfies_tabCols.Add("CONVEXIT", 5 * stringCoefficient, 0, ERPConnect.RFCTYPE.CHAR, 328 * stringCoefficient);
			dfies_tabCols.Add("FIELDTEXT", 60 * stringCoefficient, 0, ERPConnect.RFCTYPE.CHAR, 341 * stringCoefficient);
			dfies_tabCols.Add("REPTEXT", 55 * stringCoefficient, 0, ERPConnect.RFCTYPE.CHAR, 401 * stringCoefficient);
			dfies_tabCols.Add("SCRTEXT_S", 10 * stringCoefficient, 0, ERPConnect.RFCTYPE.CHAR, 456 * stringCoefficient);
			dfies_tabCols.Add("SCRTEXT_M", 20 * stringCoefficient, 0, ERPConnect.RFCTYPE.CHAR, 466 * stringCoefficient);
			dfies_tabCols.Add("SCRTEXT_L", 40 * stringCoefficient, 0, ERPConnect.RFCTYPE.CHAR, 486 * stringCoefficient);
			dfies_tabCols.Add("KEYFLAG", 1 * stringCoefficient, 0, ERPConnect.RFCTYPE.CHAR, 526 * stringCoefficient);
			dfies_tabCols.RowLength = 527 * stringCoefficient;
			ddif_fieldInfo_get.Tables.Add(new ERPConnect.RFCTable("DFIES_TAB", dfies_tabCols));

			return ddif_fieldInfo_get;
		}

		public void RetrieveAllFields(ERPConnect.R3Connection connection, bool isSelected)
		{
			if (connection == null)
				throw new ArgumentNullException(nameof(connection));

			RetrieveAllTableFields(connection, isSelected);
		}

		private void RetrieveAllTableFields(ERPConnect.R3Connection connection, bool isSelected)
		{
			ERPConnect.RFCFunction ddif_fieldInfo_get = NewDdifFieldInfoGet(connection, Name);

			ddif_fieldInfo_get.Execute();

			ERPConnect.RFCStructureCollection rows = ddif_fieldInfo_get.Tables["DFIES_TAB"].Rows;
			int rowsCount = rows.Count;
			NamedList<TableField> fields = new NamedList<TableField>(rowsCount);

			bool connectionIsUnicode = connection.IsUnicode;
			for (var i = 0; i < rowsCount; i++)
			{
				ERPConnect.RFCStructure row = rows[i];

				// Rows for which NewFromDfies returns null are skipped.
				TableField field = TableField.NewFromDfies(this, row, connectionIsUnicode);
				if (field != null)
				{
					field.IsSelected = isSelected;
					fields.Add(field);
				}
			}

			// Replaces the list entirely, dropping earlier selections; RefreshMetadata therefore
			// merges a fresh Table instead of calling this on the existing one.
			this.Fields = fields;
		}

		public IEnumerable<TableField> GetSelectedFields()
		{
			IList<TableField> ourFields = Fields;
			if (ourFields == null)
				yield break;

			var fieldsCount = ourFields.Count;

			for (var i = 0; fieldsCount > i; i++)
			{
				TableField theField = ourFields[i];
				if (theField.IsSelected)
					yield return theField;
			}
		}

		protected override void ReadJsonProperty(JsonReader reader, string member)
		{
			switch (member)
			{
				case "name":
					Name = reader.ReadString();
					break;
				case "description":
					Description = reader.ReadString();
					break;
				case "fields":
					Fields = new NamedList<TableField>();
					// Each field read is bound to this table.
					reader.AddObjects(() => new TableField(this), Fields);
					break;
				case "isView":
					IsView = reader.ReadBoolean();
					break;
				default:
					base.ReadJsonProperty(reader, member);
					break;
			}
		}
		protected override void WriteJsonFields(JsonWriter writer)
		{
			base.WriteJsonFields(writer);

			// The backing field is written, holding the normalized name.
			writer.Write("name", name);
			writer.Write("description", Description);
			writer.Write("isView", IsView);
			writer.Write("fields", Fields?.Cast<IJsonSerializable>());
		}

		public object ObjectCopyDeep()
		{
			Table copy = new Table()
			{
				Description = this.Description.CopyDeep(),
				Fields = this.Fields.CopyDeep(),
				Name = this.Name.CopyDeep(),
				IsView = this.IsView
			};

			// The copied fields still point to the original table until reassigned here.
			if (copy.Fields != null)
			foreach (TableField field in copy.Fields)
			{
				field.Table = copy;
			}

			return copy;
		}
	}
}
