/*
 * Describes columns of an SAP table and builds the call parameters used to read that table over
 * RFC. TableField holds one column's metadata, taken from DFIES or FIELDS rows or from JSON. It
 * turns that metadata into an RFC column layout and into a ResultColumn. WhereToken splits a WHERE
 * clause into tokens and packs them into the 72-character lines of the OPTIONS table.
 * TableFunction.New tries each wrapper in a fixed order and keeps the first whose signature fits,
 * storing the RFCFunction in RfcFunction. SelectFields and SetWhereClause then fill that
 * function's FIELDS and OPTIONS tables, so they need a successful New first.
 */
namespace Wellano.Extractors.Table
{
    using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Wellano.Extractors.Common;
using ERPConnect;
using Wellano.Common;
using Wellano.Json;

/// <summary>
/// Optional settings live in nullable backing fields whose setters store null for the default value
/// (false, None, empty string, or a formatted length equal to the computed one). WriteJsonFields
/// serializes these raw fields, so unset and default are the same state.
/// </summary>
internal sealed class TableField : AbapColumn, IReferencedField, Wellano.Common.IHasName
{
	/// <summary>
	/// Each nullable field below is null while its setting is at the default, and the matching
	/// property maps null back through GetValueOrDefault.
	/// </summary>
	private IndexDirection? indexDirection;
	private bool? conversionRoutineEnabled;
	private int? formattedLength;
	private string checkTable;
	private string referenceTableName;
	private string referenceFieldName;
	private bool? isCurrency;
	private AggregateFunction? aggregateFunction;
	public Table Table
{
    get;
    internal set;
}
	/// <summary>
	/// An empty string is stored as null, so callers only need to test for null.
	/// </summary>
	public string CheckTable
{
    get
    {
        return this.checkTable;
    }
    set
    {
        this.checkTable = string.IsNullOrEmpty(value) ? null : value;
    }
}
	/// <summary>
	/// Like CheckTable, the two reference names normalize empty input to null. NewResultColumn
	/// relies on this to decide whether a reference exists.
	/// </summary>
	public string ReferenceTableName
{
    get
    {
        return this.referenceTableName;
    }
    set
    {
        this.referenceTableName = string.IsNullOrEmpty(value) ? null : value;
    }
}
	public string ReferenceFieldName
{
    get
    {
        return this.referenceFieldName;
    }
    set
    {
        this.referenceFieldName = string.IsNullOrEmpty(value) ? null : value;
    }
}
	/// <summary>
	/// False is stored as null, and the getter reads null back as false.
	/// </summary>
	public bool IsCurrency
{
    get
    {
        return this.isCurrency.GetValueOrDefault();
    }
    set
    {
        this.isCurrency = value ? new bool? (true) : new bool? ();
    }
}
	/// <summary>
	/// True only for a currency field that is read raw, with no conversion routine and no
	/// aggregate. For example, a currency field with SUM gives false, because the aggregate becomes
	/// a double column.
	/// </summary>
	public bool ShouldConvertCurrency
{
    get
    {
        return this.IsCurrency && !this.ConversionRoutineEnabled && !this.aggregateFunction.HasValue;
    }
}
	/// <summary>
	/// Setting None clears the field to null. While it is unset, the getter returns the enum's
	/// default value.
	/// </summary>
	public IndexDirection IndexDirection
{
    get
    {
        return this.indexDirection.GetValueOrDefault();
    }
    set
    {
        this.indexDirection = ((value != IndexDirection.None) ? new IndexDirection? (value) : new IndexDirection? ());
    }
}
	public bool ConversionRoutineEnabled
{
    get
    {
        return this.conversionRoutineEnabled.GetValueOrDefault();
    }
    set
    {
        this.conversionRoutineEnabled = (value ? new bool? (true) : new bool? ());
    }
}
	/// <summary>
	/// When nothing is stored, the getter computes the length from the ABAP type, length and
	/// decimals. The setter stores a value only if it is nonzero and differs from that computed
	/// length. Setting 0, or exactly the computed value, leaves null, so the length keeps following
	/// later type or length changes.
	/// </summary>
	public int FormattedLength
{
    get
    {
        return this.formattedLength.GetValueOrDefault(ToFormattedLength(base.AbapType, base.Length, base.DecimalCount));
    }
    private set
    {
        this.formattedLength = ((value != 0 && ToFormattedLength(base.AbapType, base.Length, base.DecimalCount) != value) ? new int? (value) : new int? ());
    }
}
	public AggregateFunction AggregateFunction
{
    get
    {
        return this.aggregateFunction.GetValueOrDefault();
    }
    set
    {
        this.aggregateFunction = ((value != AggregateFunction.None) ? new AggregateFunction? (value) : new AggregateFunction? ());
    }
}
	/// <summary>
	/// Only NewFromDfies sets this, from a DATATYPE of CLNT.
	/// </summary>
	public bool IsClientField
{
    get;
    private set;
}
	public string ConversionRoutine
{
    get;
    private set;
}
	/// <summary>
	/// Every field needs an owning table, and a null table throws ArgumentNullException.
	/// </summary>
	internal TableField(Table table)
	{
		this.Table = ((table == null) ? throw new ArgumentNullException("table") : table);
	}
	public TableField(Table table, string name) : this(table)
	{
		base.Name = name;
	}
	/// <summary>
	/// The base constructor has already set the type, length and decimals when FormattedLength is
	/// assigned. The setter compares against those values, so a length equal to the computed one is
	/// not stored.
	/// </summary>
	public TableField(Table table, string name, string description, AbapType abapType, int length, int decimalCount, bool isPrimaryKey, int formattedLength, string conversionRoutine) : base(name, description, abapType, length, decimalCount, isPrimaryKey)
	{
		this.Table = ((table == null) ? throw new ArgumentNullException("table") : table);
		this.FormattedLength = formattedLength;
		this.ConversionRoutine = conversionRoutine;
	}
	public TableField(Table table, string name, string description, AbapType abapType, int length, int decimalCount, bool isPrimaryKey, int formattedLength) : base(name, description, abapType, length, decimalCount, isPrimaryKey)
	{
		this.Table = ((table == null) ? throw new ArgumentNullException("table") : table);
		this.FormattedLength = formattedLength;
	}
	/// <summary>
	/// Copies the raw nullable fields directly, so unset settings stay unset rather than becoming
	/// explicit defaults. The owning Table reference is shared, and only CheckTable goes through a
	/// deep copy.
	/// </summary>
	private TableField(TableField template) : base(template)
	{
		this.Table = template.Table;
		this.formattedLength = template.formattedLength;
		this.aggregateFunction = template.aggregateFunction;
		this.ConversionRoutineEnabled = template.ConversionRoutineEnabled;
		this.indexDirection = template.indexDirection;
		this.CheckTable = Wellano.Extractors.Common.Extensions.CopyDeep(template.CheckTable);
		this.ConversionRoutine = template.ConversionRoutine;
		this.referenceTableName = template.referenceTableName;
		this.referenceFieldName = template.referenceFieldName;
		this.isCurrency = template.isCurrency;
	}
	/// <summary>
	/// A null argument does nothing. Otherwise formatting, aggregate, index, reference and currency
	/// settings are overwritten with the other field's raw values, nulls included.
	/// ConversionRoutineEnabled is ORed, so a merge can turn it on but never off. CheckTable and
	/// Table keep this instance's values.
	/// </summary>
	public void Merge(TableField field)
	{
		if (field == null)
		{
			return;
		}
		base.Merge(field);
		this.formattedLength = field.formattedLength;
		this.aggregateFunction = field.aggregateFunction;
		this.indexDirection = field.indexDirection;
		this.referenceFieldName = field.referenceFieldName;
		this.referenceTableName = field.referenceTableName;
		this.isCurrency = field.isCurrency;
		this.ConversionRoutineEnabled = (field.ConversionRoutineEnabled || this.ConversionRoutineEnabled);
		this.ConversionRoutine = field.ConversionRoutine;
	}
	/// <summary>
	/// Returns a separate TableField through the private copy constructor.
	/// </summary>
	public override object ObjectCopyDeep()
	{
		return new TableField(this);
	}
	/// <summary>
	/// Missing names concatenate as empty text, giving "Reference field: '', Reference table: ''".
	/// </summary>
	public string CreateGuiReferenceHint()
	{
		return "Reference field: '" + this.ReferenceFieldName + "', Reference table: '" + this.ReferenceTableName + "'";
	}
	/// <summary>
	/// Tries the text columns in a fixed order of preference and returns the first non-empty one,
	/// or null if all are empty. For example, an empty FIELDTEXT with a SCRTEXT_L of "Customer"
	/// yields "Customer".
	/// </summary>
	private static string DetermineColumnDescription(RFCStructure columnRow)
	{
		string[] array = new string[]
		{
			"FIELDTEXT",
			"SCRTEXT_L",
			"SCRTEXT_M",
			"SCRTEXT_S",
			"REPTEXT"
		};
		for (int i = 0; i < array.Length; i++)
		{
			string text = array[i];
			string text2 = (string)columnRow[text];
			if (!string.IsNullOrEmpty(text2))
			{
				return text2;
			}
		}
		return null;
	}
	/// <summary>
	/// Builds a field from one DFIES row. An output length of zero drops the field (null return)
	/// unless the type is numeric character or packed, whose length then comes from LENG. Any other
	/// length is derived from the byte length INTLEN, adjusted for Unicode. Callers must handle the
	/// null result.
	/// </summary>
	internal static TableField NewFromDfies(Table table, RFCStructure dfies, bool isUnicode)
	{
		AbapType abapType = AbapColumn.FromAbapTypeId((string)dfies["INTTYPE"]);
		int num = AbapString.ParseUnsignedInteger((string)dfies["OUTPUTLEN"]);
		int num2;
		if (num == 0)
		{
			if (abapType != AbapType.NumericCharacterString && abapType != AbapType.PackedNumber)
			{
				return null;
			}
			num2 = AbapString.ParseUnsignedInteger((string)dfies["LENG"]);
		}
		else
		{
			int byteLength = AbapString.ParseUnsignedInteger((string)dfies["INTLEN"]);
			num2 = AbapColumn.FromByteLength(abapType, byteLength, isUnicode);
		}
		TableField tableField = new TableField(table, (string)dfies["FIELDNAME"], TableField.DetermineColumnDescription(dfies), abapType, num2, AbapString.ParseUnsignedInteger((string)dfies["DECIMALS"]), AbapString.ParseBoolean((string)dfies["KEYFLAG"]), num, (string)dfies["CONVEXIT"]);
		// Read through ToString rather than a cast. The CheckTable setter then turns an empty
		// value into null.
		tableField.CheckTable = dfies["CHECKTABLE"].ToString();
		tableField.IsClientField = "CLNT".Equals((string)dfies["DATATYPE"]);
		tableField.ReferenceTableName = (string)dfies["REFTABLE"];
		tableField.ReferenceFieldName = (string)dfies["REFFIELD"];
		// Only a DATATYPE of CURR marks a currency field. The IsCurrency setter keeps false as
		// null.
		tableField.IsCurrency = "CURR".Equals((string)dfies["DATATYPE"]);
		return tableField;
	}
	/// <summary>
	/// Overwrites name, description, type and length from a FIELDS row. The type is set first
	/// because the length conversion depends on it. The checked cast throws OverflowException when
	/// LENGTH is outside the int range.
	/// </summary>
	internal void UpdateFromRfcDbFld(RFCStructure rfcDbFld)
	{
		base.Name = (string)rfcDbFld["FIELDNAME"];
		base.Description = (string)rfcDbFld["FIELDTEXT"];
		base.AbapType = AbapColumn.FromAbapTypeId((string)rfcDbFld["TYPE"]);
		base.Length = AbapColumn.FromDdicLength(base.AbapType, checked((int)AbapString.ParseSignedInteger((string)rfcDbFld["LENGTH"])));
	}
	/// <summary>
	/// Describes how this field is laid out in the output work area. Column names come from the
	/// index, for example 7 gives "C0007". AVG, MAX, MIN and SUM give an 8-byte FLOAT, and COUNT
	/// gives a 4-byte INT. An enabled conversion routine gives a character column sized by
	/// FormattedLength; otherwise the native type is used. A type without an RFC mapping throws
	/// InvalidOperationException.
	/// </summary>
	internal RFCTableColumn ToRfcTableColumn(int columnIndex, bool isUnicode)
	{
		string name = "C" + columnIndex.ToString("0000", CultureInfo.InvariantCulture);
		AggregateFunction aggregateFunction = this.AggregateFunction;
		AbapType abapType;
		int byteLength;
		RFCTYPE value;
		if (aggregateFunction != AggregateFunction.AVG && aggregateFunction != AggregateFunction.MAX && aggregateFunction != AggregateFunction.MIN && aggregateFunction != AggregateFunction.SUM)
		{
			if (aggregateFunction != AggregateFunction.COUNT)
			{
				RFCTYPE? rfcType;
				if (!this.ConversionRoutineEnabled)
				{
					abapType = base.AbapType;
					int length = base.Length;
					rfcType = AbapColumn.ToRfcType(abapType);
					if (!rfcType.HasValue)
					{
						throw new InvalidOperationException("cannot convert " + abapType.ToString() + " to RFC type");
					}
					value = rfcType.GetValueOrDefault();
					byteLength = AbapColumn.ToByteLength(abapType, length, isUnicode);
				}
				else
				{
					abapType = AbapType.CharacterString;
					int formattedLength = this.FormattedLength;
					rfcType = AbapColumn.ToRfcType(abapType);
					if (!rfcType.HasValue)
					{
						throw new InvalidOperationException("cannot convert " + abapType.ToString() + " to RFC type");
					}
					value = rfcType.GetValueOrDefault();
					byteLength = AbapColumn.ToByteLength(abapType, formattedLength, isUnicode);
				}
			}
			else
			{
				value = RFCTYPE.INT;
				byteLength = 4;
			}
		}
		else
		{
			value = RFCTYPE.FLOAT;
			byteLength = 8;
		}
		return new RFCTableColumn(name, byteLength, base.DecimalCount, value);
	}
	/// <summary>
	/// An enabled conversion routine takes priority here and yields a string column of
	/// FormattedLength whatever the aggregate. Without an aggregate, a currency-adjusted column is
	/// chosen only when adjustment is requested and ShouldConvertCurrency holds. COUNT gives an int
	/// column, and the other aggregates give double columns, each labelled with its function.
	/// </summary>
	private ResultColumn CreateResultColumn(ColumnNameConverter columnNameConverter, bool adjustCurrencyDecimals)
	{
		if (this.ConversionRoutineEnabled)
		{
			return ResultColumn.NewStringLengthMax(columnNameConverter, base.Name, base.Description, this.Table.Name, this.FormattedLength, base.IsPrimaryKey);
		}
		switch (this.AggregateFunction)
		{
		case AggregateFunction.None:
			if (adjustCurrencyDecimals && this.ShouldConvertCurrency)
			{
				return ResultColumn.NewCurrencyAdjustedDecimals(columnNameConverter, base.Name, base.Description, this.Table.Name, base.Length, base.IsPrimaryKey);
			}
			return ResultColumn.New(columnNameConverter, this, this.Table.Name);
		case AggregateFunction.COUNT:
			return ResultColumn.NewInt(columnNameConverter, base.Name, base.Description, this.Table.Name, "Count");
		case AggregateFunction.AVG:
			return ResultColumn.NewDouble(columnNameConverter, base.Name, base.Description, this.Table.Name, "Mean");
		case AggregateFunction.MAX:
			return ResultColumn.NewDouble(columnNameConverter, base.Name, base.Description, this.Table.Name, "Max");
		case AggregateFunction.MIN:
			return ResultColumn.NewDouble(columnNameConverter, base.Name, base.Description, this.Table.Name, "Min");
		case AggregateFunction.SUM:
			return ResultColumn.NewDouble(columnNameConverter, base.Name, base.Description, this.Table.Name, "Sum");
		// Any enum value not listed above throws InvalidOperationException.
		default:
			throw new InvalidOperationException(FormattableString.Invariant($"Aggregate function {this.AggregateFunction} not supported"));
		}
	}
	/// <summary>
	/// Builds the result column, then attaches the reference table and the converted reference
	/// field name. That happens only when a reference field is set, so fields without one carry no
	/// reference.
	/// </summary>
	public ResultColumn NewResultColumn(ColumnNameConverter columnNameConverter, bool currencyConversionEnabled)
	{
		ResultColumn resultColumn = this.CreateResultColumn(columnNameConverter, currencyConversionEnabled);
		if (!string.IsNullOrEmpty(this.referenceFieldName))
		{
			resultColumn.ReferenceTable = this.referenceTableName;
			resultColumn.ReferenceField = columnNameConverter.Convert(this.referenceFieldName, string.Empty, this.referenceTableName, string.Empty);
		}
		return resultColumn;
	}
	/// <summary>
	/// Known member names are routed to their properties. A null or unknown member falls through to
	/// the base class. JSON keys "indexed" and "conversionExit" map to IndexDirection and
	/// ConversionRoutine.
	/// </summary>
	protected override void ReadJsonProperty(JsonReader reader, string member)
	{
		if (member != null)
		{
			if (member == "conversionRoutineEnabled")
			{
				this.ConversionRoutineEnabled = reader.ReadBoolean();
				return;
			}
			if (member == "formattedLength")
			{
				this.FormattedLength = reader.ReadInt32();
				return;
			}
			if (member == "checkTable")
			{
				this.CheckTable = reader.ReadString();
				return;
			}
			if (member == "aggregateFunction")
			{
				this.AggregateFunction = reader.ReadEnum<AggregateFunction>();
				return;
			}
			if (member == "indexed")
			{
				this.IndexDirection = reader.ReadEnum<IndexDirection>();
				return;
			}
			if (member == "conversionExit")
			{
				this.ConversionRoutine = reader.ReadString();
				return;
			}
			if (member == "referenceTable")
			{
				this.ReferenceTableName = reader.ReadString();
				return;
			}
			if (member == "referenceField")
			{
				this.referenceFieldName = reader.ReadString();
				return;
			}
			if (member == "isCurrency")
			{
				this.IsCurrency = reader.ReadBoolean();
				return;
			}
		}
		base.ReadJsonProperty(reader, member);
	}
	/// <summary>
	/// Base fields are written first, then the raw nullable fields, using the same keys that
	/// ReadJsonProperty reads. Casting a nullable enum to Enum gives null when it is unset.
	/// </summary>
	protected override void WriteJsonFields(JsonWriter writer)
	{
		base.WriteJsonFields(writer);
		writer.Write("conversionRoutineEnabled", this.conversionRoutineEnabled);
		writer.Write("formattedLength", this.formattedLength);
		writer.Write("checkTable", this.checkTable);
		writer.Write("aggregateFunction", (Enum)this.aggregateFunction);
		writer.Write("indexed", (Enum)this.indexDirection);
		writer.Write("conversionExit", this.ConversionRoutine);
		writer.Write("referenceTable", this.referenceTableName);
		writer.Write("referenceField", this.referenceFieldName);
		writer.Write("isCurrency", this.isCurrency);
	}
}

/// <summary>
/// A token is a span (Start, Length) into the original WHERE string, plus its kind. ToString slices
/// that span back out.
/// </summary>
internal sealed class WhereToken
{
	internal string Where
{
    get;
}
	internal int Start
{
    get;
}
	internal int Length
{
    get;
}
	internal WhereTokenType TokenType
{
    get;
}
	private WhereToken(string where, int start, int length, WhereTokenType tokenType)
	{
		this.Where = where;
		this.Start = start;
		this.Length = length;
		this.TokenType = tokenType;
	}
	public override string ToString()
	{
		return this.Where.Substring(this.Start, this.Length);
	}
	/// <summary>
	/// The literal flag wins. Otherwise only a two-character "IN" in any letter case, such as "in"
	/// or "In", counts as the keyword, and everything else is Other.
	/// </summary>
	private static WhereTokenType Classify(int length, string where, int start, bool isStringLiteral)
	{
		if (isStringLiteral)
		{
			return WhereTokenType.StringLiteral;
		}
		if (2 != length || ('I' != where[start] && 'i' != where[start]) || ('N' != where[start + 1] && 'n' != where[start + 1]))
		{
			return WhereTokenType.Other;
		}
		return WhereTokenType.InKeyword;
	}
	/// <summary>
	/// Splits lazily on spaces that fall outside quotes. An opening quote first emits any pending
	/// token, so "A='X'" gives "A=" and "'X'". A literal keeps both quotes and its inner spaces and
	/// ends at the next unpaired quote. A null or empty string yields nothing.
	/// </summary>
	private static IEnumerable<WhereToken> Tokenize(string where)
	{
		if (string.IsNullOrEmpty(where))
		{
			yield break;
		}
		bool isStringLiteral = false;
		int end = where.Length;
		int start = -1;
		for (int pos = 0; pos < end; pos++)
		{
			char c = where[pos];
			if (c != ' ')
			{
				if (c != '\'')
				{
					if (start < 0)
					{
						start = pos;
					}
					continue;
				}
				if (isStringLiteral)
				{
					// A doubled quote inside a literal is an escaped quote. Both characters are
					// skipped and the literal stays open.
					if (end > pos + 1 && '\'' == where[pos + 1])
					{
						pos++;
						continue;
					}
					int length = pos - start + 1;
					yield return new WhereToken(where, start, length, WhereToken.Classify(length, where, start, isStringLiteral));
					start = -1;
				}
				else
				{
					if (0 <= start)
					{
						int length = pos - start;
						yield return new WhereToken(where, start, length, WhereToken.Classify(length, where, start, isStringLiteral));
					}
					start = pos;
				}
				isStringLiteral = !isStringLiteral;
			}
			else if (!isStringLiteral && 0 <= start)
			{
				int length = pos - start;
				yield return new WhereToken(where, start, length, WhereToken.Classify(length, where, start, isStringLiteral));
				start = -1;
			}
		}
		// Emits the trailing token. An unterminated literal is still emitted and classified as
		// StringLiteral, because the flag is still set.
		if (0 <= start)
		{
			int length = where.Length - start;
			yield return new WhereToken(where, start, length, WhereToken.Classify(length, where, start, isStringLiteral));
		}
		yield break;
	}
	/// <summary>
	/// Packs tokens into lines of at most 72 characters, separated by single spaces. A lone "("
	/// after IN is glued to the next token. For example, "IN ( 'A'" becomes "IN" and "('A'", and
	/// the merged token keeps the next token's kind.
	/// </summary>
	private static IEnumerable<string> ToOptions(IEnumerable<WhereToken> tokens)
	{
		char[] line = new char[72];
		int linePos = 0;
		using (IEnumerator<WhereToken> enumerator = tokens.GetEnumerator())
		{
			WhereToken token = null;
			while (enumerator.MoveNext())
			{
				WhereToken previousToken = token;
				token = enumerator.Current;
				if (previousToken != null && WhereTokenType.InKeyword == previousToken.TokenType && 1 == token.Length && '(' == token.Where[token.Start] && 
					enumerator.MoveNext())
				{
					WhereToken nextToken = enumerator.Current;
					token = new WhereToken("(" + nextToken, 0, nextToken.Length + 1, nextToken.TokenType);
				}
				int tokenLen = token.Length;
				string where = token.Where;
				int nextLinePos = linePos + tokenLen;
				bool isLineFirstToken = (linePos == 0);
				int tokenPos = token.Start;
				// A line's first token may fill all 72 characters. A later token must also fit the
				// separating space, so linePos plus its length must stay below 72. For example,
				// linePos 60 and a token of 11 give 71, and with the space the line reaches
				// exactly 72.
				if ((isLineFirstToken && 72 >= nextLinePos) || 72 > nextLinePos)
				{
					if (!isLineFirstToken)
					{
						line[linePos++] = ' ';
					}
				}
				else
				{
					// A literal that does not fit flushes the current line, then emits its full
					// 72-character chunks. For example, a 150-character literal yields two full
					// lines and carries its last 6 characters into the next line. A non-literal
					// longer than 72 throws ArgumentException; a shorter one just starts a new
					// line.
					if (WhereTokenType.StringLiteral == token.TokenType)
					{
						yield return new string(line, 0, linePos);
						linePos = 0;
						while (72 <= token.Start + token.Length - tokenPos)
						{
							yield return where.Substring(tokenPos, 72);
							tokenPos += 72;
						}
					}
					else
					{
						if (72 < tokenLen)
						{
							throw new ArgumentException(string.Format("token too long: '{0}'", token));
						}
						yield return new string(line, 0, linePos);
						linePos = 0;
					}
				}
				// Copies what remains of the token after any chunks were emitted. Without
				// chunking, that is the whole token.
				int bytesToCopy = token.Start + token.Length - tokenPos;
				where.CopyTo(tokenPos, line, linePos, bytesToCopy);
				linePos += bytesToCopy;
				// A line at 71 is flushed too, since a space plus even a one-character token would
				// exceed 72.
				if (72 == linePos || 71 == linePos)
				{
					yield return new string(line, 0, linePos);
					linePos = 0;
				}
			}
		}
		// Emits the last partial line. An empty input produces no lines at all.
		if (0 < linePos)
		{
			yield return new string(line, 0, linePos);
		}
		yield break;
	}
	/// <summary>
	/// Both stages are lazy, so a token-too-long error surfaces only while the result is
	/// enumerated.
	/// </summary>
	internal static IEnumerable<string> WhereToOptions(string where)
	{
		return WhereToken.ToOptions(WhereToken.Tokenize(where));
	}
}

/// <summary>
/// Subclasses either declare their RFC parameters on a new function (TryAddSignature) or validate
/// an existing one (CheckAndFixSignature). The static New methods keep the first candidate that
/// accepts and store the function in RfcFunction, which later calls read.
/// </summary>
internal abstract class TableFunction
{
	internal RFCFunction RfcFunction
{
    get; private set;
}
	protected abstract bool TryAddSignature(RFCFunction rfcFunction, int lengthFactor);
	protected abstract bool CheckAndFixSignature(RFCFunction rfcFunction);
	internal abstract ExtractorBase<TableExtractionDefinition> NewExtractor(R3Connection connection, TableExtractionDefinition definition);
	internal abstract void SelectFields(IEnumerable<TableField> selection);
	internal abstract void SetWhereClause(string where);
	/// <summary>
	/// One TEXT column of 72 characters to match the WHERE lines. The width is doubled on Unicode
	/// systems, so lengthFactor 2 gives 144.
	/// </summary>
	protected static RFCTableColumnCollection CreateRfcDbOpts(int lengthFactor)
	{
		return new RFCTableColumnCollection
		{
			{
				"TEXT",
				checked(72 * lengthFactor),
				RFCTYPE.CHAR
			}
		};
	}
	/// <summary>
	/// A single raw-byte work-area column, scaled like the others. For example, width 30000 with
	/// factor 2 gives 60000.
	/// </summary>
	protected static RFCTableColumnCollection CreateDataColumns(int width, int lengthFactor)
	{
		return new RFCTableColumnCollection
		{
			{
				"WA",
				checked(width * lengthFactor),
				RFCTYPE.BYTE
			}
		};
	}
	/// <summary>
	/// The rows are cleared first so an earlier clause does not linger. Each generated line becomes
	/// one row, written to the first column.
	/// </summary>
	internal static void SetWhereClause(RFCStructureCollection optionRows, string where)
	{
		optionRows.Clear();
		foreach (string text in WhereToken.WhereToOptions(where))
		{
		    optionRows.Add()[0] = text;
		}
	}
	/// <summary>
	/// Candidates come in a fixed order, and New keeps the first one that accepts, so this order
	/// decides the preference.
	/// </summary>
	private static IEnumerable<TableFunction> GetAvailableFunctions(bool legacy)
	{
		yield return new RfcReadTableFunction();
		yield return new RfcReadTable2Function();
	}
	/// <summary>
	/// Throws InvalidOperationException on a closed connection. Character sizes are doubled on
	/// Unicode systems. Returns null when no candidate accepts the function name.
	/// </summary>
	internal static TableFunction New(R3Connection connection, string name, bool legacy)
	{
		RFCFunction rfcFunction = new RFCFunction(connection, name);
		if (!connection.IsOpen)
		{
			throw new InvalidOperationException("connection is closed");
		}
		int lengthFactor = connection.IsUnicode ? 2 : 1;
		foreach (TableFunction tableFunction in TableFunction.GetAvailableFunctions(legacy))
		{
			if (tableFunction.TryAddSignature(rfcFunction, lengthFactor))
			{
				tableFunction.RfcFunction = rfcFunction;
				return tableFunction;
			}
		}
		return null;
	}
	/// <summary>
	/// Used when an RFCFunction already exists. Returns the first candidate that validates it, or
	/// null.
	/// </summary>
	internal static TableFunction New(RFCFunction rfcFunction, bool legacy)
	{
		foreach (TableFunction tableFunction in TableFunction.GetAvailableFunctions(legacy))
		{
			if (tableFunction.CheckAndFixSignature(rfcFunction))
			{
				tableFunction.RfcFunction = rfcFunction;
				return tableFunction;
			}
		}
		return null;
	}
}

/// <summary>
/// Reads ABAP Data using the function module RFC_READ_TABLE2 with the signature used by data services.
/// </summary>
internal sealed class RfcReadTable2Function : RfcReadTableBaseFunction
{
	/// <summary>
	/// Returns the value the call placed in the OUT_TABLE import parameter, read as a string.
	/// </summary>
	internal override string OutTableName
{
    get
    {
        return ((string)base.RfcFunction.Imports["OUT_TABLE"].ParamValue);
    }
}
	/// <summary>
	/// For example, width 512 gives "TBLOUT512".
	/// </summary>
	private static string GetTableName(int width)
	{
		return FormattableString.Invariant($"TBLOUT{width}");
	}
	/// <summary>
	/// Accepts only the two namespaced function names; a null function yields a null name and is
	/// rejected. It then adds the shared base signature, a 30-character OUT_TABLE import, and one
	/// byte work-area table per output width.
	/// </summary>
	protected override bool TryAddSignature(RFCFunction rfcFunction, int lengthFactor)
{
    string functionName = rfcFunction?.Name;
    if (functionName != "/SAPDS/RFC_READ_TABLE2" && functionName != "/BODS/RFC_READ_TABLE2")
    {
        return false;
    }
    if (!base.TryAddSignature(rfcFunction, lengthFactor))
    {
        return false;
    }
    rfcFunction.Imports.Add("OUT_TABLE", RFCTYPE.CHAR, checked(30 * lengthFactor));
    int[] array = RfcReadTable2Function.OutputWidths;
    foreach (int num2 in array)
    {
        rfcFunction.Tables.Add(new RFCTable(RfcReadTable2Function.GetTableName(num2), TableFunction.CreateDataColumns(num2, lengthFactor)));
    }
    return true;
}
	/// <summary>
	/// Every TBLOUT table is checked before any is changed, so a failed check leaves the function
	/// untouched. Only then is each table's first column retyped to BYTE.
	/// </summary>
	protected override bool CheckAndFixSignature(RFCFunction rfcFunction)
{
    if (!base.CheckAndFixSignature(rfcFunction))
    {
        return false;
    }
    if (!rfcFunction.Imports.Contains("OUT_TABLE"))
    {
        return false;
    }
    RFCTableCollection tables = rfcFunction.Tables;
    int[] array = RfcReadTable2Function.OutputWidths;
    foreach (int num in array)
    {
        if (!tables.Contains(RfcReadTable2Function.GetTableName(num)))
        {
            return false;
        }
    }
    int[] array2 = RfcReadTable2Function.OutputWidths;
    foreach (int num2 in array2)
    {
        tables[RfcReadTable2Function.GetTableName(num2)].Columns[0].Type = RFCTYPE.BYTE;
    }
    return true;
}
	/// <summary>
	/// Ascending work-area widths, one output table for each.
	/// </summary>
	private static readonly int[] OutputWidths = new int[]
	{
		128,
		512,
		2048,
		8192,
		30000
	};
}

/// <summary>
/// Reads ABAP Data using a SAP function with the call signature of RFC_READ_TABLE.
/// </summary>
internal abstract class RfcReadTableBaseFunction : TableFunction
{
	internal abstract string OutTableName
{
    get;
}
	/// <summary>
	/// When true, SelectFields allows an empty selection instead of throwing.
	/// </summary>
	internal bool UpdatesMetadata
{
    get; set;
}
	/// <summary>
	/// Never rejects. Declares QUERY_TABLE, ROWSKIPS and ROWCOUNT plus the OPTIONS and five-column
	/// FIELDS tables. Character sizes scale with lengthFactor, so FIELDTEXT grows from 60 to 120 on
	/// Unicode systems.
	/// </summary>
	protected override bool TryAddSignature(RFCFunction rfcFunction, int lengthFactor)
	{
		rfcFunction.Exports.Add("QUERY_TABLE", RFCTYPE.CHAR, checked(30 * lengthFactor));
		rfcFunction.Exports.Add("ROWSKIPS", RFCTYPE.INT);
		rfcFunction.Exports.Add("ROWCOUNT", RFCTYPE.INT);
		rfcFunction.Tables.Add(new RFCTable("OPTIONS", TableFunction.CreateRfcDbOpts(lengthFactor)));
		RFCTableColumnCollection tableColumns = new RFCTableColumnCollection
		{
			{
				"FIELDNAME",
				checked(30 * lengthFactor),
				RFCTYPE.CHAR
			},
			{
				"OFFSET",
				checked(6 * lengthFactor),
				RFCTYPE.NUM
			},
			{
				"LENGTH",
				checked(6 * lengthFactor),
				RFCTYPE.NUM
			},
			{
				"TYPE",
				lengthFactor,
				RFCTYPE.CHAR
			},
			{
				"FIELDTEXT",
				checked(60*lengthFactor),
				RFCTYPE.CHAR
			}
		};
		rfcFunction.Tables.Add(new RFCTable("FIELDS", tableColumns));
		return true;
	}
	/// <summary>
	/// Only checks that the parameters are present and that FIELDS has exactly five columns.
	/// Nothing is changed here.
	/// </summary>
	protected override bool CheckAndFixSignature(RFCFunction rfcFunction)
	{
		return rfcFunction != null && rfcFunction.Exports != null && rfcFunction.Tables != null && rfcFunction.Exports.Contains("QUERY_TABLE") && rfcFunction.Exports.Contains("ROWSKIPS") && rfcFunction.Exports.Contains("ROWCOUNT") && rfcFunction.Tables.Contains("OPTIONS") && rfcFunction.Tables.Contains("FIELDS") && 5 == rfcFunction.Tables["FIELDS"].Columns.Count;
	}
	internal override ExtractorBase<TableExtractionDefinition> NewExtractor(R3Connection connection, TableExtractionDefinition definition)
	{
		return new RfcReadTableExtractor(connection, definition, this);
	}
	/// <summary>
	/// Rewrites FIELDS in selection order, giving each field an offset equal to the sum of the
	/// preceding string lengths. For example, lengths 10 and 4 give offsets 0 and 10. A null
	/// selection counts as empty, and a type without an id is sent as a blank.
	/// </summary>
	internal override void SelectFields(IEnumerable<TableField> selection)
	{
		RFCStructureCollection rows = base.RfcFunction.Tables["FIELDS"].Rows;
		rows.Clear();
		int num = 0;
		if (selection != null)
		{
			foreach (TableField tableField in selection)
			{
				RFCStructure rfcstructure = rows.Add();
				rfcstructure["FIELDNAME"] = tableField.Name;
				rfcstructure["OFFSET"] = num;
				int num2 = AbapColumn.ToStringLength(tableField.AbapType, tableField.Length, tableField.DecimalCount);
				rfcstructure["LENGTH"] = num2;
				num = checked(num + num2);
				rfcstructure["TYPE"] = AbapColumn.ToAbapTypeId(tableField.AbapType) ?? ' ';
			}
		}
		// An empty selection throws unless UpdatesMetadata is set.
		if (rows.Count == 0 && !this.UpdatesMetadata)
		{
			throw new InvalidOperationException("no fields selected");
		}
	}
	/// <summary>
	/// Fills this function's OPTIONS table from the WHERE text through the shared static helper.
	/// </summary>
	internal override void SetWhereClause(string where)
	{
		RfcReadTableBaseFunction.SetWhereClause(base.RfcFunction.Tables["OPTIONS"].Rows, where);
	}
}
}
