/*
 * Sanitizes and shortens names. Regex matches of invalidTokenPattern become underscores, an 'x' is
 * put in front when a leading letter is required, and when a maximum is set the name is cut in the
 * middle with "__" so that its start and end are kept. The limit counts either UTF-16 characters
 * or UTF-8 bytes, as chosen at construction.
 */
using System;
using System.Text.RegularExpressions;
using Wellano.Common;

namespace Wellano.Extractors.Common
{
    internal class NameConverter
    {
        private readonly int? maxLength;
        private readonly bool lengthIsUtf8ByteCount;
        private readonly string invalidTokenPattern;
        private readonly bool mustStartWithLetter;

        public NameConverter(int? maxLength, bool lengthIsUtf8ByteCount, string invalidTokenPattern)
        {
            // Limits below 2 are rejected; the "__" marker on its own already takes two
            // characters.
            if (maxLength != null && 2 > maxLength)
            {
                throw new ArgumentOutOfRangeException(nameof(maxLength), "Value must be null or 2 or larger.");
            }
            
            this.maxLength = maxLength;
            this.lengthIsUtf8ByteCount = lengthIsUtf8ByteCount;
            this.invalidTokenPattern = invalidTokenPattern;
        }

        public NameConverter(int? maxLength, bool lengthIsUtf8ByteCount, string invalidTokenPattern, bool mustStartWithLetter) : this(maxLength, lengthIsUtf8ByteCount, invalidTokenPattern)
        {
            this.mustStartWithLetter = mustStartWithLetter;
        }

        /// <summary>
        ///     Use Utf8BytesMaxLength logic
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        private string AdjustByteLength(string name)
        {
            // Convert calls this only after checking that maxLength is set.
            if (maxLength == null)
            {
                throw new ArgumentNullException(nameof(maxLength));
            }
            
            // The difference is measured in UTF-8 bytes without a preamble; zero or less means the
            // name already fits.
            int exceededBytes = Wellano.Common.Encoding.Utf8NoPreamble.Instance.GetByteCount(name) - maxLength.Value;

            if (0 >= exceededBytes)
            {
                return name;
            }

            int originalLength = name.Length;
            // Starts at half the length, minus one when the length is even. 10 characters give 4;
            // 9 characters also give 4.
            int charactersToKeep = originalLength / 2 - (originalLength - 1) % 2;

            //guestimding by subtracting the number of exceeded bytes / 4 in order to reduce the number of iterations
            charactersToKeep = Math.Max(0, charactersToKeep - exceededBytes / 4);

            string output;
            int outputUtf8ByteCount;
            
            do
            {
                // Each pass keeps charactersToKeep characters from each end around "__", measures
                // the bytes, then keeps one character fewer on the next pass.
                output = name.Substring(0, charactersToKeep) + "__" + name.Substring(originalLength - charactersToKeep);
                outputUtf8ByteCount = Wellano.Common.Encoding.Utf8NoPreamble.Instance.GetByteCount(output);

                charactersToKeep--;

                // If we cannot shorten the name any further, get out of the loop
                if (0 >= charactersToKeep)
                {
                    break;
                }
            } while (maxLength < outputUtf8ByteCount);

            return output;
        }

        private string AdjustLength(string name)
        {
            // Convert calls this only after checking that maxLength is set.
            if (maxLength == null)
            {
                throw new ArgumentNullException(nameof(maxLength));
            }
            
            int nameLength = name.Length;

            if (maxLength.Value >= nameLength)
            {
                return name;
            }

            // With maxLength 10, 4 characters are kept on each side, so a 12-character name
            // becomes 4 + "__" + 4 = 10. An odd limit such as 11 also yields 10 characters.
            int charactersToKeep = (maxLength.Value - 2) / 2;

            return name.Substring(0, charactersToKeep) + "__" + name.Substring(nameLength - charactersToKeep);
        }

        public virtual string Convert(string name)
        {
            if (!string.IsNullOrEmpty(invalidTokenPattern))
            {
                // Each match becomes one underscore, whatever the match's length.
                name = Regex.Replace(name, invalidTokenPattern, "_");
            }
            
            // Runs after replacement, so the check sees the sanitized first character. Empty names
            // are left as they are. The added 'x' counts toward the length limit applied below.
            if (mustStartWithLetter && !string.IsNullOrEmpty(name) && !char.IsLetter(name[0]))
            {
                name = name.Insert(0, "x");
            }

            if (maxLength == null)
            {
                return name;
            }
            
            // Strings are utf-16 in c#, so count of characters and bytes are different (for 1-4 byte characters)
            if (!lengthIsUtf8ByteCount)
            {
                return AdjustLength(name);
            }
                
            // Variant for utf-8 max byte count
            return AdjustByteLength(name);
        }
    }
}
