/*
 * Streams JSON text to a TextWriter by hand, keeping the nesting depth for indentation and a flag
 * that says whether the next member or element needs a leading comma. Every value writer follows
 * one pattern: WriteNewMemberOrElement writes the separator and newline, the value is written, and
 * isCommaRequired is set so the next sibling is separated. Named overloads mostly leave a member
 * out when its value is null, while unnamed ones write null. IJsonSerializable objects write
 * themselves through WriteJson, calling back into this writer. Start and end calls must be paired
 * by the caller, since the depth is only counted. ToJson and ToFile create a writer over a string
 * or a file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Wellano.Common;

namespace Wellano.Json {
    internal sealed class JsonWriter {
        /// <summary>
        /// Sixty-four spaces, enough for sixteen levels of four-space indentation; WriteNewLine
        /// writes a prefix of indentationLevel * 4 characters.
        /// </summary>
        private static readonly char[] indentation = Enumerable.Repeat(' ', 16*4).ToArray();
        private readonly TextWriter textWriter;
        private int indentationLevel;
        /// <summary>
        /// True after a complete value, so the next sibling is preceded by a comma; false right
        /// after an opening bracket or a name.
        /// </summary>
        private bool isCommaRequired;
        /// <summary>
        /// Pretty printing is on unless the two-argument constructor turns it off.
        /// </summary>
        private readonly bool isPrettyPrintEnabled = true;

        public JsonWriter(TextWriter textWriter) {
            this.textWriter = textWriter ?? throw new ArgumentNullException(nameof(textWriter));
        }

        public JsonWriter(TextWriter textWriter, bool isPrettyPrintEnabled) : this(textWriter) {
            this.isPrettyPrintEnabled = isPrettyPrintEnabled;
        }

        /// <summary>
        /// Without pretty printing nothing is written here, so the whole document comes out on one
        /// line.
        /// </summary>
        private void WriteNewLine() {
            if (!isPrettyPrintEnabled)
                return;

            textWriter.WriteLine();
            textWriter.Write(indentation, 0, indentationLevel * 4);
        }

        /// <summary>
        /// Must be called before every member or array element; it writes the separating comma only
        /// when a sibling precedes it.
        /// </summary>
        public void WriteNewMemberOrElement() {
            if (isCommaRequired)
                textWriter.Write(',');

            WriteNewLine();
        }

        /// <summary>
        /// Clears the comma flag so the first member after the brace gets no comma.
        /// </summary>
        public void WriteObjectStart() {
            textWriter.Write('{');
            indentationLevel++;
            isCommaRequired = false;
        }
        /// <summary>
        /// The level drops before the newline so the closing brace lines up with the parent. The
        /// flag is then set because the closed object counts as a finished value.
        /// </summary>
        public void WriteObjectEnd() {
            indentationLevel--;
            WriteNewLine();
            textWriter.Write('}');
            isCommaRequired = true;
        }

        public void WriteArrayStart() {
            textWriter.Write('[');
            indentationLevel++;
            isCommaRequired = false;
        }
        public void WriteArrayEnd() {
            indentationLevel--;
            WriteNewLine();
            textWriter.Write(']');
            isCommaRequired = true;
        }

        /// <summary>
        /// Writes nothing, not even the name, when values is null or empty, so the member is left
        /// out instead of appearing as [].
        /// </summary>
        public void WriteArray<T>(string name, IEnumerable<T> values, Action<T> writeValue) {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullOrEmptyException(nameof(name));
            if (writeValue == null)
                throw new ArgumentNullException(nameof(writeValue));

            if (values == null)
                return;

            using (var enumerator = values.GetEnumerator()) {
                if (!enumerator.MoveNext())
                    return;

                WriteNewMemberOrElement();
                WriteName(name);
                // In pretty mode this puts the opening bracket on its own line under the name.
                WriteNewLine();

                WriteArrayStart();
                do {
                    WriteNewMemberOrElement();
                    writeValue(enumerator.Current);
                    // Set after each element because raw writers such as WriteString do not touch
                    // the flag.
                    isCommaRequired = true;
                } while (enumerator.MoveNext());
            }
            // Reached only when at least one element was written, since the empty case returned
            // earlier, so it matches the WriteArrayStart above.
            WriteArrayEnd();
        }

        private void WriteString(string value) {
            textWriter.Write('"');
            foreach (var c in value) {
                switch (c) {
                    case '"':
                        textWriter.Write("\\\"");
                        break;

                    case '\\':
                        textWriter.Write("\\\\");
                        break;

                    case '\b':
                        textWriter.Write("\\b");
                        break;

                    case '\f':
                        textWriter.Write("\\f");
                        break;

                    case '\n':
                        textWriter.Write("\\n");
                        break;

                    case '\r':
                        textWriter.Write("\\r");
                        break;

                    case '\t':
                        textWriter.Write("\\t");
                        break;

                    default:
                        if (c < ' ') {
                            textWriter.Write("\\u");
                            textWriter.Write(((int)c).ToString("X4", CultureInfo.InvariantCulture));
                        } else {
                            textWriter.Write(c);
                        }
                        break;
                }
            }
            textWriter.Write('"');
        }

        private void WriteNumber(long value) {
            textWriter.Write(value.ToString(CultureInfo.InvariantCulture));
        }

        private void WriteNumber(int value) {
            textWriter.Write(value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Writes eighteen significant digits in exponent form; 1.5 becomes
        /// 1.50000000000000000E+000.
        /// </summary>
        private void WriteNumber(double value) {
            textWriter.Write(value.ToString("E17", CultureInfo.InvariantCulture));
        }

        private void WriteNumber(ushort value) {
            textWriter.Write(value.ToString(CultureInfo.InvariantCulture));
        }

        private void WriteNumber(decimal value) {
            // A decimal keeps its scale, so 1.50m is written as 1.50, not 1.5.
            textWriter.Write(value.ToString(CultureInfo.InvariantCulture));
        }

        private void WriteNumber(short value) {
            textWriter.Write(value.ToString(CultureInfo.InvariantCulture));
        }

        private void WriteNumber(byte value) {
            textWriter.Write(value.ToString(CultureInfo.InvariantCulture));
        }

        private void WriteNumber(Number value) {
            textWriter.Write(value.ToString(CultureInfo.InvariantCulture));
        }

        private void WriteBool(bool value) {
            textWriter.Write(value ? "true" : "false");
        }

        private void WriteNullValue() {
            textWriter.Write("null");
        }

        /// <summary>
        /// Byte arrays are written as a Base64 string; {1, 2, 3} becomes "AQID".
        /// </summary>
        private void WriteBytes(byte[] value) {
            textWriter.Write('"');
            textWriter.Write(Convert.ToBase64String(value));
            textWriter.Write('"');
        }

        /// <summary>
        /// Unnamed writers are for array elements and write a literal null for a missing value.
        /// Each one opens with the separator and ends by setting the comma flag.
        /// </summary>
        public void Write(string value) {
            WriteNewMemberOrElement();

            if (value == null) {
                WriteNullValue();
            } else {
                WriteString(value);
            }
            isCommaRequired = true;
        }

        public void Write(long? nullable) {
            WriteNewMemberOrElement();

            if (nullable.HasValue) {
                WriteNumber(nullable.Value);
            } else {
                WriteNullValue();
            }
            isCommaRequired = true;
        }

        public void Write(int? nullable) {
            WriteNewMemberOrElement();

            if (nullable.HasValue) {
                WriteNumber(nullable.Value);
            } else {
                WriteNullValue();
            }
            isCommaRequired = true;
        }

        public void Write(double? nullable) {
            WriteNewMemberOrElement();

            if (nullable.HasValue) {
                WriteNumber(nullable.Value);
            } else {
                WriteNullValue();
            }
            isCommaRequired = true;
        }

        public void Write(decimal? nullable) {
            WriteNewMemberOrElement();

            if (nullable.HasValue) {
                WriteNumber(nullable.Value);
            } else {
                WriteNullValue();
            }
            isCommaRequired = true;
        }

        public void Write(short? nullable) {
            WriteNewMemberOrElement();

            if (nullable.HasValue) {
                WriteNumber(nullable.Value);
            } else {
                WriteNullValue();
            }
            isCommaRequired = true;
        }

        public void Write(byte? nullable) {
            WriteNewMemberOrElement();

            if (nullable.HasValue) {
                WriteNumber(nullable.Value);
            } else {
                WriteNullValue();
            }
            isCommaRequired = true;
        }

        public void WriteTheoNumber(Number? nullable) {
            WriteNewMemberOrElement();

            if (nullable.HasValue) {
                WriteNumber(nullable.Value);
            } else {
                WriteNullValue();
            }
            isCommaRequired = true;
        }

        public void Write(bool? nullable) {
            WriteNewMemberOrElement();

            if (nullable.HasValue) {
                WriteBool(nullable.Value);
            } else {
                WriteNullValue();
            }
            isCommaRequired = true;
        }

        public void Write(byte[] bytes) {
            WriteNewMemberOrElement();

            if (bytes == null) {
                WriteNullValue();
            } else {
                WriteBytes(bytes);
            }
            isCommaRequired = true;
        }

        /// <summary>
        /// Clears the comma flag so a following unnamed Write adds no comma after the colon. In
        /// pretty mode that Write still starts a new line, so its value lands on the line below the
        /// name.
        /// </summary>
        public void WriteName(string name) {
            // don't WriteNewMemberOrElement() here; caller is supposed to have done so prior to calling us
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullOrEmptyException(nameof(name));

            WriteString(name);
            if (isPrettyPrintEnabled)
                textWriter.Write(": ");
            else
                textWriter.Write(":");

            isCommaRequired = false;
        }

        /// <summary>
        /// Unlike the named value writers, this writes the member with an explicit null.
        /// </summary>
        public void WriteNull(string name) {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullOrEmptyException(nameof(name));

            WriteNewMemberOrElement();
            WriteName(name);

            WriteNullValue();
            isCommaRequired = true;
        }

        /// <summary>
        /// Named helpers drop the member entirely when the value is null, writing neither name nor
        /// value.
        /// </summary>
        private void Write<T>(string name, T reference, Action<T> writeValue) where T : class {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullOrEmptyException(nameof(name));

            if (reference == null)
                return;

            WriteNewMemberOrElement();
            WriteName(name);
            writeValue(reference);
            isCommaRequired = true;
        }

        private void Write<T>(string name, T? nullable, Action<T> writeValue) where T : struct {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullOrEmptyException(nameof(name));

            if (!nullable.HasValue)
                return;

            WriteNewMemberOrElement();
            WriteName(name);
            writeValue(nullable.Value);
            isCommaRequired = true;
        }

        public void Write(string name, string value) {
            Write(name, value, WriteString);
        }

        public void Write(string name, IEnumerable<string> values) {
            // Null entries inside the array are kept as null.
            WriteArray(name, values, delegate(string value) {
                if (value == null) {
                    WriteNullValue();
                } else {
                    WriteString(value);
                }
            });
        }

        public void Write(string name, int? nullable) {
            Write(name, nullable, WriteNumber);
        }

        public void Write(string name, long? nullable) {
            Write(name, nullable, WriteNumber);
        }

        public void Write(string name, ushort? nullable) {
            Write(name, nullable, WriteNumber);
        }

        public void WriteTheoNumber(string name, Number? nullable) {
            Write(name, nullable, WriteNumber);
        }

        public void Write(string name, double? nullable) {
            Write(name, nullable, WriteNumber);
        }

        public void Write(string name, decimal? nullable) {
            Write(name, nullable, WriteNumber);
        }

        public void Write(string name, short? nullable) {
            Write(name, nullable, WriteNumber);
        }

        public void Write(string name, byte? nullable) {
            Write(name, nullable, WriteNumber);
        }

        public void Write(string name, IEnumerable<int> values) {
            WriteArray(name, values, WriteNumber);
        }

        public void Write(string name, bool? nullable) {
            Write(name, nullable, WriteBool);
        }

        public void Write(string name, byte[] value) {
            Write(name, value, WriteBytes);
        }

        /// <summary>
        /// Enums are written by their ToString name; a null enum reaches the string overload and is
        /// omitted.
        /// </summary>
        public void Write(string name, Enum value) {
            Write(name, value?.ToString());
        }

        public void WriteEnums<T>(string name, IEnumerable<T> values) {
            // T has no enum constraint, so the check happens at run time.
            if (!typeof (T).IsEnum)
                throw new ArgumentException("must be an IEnumerable of enums", nameof(values));

            WriteArray(name, values,
                delegate (T value) {
                    WriteString(value.ToString());
                });
        }

        public void Write(string name, IJsonSerializable value) {
            Write(name, value,
                delegate (IJsonSerializable _) {
                    // The helper has already skipped a null value here. WriteJson must write one
                    // complete value, such as a full object, after the name.
                    value?.WriteJson(this);
                }
            );
        }

        public void Write(string name, IEnumerable<IJsonSerializable> values) {
            WriteArray(name, values,
                delegate (IJsonSerializable value) {
                    if (value == null) {
                        WriteNullValue();
                    } else {
                        value.WriteJson(this);
                    }
                }
            );
        }

        public void Write(string name, DateTime? nullable) {
            Write(name, nullable,
                delegate (DateTime value) {
                    // Converts the value to UTC and writes it in compact form
                    // yyyyMMdd'T'HHmmss.fff with a Z suffix; the quotes come from literal parts of
                    // the format string. ToUniversalTime treats a DateTime of Unspecified kind as
                    // local time.
                    textWriter.Write(value.ToUniversalTime().ToString("'\"'yyyyMMdd'T'HHmmss.fff'Z\"'", CultureInfo.InvariantCulture));
                }
            );
        }

        public void Write(string name, TimeSpan? nullable) {
            Write(name, nullable,
                delegate (TimeSpan value) {
                    textWriter.Write("\"" + value.ToIso8601Duration() + "\"");
                });
        }

        public void WriteDate(string name, DateTime? nullable) {
            Write(name, nullable,
                delegate (DateTime value) {
                    // Writes only the date part as yyyy-MM-dd, without converting to UTC.
                    textWriter.Write(value.ToString("'\"'yyyy-MM-dd'\"'", CultureInfo.InvariantCulture));
                });
        }
        public void WriteTime(string name, DateTimeOffset? nullable) {
            Write(name, nullable,
                delegate (DateTimeOffset value) {
                    // Writes the clock time of the offset value as HH:mm:ss; the date and the
                    // offset itself are dropped.
                    textWriter.Write(value.ToString("'\"'HH:mm:ss'\"'", CultureInfo.InvariantCulture));
                });
        }



        /// <summary>
        /// Builds the JSON in memory with pretty printing on.
        /// </summary>
        public static string ToJson(IJsonSerializable value) {
            if (value == null)
                throw new ArgumentNullException(nameof(value));

            using (var stringWriter = new StringWriter(CultureInfo.InvariantCulture)) {
                value.WriteJson(new JsonWriter(stringWriter));
                stringWriter.Flush();
                return stringWriter.ToString();
            }
        }

        public static string ToJson(IEnumerable<IJsonSerializable> values) {
            if (values == null)
                throw new ArgumentNullException(nameof(values));

            using (var enumValues = values.GetEnumerator()) {
                // An empty sequence gives an empty string, not [].
                if (!enumValues.MoveNext())
                    return string.Empty;

                using (var stringWriter = new StringWriter(CultureInfo.InvariantCulture)) {
                    var jsonWriter = new JsonWriter(stringWriter);

                    jsonWriter.WriteArrayStart();

                    do {
                        var value = enumValues.Current;
                        jsonWriter.WriteNewMemberOrElement();
                        if (value == null) {
                            jsonWriter.WriteNullValue();
                        } else {
                            value.WriteJson(jsonWriter);
                        }
                        // Set directly because WriteNullValue does not set the flag, and the next
                        // element needs a comma.
                        jsonWriter.isCommaRequired = true;
                    } while (enumValues.MoveNext());

                    jsonWriter.WriteArrayEnd();
                    stringWriter.Flush();
                    return stringWriter.ToString();
                }
            }
        }

        public static void ToFile(IJsonSerializable value, string path) {
            if (value == null)
                throw new ArgumentNullException(nameof(value));

            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullOrEmptyException(nameof(path));

            // FileMode.Create replaces an existing file, and FileShare.None keeps others out while
            // writing. IoHelper retries sharing violations when opening.
            var fileStream = IoHelper.OpenFileRetryWrite(path, FileMode.Create, FileShare.None);
            TextWriter textWriter;

            // If the StreamWriter cannot be created, the stream is disposed here because nothing
            // else owns it yet.
            try {
                textWriter = new StreamWriter(fileStream, Wellano.Common.Encoding.Utf8NoPreamble.Instance);
            } catch {
                fileStream.Dispose();
                throw;
            }

            try {
                value.WriteJson(new JsonWriter(textWriter));
                textWriter.Flush();
            } finally {
                // Disposing the StreamWriter also closes the underlying file stream.
                textWriter.Dispose();
            }
        }
    }
}
