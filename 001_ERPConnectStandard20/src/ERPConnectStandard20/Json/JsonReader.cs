/*
 * Pulls JSON text one token at a time from a TextReader, holding one character of lookahead in
 * readResult, and offers typed read methods that callers invoke in the order the document's
 * structure dictates. The private Read method is the tokenizer: it skips whitespace, classifies
 * the next token, and for strings, names and numbers leaves the token text in the shared
 * tokenBuilder, which the public methods convert at once before the next Read overwrites it.
 * Commas come back as a token of their own, so many readers drop one leading separator before
 * looking at the value. IJsonSerializable implementations drive object reading through
 * ReadObjectStart, ReadName and the value readers, and use Skip to discard members they do not
 * handle. Static helpers wrap a string or file in a reader and hand it to an object's ReadJson.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Wellano.Common;

namespace Wellano.Json
{
    /// <summary>
    /// Reads JSON - see http://www.ietf.org/rfc/rfc4627.txt.
    /// </summary>
    internal sealed class JsonReader
    {
        private readonly TextReader textReader;

        /// <summary>
        /// The reader must be positioned at the start of the JSON text; nothing here closes or
        /// disposes it.
        /// </summary>
        public JsonReader(TextReader textReader)
        {
            if (textReader == null) 
                throw new ArgumentNullException("textReader");

            this.textReader = textReader;
            // Primes the lookahead so readResult holds the first character (or -1 for empty
            // input); this works because readResult still has its default 0 here, which passes
            // AssertNotEof.
            ReadCharacter();
        }

        #region Low level

        /// <summary>
        /// Guards every step that needs another character, so a truncated document fails with a
        /// JsonException rather than being read as a smaller value.
        /// </summary>
        private void AssertNotEof()
        {
            if (this.readResult == EofValue)
            {
                throw new JsonException("unexpected EOF");
            }
        }

        /// <summary>
        /// TextReader.Read returns -1 once the stream is exhausted.
        /// </summary>
        private const int EofValue = -1;
        
        /// <summary>
        /// The next unconsumed character, or EofValue; every parse step leaves it on the first
        /// character after the token it consumed.
        /// </summary>
        private int readResult;

        /// <summary>
        /// Refuses to read once the lookahead is already EOF, so code that advances past the end of
        /// input throws "unexpected EOF" instead of reading -1 repeatedly.
        /// </summary>
        private void ReadCharacter()
        {
            AssertNotEof();
            this.readResult = this.textReader.Read();
        }
        
        /// <summary>
        /// Any of 0x20, 0x09, 0x0A, 0x0D throughout this file. See rfc4627
        /// </summary>
        private void SkipWhitespace()
        {
            // Stops on the first non-whitespace character or on EOF, where ReadCharacter has
            // stored -1.
            while (this.readResult == 0x20 ||
                   this.readResult == 0x0A ||
                   this.readResult == 0x0D ||
                   this.readResult == 0x09)
            {
                ReadCharacter();
            }
        }

        /// <summary>
        /// Maps one hex digit, in either case, to 0..15, for example 'b' gives 11; any other
        /// character throws.
        /// </summary>
        private static int ParseHexDigit(char c)
        {
            if (c >= '0' && c <= '9')
            {
                return checked(c - '0');
            }
            
            if (c >= 'A' && c <= 'F')
            {
                return checked(c - 'A' + 10);
            }
            
            if (c >= 'a' && c <= 'f')
            {
                return checked(c - 'a'  + 10);
            }
            
            throw new JsonException("expected hexadecimal number");
        }

        /// <summary>
        /// Entered with the backslash in readResult; appends the decoded character to tokenBuilder
        /// and leaves readResult on the escape letter, so the next ReadCharacter in ParseString
        /// moves past the escape.
        /// </summary>
        private void ParseEscapeSequence()
        {
            ReadCharacter();
            AssertNotEof();
            switch (this.readResult)
            {
                case 0x22: this.tokenBuilder.Append('"'); break;
                case 0x5c: this.tokenBuilder.Append('\\'); break;
                case 0x2f: this.tokenBuilder.Append('/'); break;
                case 0x62: this.tokenBuilder.Append('\b'); break;
                case 0x66: this.tokenBuilder.Append('\f'); break;
                case 0x6e: this.tokenBuilder.Append('\n'); break;
                case 0x72: this.tokenBuilder.Append('\r'); break;
                case 0x74: this.tokenBuilder.Append('\t'); break;
                case 0x75:
                    // The four hex digits are taken straight from textReader, not through the
                    // lookahead; this works because readResult already holds the consumed 'u', so
                    // the next ReadCharacter returns the character after the digits.
                    if (4 != this.textReader.ReadBlock(this.tokenBuffer, 0, 4))
                    {
                        throw new JsonException("expected hexadecimal number");
                    }
                    unchecked
                    {
                        int value = 
                            (ParseHexDigit(this.tokenBuffer[0]) << 12) | 
                            (ParseHexDigit(this.tokenBuffer[1]) <<  8) |
                            (ParseHexDigit(this.tokenBuffer[2]) <<  4) | 
                            ParseHexDigit(this.tokenBuffer[3]);   
                        this.tokenBuilder.Append((char) value);
                    }
                    break;
                default: 
                    throw new JsonException("illegal escape sequence");
            }
        }

        /// <summary>
        /// Entered with the opening quote in readResult; collects the decoded characters into
        /// tokenBuilder and returns with readResult on the first character after the closing quote.
        /// </summary>
        private void ParseString()
        {
            // Clears the previous token, because tokenBuilder is shared by every string, name and
            // number.
            this.tokenBuilder.Length = 0;
            
            while (true)
            {
                ReadCharacter();
                AssertNotEof();
                // An unescaped quote ends the string; advancing once more keeps the rule that
                // readResult is always the next unconsumed character.
                if (this.readResult == '"')
                {
                    ReadCharacter();
                    return;
                }                
                if (this.readResult == '\\')
                {
                    ParseEscapeSequence();
                }
                else
                {
                    // control characters in the range U+0000 to U+001F
                    if (this.readResult <= 0x1F)
                    {
                        // Raw control characters must be escaped inside a JSON string, so they
                        // leave the loop and reach the throw below.
                        break;
                    }
                    this.tokenBuilder.Append((char) this.readResult);
                }   
            }
            throw new JsonException("illegal character");
        }

        /// <summary>
        /// Appends a run of ASCII digits and stops on the first other character, which stays in
        /// readResult; a run of zero digits is allowed and appends nothing.
        /// </summary>
        private void ReadDigits()
        {
            while (this.readResult >= '0' && this.readResult <= '9')
            {
                this.tokenBuilder.Append((char) checked((ushort)this.readResult));
                ReadCharacter();
            }
        }

        /// <summary>
        /// Copies the characters of a number into tokenBuilder without checking their shape; the
        /// parse methods check it later. For example "-12.5e+3" passes through the sign, "12",
        /// ".5", "e", "+" and "3" and leaves "-12.5e+3". If the first character belongs to no
        /// number, the token stays empty and nothing is consumed.
        /// </summary>
        private void ReadNumberInternal()
        {
            this.tokenBuilder.Length = 0;
            
            if (this.readResult == '-')
            {
                this.tokenBuilder.Append('-');
                ReadCharacter();
                AssertNotEof();
            }
            
            // A leading 0 is taken alone, following the RFC rule that the integer part is either a
            // single zero or a run starting with 1 to 9.
            if (this.readResult == '0')
            {
                this.tokenBuilder.Append('0');
                ReadCharacter();
            }
            else
            {
                ReadDigits();
            }
            
            // After a decimal point the input may not end, but an empty digit run is not rejected
            // here.
            if (this.readResult == '.')
            {
                this.tokenBuilder.Append('.');
                ReadCharacter();
                AssertNotEof();
                ReadDigits();
            }
            
            // The exponent marker keeps its case and may be followed by one sign before its
            // digits.
            if (this.readResult == 'e' || this.readResult == 'E')
            {
                this.tokenBuilder.Append((char) checked((ushort)this.readResult));
                ReadCharacter();
                AssertNotEof();
                if (this.readResult == '+' || this.readResult == '-')
                {
                    this.tokenBuilder.Append((char) checked((ushort)this.readResult));
                    ReadCharacter();
                    AssertNotEof();
                }
                ReadDigits();
            }
        }

        /// <summary>
        /// Holds the text of the last string, name or number token; it is only valid until the next
        /// Read, so every public method converts it right after reading.
        /// </summary>
        private readonly StringBuilder tokenBuilder = new StringBuilder();
        
        private readonly char[] tokenBuffer = new char[4];

        /// <summary>
        /// Entered with 't' in readResult; checks the next three characters spell "rue", then
        /// advances the lookahead past the literal.
        /// </summary>
        private void ParseTrue()
        {
            // ReadBlock returning fewer than three characters means the input ended inside the
            // literal.
            if (
                3 != this.textReader.ReadBlock(this.tokenBuffer, 0, 3) ||
                this.tokenBuffer[0] != 'r' ||
                this.tokenBuffer[1] != 'u' ||
                this.tokenBuffer[2] != 'e'
                )
            {
                throw new JsonException("expected 'true'");
            }
            // readResult still holds 't' at this point, so this call does not hit the EOF guard
            // even when the literal ends the input.
            ReadCharacter();
        }

        /// <summary>
        /// Same scheme as ParseTrue: 'f' is in readResult and the four following characters must be
        /// "alse".
        /// </summary>
        private void ParseFalse()
        {
            if (
                4 != this.textReader.ReadBlock(this.tokenBuffer, 0, 4) ||
                this.tokenBuffer[0] != 'a' ||
                this.tokenBuffer[1] != 'l' ||
                this.tokenBuffer[2] != 's' ||
                this.tokenBuffer[3] != 'e'
                )
            {
                throw new JsonException("expected 'false'");
            }
            ReadCharacter();
        }

        /// <summary>
        /// Same scheme as ParseTrue: 'n' is in readResult and the three following characters must
        /// be "ull".
        /// </summary>
        private void ParseNull()
        {
            if (
                3 != this.textReader.ReadBlock(this.tokenBuffer, 0, 3) ||
                this.tokenBuffer[0] != 'u' ||
                this.tokenBuffer[1] != 'l' ||
                this.tokenBuffer[2] != 'l'
                )
            {
                throw new JsonException("expected 'null'");
            }
            ReadCharacter();
        }

        #endregion
        
        #region Public methods and auxiliary methods

        /// <summary>
        /// The tokenizer: consumes exactly one token and reports its kind, leaving any token text
        /// in tokenBuilder; it does not check grammar, so callers decide which kinds are legal
        /// where.
        /// </summary>
        private JsonReadResult Read()
        {
            // Once the lookahead is EOF, every further call reports EOF rather than throwing.
            if (this.readResult == EofValue)
            {
                return JsonReadResult.EOF;
            }
            
            // Only leading whitespace is skipped; whitespace after a token is handled on the next
            // call.
            SkipWhitespace();
            switch (this.readResult)
            {
                case ',':
                    ReadCharacter();
                    return JsonReadResult.MemberOrElement;
                case '{':
                    ReadCharacter();
                    return JsonReadResult.StartObject;
                case '}':
                    ReadCharacter();
                    return JsonReadResult.EndObject;
                case '[':
                    ReadCharacter();
                    return JsonReadResult.StartArray;
                case ']':
                    ReadCharacter();
                    return JsonReadResult.EndArray;
                case '"':
                    ParseString();
                    // A string followed by a colon is a member name: the colon is consumed and the
                    // kind becomes Name, so callers never see a colon token.
                    SkipWhitespace();
                    if (this.readResult == ':')
                    {
                        ReadCharacter();
                        return JsonReadResult.Name;
                    }
                    return JsonReadResult.String;
                case 't':
                    ParseTrue();
                    return JsonReadResult.True;
                case 'f':
                    ParseFalse();
                    return JsonReadResult.False;
                case 'n':
                    ParseNull();
                    return JsonReadResult.Null;
                // Every other character is handed to the number scanner, so an unexpected
                // character shows up as a Number with an empty token and nothing consumed.
                default:
                    ReadNumberInternal();
                    return JsonReadResult.Number;
            }
        }
        
        /// <summary>
        /// Skip a value in the Json stream. If the value to be skipped is
        /// an object or array, then the whole object or array is skipped.
        /// </summary>
        public void Skip()
        {
            // A scalar is fully consumed by Read itself; only an opening bracket or brace needs
            // the recursive skip to consume up to its matching close.
            switch (Read())
            {
                case JsonReadResult.StartObject:
                    SkipObject();
                    break;
                case JsonReadResult.StartArray:
                    SkipArray();
                    break;
            }
        }

        /// <summary>
        /// Called after the opening brace; consumes tokens until the matching closing brace,
        /// recursing into nested containers so their closing tokens are not taken for this one's.
        /// </summary>
        private void SkipObject()
        {
            JsonReadResult read;
            while ((JsonReadResult.EndObject) != (read = Read()))
            {
                switch (read)
                {
                    case JsonReadResult.EOF:
                        throw new JsonException("unexpected EOF");
                    case JsonReadResult.Number:
                        // An empty Number token means Read consumed nothing; without this check
                        // the loop would see the same character forever.
                        if (this.tokenBuilder.Length == 0)
                            throw new JsonException("illegal character");
                        break;
                    case JsonReadResult.StartObject:
                        SkipObject();
                        break;
                    case JsonReadResult.StartArray:
                        SkipArray();
                        break;
                }
            }
        }
        
        /// <summary>
        /// Mirror of SkipObject for arrays: consumes up to the matching closing bracket, recursing
        /// into nested containers and rejecting EOF and unreadable characters the same way.
        /// </summary>
        private void SkipArray()
        {
            JsonReadResult read;
            while ((JsonReadResult.EndArray) != (read = Read()))
            {
                switch (read)
                {
                    case JsonReadResult.EOF:
                        throw new JsonException("unexpected EOF");
                    case JsonReadResult.Number:
                        if (this.tokenBuilder.Length == 0)
                            throw new JsonException("illegal character");
                        break;
                    case JsonReadResult.StartObject:
                        SkipObject();
                        break;
                    case JsonReadResult.StartArray:
                        SkipArray();
                        break;
                }
            }
        }

        /// <summary>
        /// Lets an element or member be read whether or not a separating comma comes first; at most
        /// one comma is dropped.
        /// </summary>
        private JsonReadResult SkipComma()
        {
            JsonReadResult read = Read();
            if (read == JsonReadResult.MemberOrElement)
            {
                read = Read();
            }
            return read;
        }

        /// <summary>
        /// Start or resume reading a JSON object.
        /// </summary>
        /// <returns>true, if the start of an object is found, false if the end of file
        /// or the end of an array is reached.</returns>
        public bool ReadObjectStart()
        {
            // Resuming works because SkipComma drops the comma between array elements, so calling
            // this once per element walks an array of objects until the closing bracket or EOF,
            // both of which are consumed and reported as false.
            switch (SkipComma())
            {
                case JsonReadResult.EOF:
                case JsonReadResult.EndArray:
                    return false;
                case JsonReadResult.StartObject:
                    return true;
                default:
                    throw new JsonException("expected start of object, comma, end of array or EOF");
            }
        }
        
        /// <summary>
        /// The closing brace must come next; no comma or whitespace-only value is dropped first.
        /// </summary>
        public void ReadObjectEnd()
        {
            if (JsonReadResult.EndObject != Read())
                throw new JsonException("expected end of object");
        }

        /// <summary>
        /// Demands the opening bracket as the very next token, without dropping a leading comma.
        /// </summary>
        public void ReadArrayStart()
        {
            if (Read() != JsonReadResult.StartArray)
                throw new JsonException("expected start of array");
        }

        public void ReadArrayEnd()
        {
            if (JsonReadResult.EndArray != Read())
                throw new JsonException("expected end of array");
        }

        /// <summary>
        /// Used to step through the members of an object: a leading comma is dropped, and a closing
        /// brace is consumed and reported as null, which is how JsonSerializableObject.ReadJson
        /// knows the object has ended.
        /// </summary>
        public string ReadName()
        {
            JsonReadResult read = Read();
            if (JsonReadResult.MemberOrElement == read)
            {
                read = Read();
            }
            switch (read)
            {
                case JsonReadResult.EndObject:
                    return null;
                case JsonReadResult.Name:
                    return this.tokenBuilder.ToString();
            }
            throw new JsonException("expected name or end of object");
        }

        /// <summary>
        /// A JSON null gives null; a number, boolean or container throws instead of being converted
        /// to text.
        /// </summary>
        public string ReadString()
        {
            JsonReadResult read = Read();
            if (JsonReadResult.MemberOrElement == read)
            {
                read = Read();
            }
            switch (read)
            {
                case JsonReadResult.String:
                    return this.tokenBuilder.ToString();
                case JsonReadResult.Null:
                    return null;
            }
            throw new JsonException("expected string or null");
        }

        /// <summary>
        /// Reads an array of strings
        /// </summary>
        public IList<string> ReadStrings()
        {
            // The opening bracket must be the next token; within the array a comma before an
            // element is dropped and null elements are kept as null entries.
            ReadArrayStart();
            var result = new List<string>();
            while (true)
            {
                JsonReadResult read = Read();
                if (JsonReadResult.MemberOrElement == read)
                {
                    read = Read();
                }
                switch (read)
                {
                    case JsonReadResult.EndArray:
                        return result;
                    case JsonReadResult.String:
                        result.Add(this.tokenBuilder.ToString());
                        break;
                    case JsonReadResult.Null:
                        result.Add(null);
                        break;
                    default:
                        throw new JsonException("expected end of array, string or null");
                }
            }
        }

        /// <summary>
        /// Reads an Int32 (as a number)
        /// </summary>
        public int ReadInt32()
        {
            // Only an optional leading sign is accepted, so Int32.Parse throws FormatException for
            // a token such as "1.5" or "1e3" and OverflowException when the value is outside the
            // Int32 range.
            JsonReadResult read = Read();
            if (JsonReadResult.MemberOrElement == read)
            {
                read = Read();
            }
            if (JsonReadResult.Number == read)
            {
                return Int32.Parse(
                    this.tokenBuilder.ToString(),
                    NumberStyles.AllowLeadingSign,
                    CultureInfo.InvariantCulture
                    );
            }
            throw new JsonException("expected number");
        }

        /// <summary>
        /// Accepts a sign, a decimal point and an exponent; any parse failure or a null result
        /// becomes a JsonException rather than a parser exception.
        /// </summary>
        public Number ReadNumber()
        {
            JsonReadResult read = Read();
            if (JsonReadResult.MemberOrElement == read)
            {
                read = Read();
            }
            if (JsonReadResult.Number == read)
            {
                Number? number;
                if (Number.TryParse(
                    this.tokenBuilder.ToString(),
                    NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent | NumberStyles.AllowLeadingSign,
                    CultureInfo.InvariantCulture,
                    out number))
                {
                    if (number != null) return number.Value;
                }
            }
            throw new JsonException("expected number");
        }

        /// <summary>
        /// Reads an array of booleans or nulls, calling processElement once per element (with the
        /// element value or null as an argument)
        /// </summary>
        /// <returns>True if an array start has been found, false otherwise</returns>
        public bool ReadBooleans(Action<bool?> processElement)
        {
            // Whatever token follows an optional comma is consumed even when it is not an array
            // start, so a null in place of the array is consumed and reported as false.
            var next = SkipComma();
            if (JsonReadResult.StartArray != next) return false;

            while (true)
            {
                // SkipComma already drops one separator and the check below drops a further comma,
                // so elements separated by one or two commas are accepted.
                JsonReadResult read = SkipComma();
                if (JsonReadResult.MemberOrElement == read)
                {
                    read = Read();
                }
                switch (read)
                {
                    case JsonReadResult.EndArray:
                        return true;
                    case JsonReadResult.False:
                        processElement.Invoke(false);
                        break;
                    case JsonReadResult.True:
                        processElement.Invoke(true);
                        break;
                    case JsonReadResult.Null:
                        processElement.Invoke(null);
                        break;
                    default:
                        throw new JsonException("expected end of array or boolean");
                }
            }
        }

        /// <summary>
        /// Reads an array of strings, calling processElement once per element (with the
        /// element value or null as an argument)
        /// </summary>
        /// <returns>True if an array start has been found, false otherwise</returns>
        public bool ReadStrings(Action<string> processElement)
        {
            // Same shape as the callback-based ReadBooleans: false, with the token consumed, when
            // no array starts, otherwise each string or null element is passed to the callback in
            // order.
            var next = SkipComma();
            if (JsonReadResult.StartArray != next) return false;

            while (true)
            {
                JsonReadResult read = SkipComma();
                if (JsonReadResult.MemberOrElement == read)
                {
                    read = Read();
                }
                switch (read)
                {
                    case JsonReadResult.EndArray:
                        return true;
                    case JsonReadResult.String:
                        string s = this.tokenBuilder.ToString();
                        processElement.Invoke(s);
                        break;
                    case JsonReadResult.Null:
                        processElement.Invoke(null);
                        break;
                    default:
                        throw new JsonException("expected end of array or string");
                }
            }
        }

        /// <summary>
        /// Reads an array of numbers, calling processElement once per element (with the
        /// element value or null as an argument)
        /// </summary>
        /// <returns>True if an array start has been found, false otherwise</returns>
        public bool ReadNumbers(Action<Number?> processElement)
        {
            // Same shape as the other callback-based array readers; each element is parsed like
            // ReadNumber, and a malformed number stops the read with a JsonException.
            var next = SkipComma();
            if (JsonReadResult.StartArray != next) return false;

            while (true)
            {
                JsonReadResult read = SkipComma();
                if (JsonReadResult.MemberOrElement == read)
                {
                    read = Read();
                }
                switch (read)
                {
                    case JsonReadResult.EndArray:
                        return true;
                    case JsonReadResult.Number:
                        Number? number;
                        if (Number.TryParse(
                            this.tokenBuilder.ToString(),
                            NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent | NumberStyles.AllowLeadingSign,
                            CultureInfo.InvariantCulture,
                            out number)
                            && number != null)
                        {
                            processElement.Invoke(number);
                        }
                        else
                        {
                            throw new JsonException("expected number");
                        }
                        break;
                    case JsonReadResult.Null:
                        processElement.Invoke(null);
                        break;
                    default:
                        throw new JsonException("expected end of array or number");
                }
            }
        }

        /// <summary>
        /// Reads an array of Int32's
        /// </summary>
        public IList<int> ReadInt32s()
        {
            // The opening bracket must be the next token; elements are parsed like ReadInt32, and
            // nulls are rejected.
            ReadArrayStart();
            var result = new List<int>();
            while (true)
            {
                JsonReadResult read = SkipComma();
                if (JsonReadResult.MemberOrElement == read)
                {
                    read = Read();
                }
                switch (read)
                {
                    case JsonReadResult.EndArray:
                        return result;
                    case JsonReadResult.Number:
                        result.Add(
                            Int32.Parse(
                                this.tokenBuilder.ToString(),
                                NumberStyles.AllowLeadingSign,
                                CultureInfo.InvariantCulture
                            )
                        );
                        break;
                    default:
                        throw new JsonException("expected end of array or number");
                }
            }
        }

        /// <summary>
        /// Reads an Int64 (as a number)
        /// </summary>
        public long ReadInt64()
        {
            // Unlike ReadInt32, the token is checked right after SkipComma with no second comma
            // check; the sign-only parse style makes fractions and exponents throw.
            JsonReadResult read = SkipComma();
            if (JsonReadResult.Number == read)
            {
                return Int64.Parse(
                    this.tokenBuilder.ToString(),
                    NumberStyles.AllowLeadingSign,
                    CultureInfo.InvariantCulture
                );
            }
            throw new JsonException("expected number");
        }

        /// <summary>
        /// Reads a UInt16 (as a number)
        /// </summary>
        public ushort ReadUInt16()
        {
            // UInt16.Parse with only a format provider uses NumberStyles.Integer, so values
            // outside 0..65535 throw OverflowException.
            JsonReadResult read = SkipComma();
            if (JsonReadResult.Number == read)
            {
                return UInt16.Parse(
                    this.tokenBuilder.ToString(),
                    CultureInfo.InvariantCulture
                );
            }
            throw new JsonException("expected number");
        }

        /// <summary>
        /// Reads a Decimal (as a number)
        /// </summary>
        public decimal ReadDecimal()
        {
            // NumberStyles.Float accepts the decimal point and exponent forms produced by
            // ReadNumberInternal, for example "1.25e2" gives 125.
            JsonReadResult read = SkipComma();
            if (JsonReadResult.Number == read)
            {
                return Decimal.Parse(
                    this.tokenBuilder.ToString(),
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture
                );
            }
            throw new JsonException("expected number (decimal)");
        }

        /// <summary>
        /// Reads an array of decimals
        /// </summary>
        public IList<decimal> ReadDecimals()
        {
            // The opening bracket must be the next token; elements are parsed like ReadDecimal and
            // nulls are rejected.
            ReadArrayStart();
            var result = new List<decimal>();
            while (true)
            {
                JsonReadResult read = SkipComma();
                if (JsonReadResult.MemberOrElement == read)
                {
                    read = Read();
                }
                switch (read)
                {
                    case JsonReadResult.EndArray:
                        return result;
                    case JsonReadResult.Number:
                        result.Add(
                            Decimal.Parse(
                                this.tokenBuilder.ToString(),
                                NumberStyles.Float,
                                CultureInfo.InvariantCulture
                            )
                        );
                        break;
                    default:
                        throw new JsonException("expected end of array or decimal");
                }
            }
        }

        /// <summary>
        /// Reads a Double (as a number)
        /// </summary>
        public double ReadDouble()
        {
            // Double.Parse with only a provider accepts fractions and exponents in invariant form.
            JsonReadResult read = SkipComma();
            if (JsonReadResult.Number == read)
            {
                return Double.Parse(
                    this.tokenBuilder.ToString(),
                    CultureInfo.InvariantCulture
                );
            }
            throw new JsonException("expected number (double)");
        }

        /// <summary>
        /// Reads an array of doubles
        /// </summary>
        public IList<double> ReadDoubles()
        {
            // The opening bracket must be the next token; elements are parsed like ReadDouble, and
            // nulls are rejected.
            ReadArrayStart();
            var result = new List<double>();
            while (true)
            {
                JsonReadResult read = SkipComma();
                if (JsonReadResult.MemberOrElement == read)
                {
                    read = Read();
                }
                switch (read)
                {
                    case JsonReadResult.EndArray:
                        return result;
                    case JsonReadResult.Number:
                        result.Add(
                            Double.Parse(
                                this.tokenBuilder.ToString(),
                                CultureInfo.InvariantCulture
                            )
                        );
                        break;
                    default:
                        throw new JsonException("expected end of array or double");
                }
            }
        }

        /// <summary>
        /// Reads a Boolean
        /// Parses a <code>true</code> or <code>false</code>.
        /// </summary>
        /// <returns><code>true</code> for a JSON <code>true</code>,
        /// <code>false</code> for a JSON <code>false</code></returns>
        public bool ReadBoolean()
        {
            // A null or any other token throws; use the callback-based ReadBooleans when nulls
            // must be allowed.
            JsonReadResult read = SkipComma();
            if (JsonReadResult.True == read)
            {
                return true;
            }
            if (JsonReadResult.False == read)
            {
                return false;
            }
            throw new JsonException("expected True or False");
        }

        /// <summary>
        /// Reads an array of booleans
        /// </summary>
        public IList<bool> ReadBooleans()
        {
            // The opening bracket must be the next token, and unlike the callback-based overload,
            // null elements throw here.
            ReadArrayStart();
            var result = new List<bool>();
            while (true)
            {
                // SkipComma drops the separator before each element, including one before the
                // first.
                switch (SkipComma())
                {
                    case JsonReadResult.EndArray:
                        return result;
                    case JsonReadResult.True:
                        result.Add(true);
                        break;
                    case JsonReadResult.False:
                        result.Add(false);
                        break;
                    default:
                        throw new JsonException("expected end of array or boolean");
                }
            }
        }

        /// <summary>
        /// Reads a DateTime in UTC time zone, as an ISO8601 (YYYYMMDDThhmmss.fffZ) string,
        /// see rfc4627 etc.
        /// </summary>
        public DateTime ReadDateTime()
        {
            // The string must match the compact pattern exactly, with exactly three fractional
            // digits; AssumeUniversal together with AdjustToUniversal yields a value whose Kind is
            // Utc.
            const string format = "yyyyMMdd'T'HHmmss.fff'Z'";
            return DateTime.ParseExact(
                this.ReadString(),
                format,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal|DateTimeStyles.AssumeUniversal);
        }

        /// <summary>
        /// Two-digit hours, minutes and seconds and three-digit milliseconds, captured as groups 1
        /// to 4; hours are therefore limited to 00..99.
        /// </summary>
        private static readonly Regex timeSpanPattern = 
            new Regex(@"^PT(\d\d)H(\d\d)M(\d\d).(\d\d\d)S$", RegexOptions.Compiled);

        /// <summary>
        /// Reads a TimeSpan as a formatted string (PThhHmmMss.fffS)
        /// </summary>
        public TimeSpan ReadTimeSpan()
        {
            string s = this.ReadString();
            // A JSON null or an empty string is read as a zero duration rather than an error.
            if (string.IsNullOrEmpty(s))
            {
                return TimeSpan.Zero;
            }
            var m = timeSpanPattern.Match(s);
            if (!m.Success)
            {
                throw new JsonException("Cannot parse TimeSpan");
            }
            var hours = int.Parse(m.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture);
            var minutes = int.Parse(m.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture);
            var seconds = int.Parse(m.Groups[3].Value, NumberStyles.None, CultureInfo.InvariantCulture);
            var ms = int.Parse(m.Groups[4].Value, NumberStyles.None, CultureInfo.InvariantCulture);
            // For example "PT01H02M03.004S" gives groups 01, 02, 03 and 004, so the result is 1
            // hour, 2 minutes, 3 seconds and 4 milliseconds.
            return new TimeSpan(0, hours, minutes, seconds, ms);
        }

        /// <summary>
        /// The value must be a JSON string holding Base64 text; Convert.FromBase64String throws
        /// FormatException when the text is not valid Base64.
        /// </summary>
        public byte[] ReadBytes()
        {
            var base64 = this.ReadString();
            return Convert.FromBase64String(base64);
        }

        /// <summary>
        /// Reads an enum from its name.
        /// </summary>
        public T ReadEnum<T>()
        {
            // Enum.Parse matches the name case-sensitively and throws ArgumentException for a name
            // the enum does not define.
            var token = this.ReadString();
            return (T) Enum.Parse(typeof (T), token);
        }

        /// <summary>
        /// Reads an array of enums
        /// </summary>
        public IList<T> ReadEnums<T>()
            where T : struct
        {
            // Unknown names throw, because strict parsing is the default.
            return this.ReadEnums<T>(false);
        }

        /// <summary>
        /// Reads an array of enums, possibly ignoring unknown strings.
        /// </summary>
        public IList<T> ReadEnums<T>(bool ignoreUnknownStrings)
            where T : struct
        {
            // The opening bracket must be the next token; each element must be a string, and a
            // null element throws.
            ReadArrayStart();
            var result = new List<T>();
            while (true)
            {
                JsonReadResult read = Read();
                if (JsonReadResult.MemberOrElement == read)
                {
                    read = Read();
                }
                switch (read)
                {
                    case JsonReadResult.EndArray:
                        return result;
                    case JsonReadResult.String:
                        string token = this.tokenBuilder.ToString();
                        // With ignoreUnknownStrings set, names that Enum.TryParse cannot match are
                        // dropped silently, so the list may be shorter than the array.
                        if (ignoreUnknownStrings)
                        {
                            T item;
                            if (Enum.TryParse(token, out item))
                            {
                                result.Add(item);
                            }
                        }
                        else
                        {
                            result.Add((T)Enum.Parse(typeof (T), token));
                        }
                        break;
                    default:
                        throw new JsonException("expected end of array or string");
                }
            }
        }

        /// <summary>
        /// Reads and returns an instance of the specified type.
        /// </summary>
        /// <param name="createNewInstance">A delegate that creates new instances of T</param>
        public T ReadObject<T>(Func<T> createNewInstance)
            where T : IJsonSerializable
        {
            // The factory lets types without a public parameterless constructor be read.
            if (createNewInstance == null)
                throw new ArgumentNullException("createNewInstance");
            var instance = createNewInstance();
            // The bool returned by ReadJson is ignored, so if no object start is found the freshly
            // created instance is returned as created.
            instance.ReadJson(this);
            return instance;
        }

        /// <summary>
        /// Convenience overload that builds the instance with new T().
        /// </summary>
        public T ReadObject<T>()
            where T : IJsonSerializable, new()
        {
            return this.ReadObject<T>(() => new T());
        }

        /// <summary>
        /// Reads a JSON array of objects and adds each one to the supplied collection in document
        /// order.
        /// </summary>
        public void AddObjects<T>(Func<T> createNewInstance, ICollection<T> collection)
           where T : IJsonSerializable
        {
            if (createNewInstance == null)
                throw new ArgumentNullException("createNewInstance");
            if (collection == null)
                throw new ArgumentNullException("collection");

            // The opening bracket must be the next token; after it, each element is handled
            // entirely by the instance's ReadJson.
            ReadArrayStart();
            while (true)
            {
                var instance = createNewInstance();
                // The loop ends when ReadJson returns false, which for JsonSerializableObject
                // happens when ReadObjectStart meets the closing bracket or EOF; the instance
                // created for that last attempt is discarded.
                if (!instance.ReadJson(this))
                {
                    break;
                }
                collection.Add(instance);
            }
        }

        /// <summary>
        /// Read an array of objects by calling readElement() until it returns false.
        /// This might be used for a mixed collection.
        /// </summary>
        public bool ReadArray(Func<JsonReader, bool> readElement)
        {
            // The callback must consume each element, including any comma before it, and must also
            // consume the closing bracket when it returns false.
            if (readElement == null)
                throw new ArgumentNullException("readElement");
            // Like ReadBooleans, a non-array token after an optional comma is consumed and
            // reported as false.
            var result = SkipComma();
            if (result != JsonReadResult.StartArray) return false;
            while (readElement(this))
            {
            }
            return true;
        }

        /// <summary>
        /// Convenience overload that creates elements with new T().
        /// </summary>
        public void AddObjects<T>(ICollection<T> collection)
            where T : IJsonSerializable, new()
        {
            this.AddObjects(() => new T(), collection);
        }

        /// <summary>
        /// Fills a new list by way of AddObjects, so the same array and ReadJson rules apply.
        /// </summary>
        public IList<T> ReadObjects<T>(Func<T> createNewInstance)
            where T : IJsonSerializable
        {
            var result = new List<T>();
            this.AddObjects(createNewInstance, result);
            return result;
        }

        /// <summary>
        /// Convenience overload that creates elements with new T().
        /// </summary>
        public IList<T> ReadObjects<T>()
            where T : IJsonSerializable, new()
        {
            return this.ReadObjects<T>(() => new T());
        }

        /// <summary>
        /// A static library call to read a Json object into value
        /// </summary>
        public static void ReadJson(IJsonSerializable value, string json)
        {
            // The StringReader constructor throws ArgumentNullException for null json, and
            // disposing it releases nothing beyond the string.
            if (value == null)
                throw new ArgumentNullException("value");
            using (var reader = new StringReader(json))
            {
                value.ReadJson(new JsonReader(reader));
            }
        }

        /// <summary>
        /// A static library call to read a Json object into a new instance of T
        /// </summary>
        public static T FromJson<T>(string json)
            where T : IJsonSerializable, new()
        {
            // Creates the instance with new T() and fills it through ReadJson.
            var result = new T();
            ReadJson(result, json);
            return result;
        }

        /// <summary>
        /// Reads a top-level JSON array of objects, reading each element with ReadObject and
        /// consuming the separators itself.
        /// </summary>
        public static IList<T> FromJsonArray<T>(string json)
            where T : IJsonSerializable, new()
        {
            using (var reader = new StringReader(json))
            {
                var jsonReader = new JsonReader(reader);
                // The array must start at the very beginning, apart from whitespace; no leading
                // comma is accepted.
                if (JsonReadResult.StartArray != jsonReader.Read())
                    throw new JsonException("expected start of array");
                // The first element is read unconditionally before any separator or closing
                // bracket is checked.
                var list = new List<T> { jsonReader.ReadObject<T>() };
                while (true)
                {
                    // Because this loop consumes each comma, every following ReadObject call
                    // starts directly at an element.
                    switch (jsonReader.Read())
                    {
                        case JsonReadResult.EndArray:
                            return list;
                        case JsonReadResult.MemberOrElement:
                            list.Add(jsonReader.ReadObject<T>());
                            break;
                        default:
                            throw new JsonException("expected element or end of array");
                    }
                }
            }
        }

        /// <summary>
        /// A static library call to read a Json object from the specified
        /// file into value.
        /// </summary>
        public static void ReadFile(IJsonSerializable value, string path)
        {
            // Both arguments are checked before the file is opened, so bad arguments never open a
            // stream.
            if (value == null)
                throw new ArgumentNullException("value");
            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullOrEmptyException("path");

            // The stream comes back open, and this method is responsible for disposing it.
            var stream = IoHelper.OpenFileRetryRead(path, FileShare.Read);
            TextReader textReader;
            try
            {
                // Text is decoded with the encoding instance passed here rather than one the
                // StreamReader picks by default.
                textReader = new StreamReader(stream, Wellano.Common.Encoding.Utf8NoPreamble.Instance);
            }
            catch
            {
                // If the StreamReader cannot be built, no reader owns the stream yet, so it is
                // disposed here before the exception is rethrown.
                stream.Dispose();
                throw;
            }

            // From here the StreamReader owns the stream: disposing it in the finally block also
            // closes the file, even when ReadJson throws.
            try
            {
                value.ReadJson(new JsonReader(textReader));
            }
            finally
            {
                textReader.Dispose();
            }
        }

        /// <summary>
        /// A static library call to read a Json object from the specified
        /// file into a new instance of T.
        /// </summary>
        public static T FromFile<T>(string path)
            where T : IJsonSerializable, new()
        {
            // Creates the instance with new T() and fills it from the file via ReadFile.
            var result = new T();
            ReadFile(result, path);
            return result;
        }

        #endregion
    }
}
