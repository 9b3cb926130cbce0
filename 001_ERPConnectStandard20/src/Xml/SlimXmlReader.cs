namespace Wellano.Xml
{
  using System;
  using System.Globalization;
  using System.IO;
  using System.Text;
  using System.Text.RegularExpressions;

  /// <summary>
  ///  A SlimXmlReader offers just the functions required for simple XML reading, hence it is called SlimXmlReader.
  ///  The class keeps memory usage low with its internal buffer and offers a forward only, event like API.
  ///  Actually it supports a very small subset of XML, just well-formed XML.
  /// </summary>
  /// <remarks>
  /// <para>Supports forward only reading.</para>
  /// <para>The class uses an internal buffer, it doesn't load a DOM.</para>
  /// </remarks>
  internal sealed class SlimXmlReader
  {
    /// <summary>
    /// Replaces the entity references in a string read from XML, to reproduce the original string.
    /// </summary>
    /// <param name="content">A string output of the buffer.</param>
    /// <returns>The unescaped string.</returns>
    public static string Unescape(string content)
    {
      // Group 2 holds a named entity, group 4 decimal digits, and group 5 hex digits.
      MatchCollection matches = UnescapeRegex.Matches(content);
      if (0 == matches.Count)
      {
        return content;
      }

      int length = content.Length;
      StringBuilder sb = new StringBuilder(length);
      int srcOffset = 0;
      for (int n = matches.Count, i = 0; n > i; i = checked(i + 1))
      {
        char unescaped = (char)0;
        Group namedEntity = matches[i].Groups[2];
        Group decimalEntity = matches[i].Groups[4];
        Group hexadecimalEntity = matches[i].Groups[5];

        if (namedEntity.Success)
        {
          switch (namedEntity.Value)
          {
            case "amp": unescaped = '&'; break;
            case "quot": unescaped = '\"'; break;
            case "apos": unescaped = '\''; break;
            case "lt": unescaped = '<'; break;
            case "gt": unescaped = '>'; break;
            default: break;
          }
        }
        else
        {
          if (decimalEntity.Success)
          {
            // For example "&#65;" gives 'A'. A code above 0xFFFF makes the checked cast throw
            // OverflowException.
            unescaped = checked((char)int.Parse(decimalEntity.Value, NumberStyles.None, CultureInfo.InvariantCulture));
          }
          else
          {
            // AllowHexSpecifier takes bare hex digits, e.g. "&#x41;" gives 'A'.
            unescaped = checked((char)int.Parse(hexadecimalEntity.Value, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture));
          }
        }

        // srcOffset is the end of the previous match, so the text between matches is copied
        // unchanged.
        int substrLength = matches[i].Index;
        if (srcOffset < substrLength)
        {
          sb.Append(content.Substring(srcOffset, (checked(substrLength - srcOffset))));
        }

        sb.Append(unescaped);
        srcOffset = checked(substrLength + matches[i].Length);
      }

      if (srcOffset < length)
      {
        sb.Append(content.Substring(srcOffset, checked(length - srcOffset)));
      }

      return sb.ToString();
    }

    /// <summary>
    /// IReader scans until the root start-tag or and empty-element-tag.
    /// </summary>
    /// <returns>The name of the root-element.</returns>
    public string ReadRootElement()
    {
      // Content and empty-element tags before the root are skipped. Null is returned on EOF, and
      // an end-tag throws.
      while (true)
      {
        switch (Read())
        {
          case (SlimXmlReadResult.StartTag): return this.GetElementName();
          case (SlimXmlReadResult.EOF): return null;
          case (SlimXmlReadResult.Content):
          case (SlimXmlReadResult.EmptyElementTag): continue;
          default: break;
        }

        break;
      }

      throw new SlimXmlException("expected start-tag, empty-element-tag, content or EOF");
    }

    /// <summary>
    /// IReader reads the content of the current element up to its end-tag.
    /// </summary>
    /// <returns>The unescaped content of the element.</returns>
    public string ReadElementString()
    {
      switch (Read())
      {
        case SlimXmlReadResult.Content:
          // The buffer is copied before the next Read, because every Read clears it.
          string element = this.BufferToString();
          if (SlimXmlReadResult.EndTag != Read())
          {
            throw new SlimXmlException("expected end-tag");
          }

          return Unescape(element);

        case SlimXmlReadResult.EndTag:
          // An element with no content, such as "<a></a>", gives an empty string.
          return string.Empty;

        default:
          throw new SlimXmlException("expected content or end-tag");
      }
    }

    /// <summary>
    /// A generic routine to read the child elements up to the end-tag and pass their names to the delegate readElement
    /// to handle custom reading support
    /// </summary>
    public void ReadElements(Action<string> readElement)
    {
      while (true)
      {
        switch (Read())
        {
          case SlimXmlReadResult.StartTag:
            // The delegate must consume the child up to its end-tag, e.g. with ReadElementString
            // or Skip, or that end-tag would end this loop early.
            readElement(this.GetElementName());
            break;
          case SlimXmlReadResult.EndTag:
            return;
          case SlimXmlReadResult.EmptyElementTag:
          case SlimXmlReadResult.Content:
            break;
          default:
            throw new SlimXmlException("expected start-tag, end-tag, empty-element-tag or content");
        }
      }
    }

    /// <summary>
    /// Must be called right after a StartTag. Only tags with the same name (compared
    /// case-insensitively) are counted, so "&lt;a&gt;&lt;a&gt;&lt;/a&gt;&lt;/a&gt;" counts 1, 2, 1,
    /// 0 and stops after the outer end-tag.
    /// </summary>
    public void Skip()
    {
      var element = this.GetElementName();
      var elementCount = 1;

      while (true)
      {
        var result = this.Read();
        switch (result)
        {
          case SlimXmlReadResult.StartTag:
          case SlimXmlReadResult.EndTag:
            if (!string.Equals(this.GetElementName(), element, StringComparison.OrdinalIgnoreCase))
            {
              break;
            }

            if (SlimXmlReadResult.StartTag == result)
            {
              elementCount = checked(elementCount + 1);
            }
            else
            {
              elementCount = checked(elementCount - 1);
            }

            break;
          default:
            break;
        }

        if (0 == elementCount)
        {
          break;
        }
      }
    }

    /// <summary>
    /// Compiled regular expression.
    /// </summary>
    private static readonly Regex UnescapeRegex = new Regex(
        @"&((lt|gt|quot|apos|amp)|#(([0-9]+)|x([0-9a-f]+)));",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// The reader of the characters.
    /// </summary>
    private readonly TextReader textReader;

    /// <summary>
    /// The internal Slim Buffer.
    /// </summary>
    private readonly StringBuilder stringBuilder = new StringBuilder(256);

    /// <summary>
    /// An element length found while scanning for EmptyElementTag or StartTag.
    /// </summary>
    private int elementNameLength;

    /// <summary>
    /// The raw character IO result from TextReader.Read().
    /// </summary>
    private int readResult;

    /// <summary>
    /// Constructor; readResult always holds one character of lookahead that Read dispatches on.
    /// </summary>
    public SlimXmlReader(TextReader textReader)
    {
      if (null == textReader)
      {
        throw new ArgumentNullException(nameof(textReader));
      }

      this.textReader = textReader;

      // 1. Pump initial reading
      this.ReadCharacter();
    }

    /// <summary>
    /// Reading past EOF throws, so a tag left open at end of input fails on the next character.
    /// </summary>
    private void ReadCharacter()
    {
      // readResult starts at 0, so the initial pump never throws here.
      if (checked(-1) == this.readResult)
      {
        throw new SlimXmlException("unexpected EOF");
      }

      this.readResult = this.textReader.Read();
    }

    private SlimXmlReadResult ReadStartOrEmptyElementTag()
    {
      // 1.A Reset Buffer, we know we are at least starting with StartTag
      this.stringBuilder.Length = 0;
      this.elementNameLength = 0;
      
      // Tracks the character just before '>' (code 62), so a '/' there marks an empty-element tag.
      int previousReadResult = this.readResult;
      bool isGotNameLength = false;
      while (checked(62) != this.readResult)
      {
        // The buffer receives the whole tag text, but the name length stops at the first
        // whitespace, so attributes are kept out of GetElementName.
        char readChar = checked((char)this.readResult);
        this.stringBuilder.Append(readChar);

        if (false == isGotNameLength)
        {
          if (char.IsWhiteSpace(readChar))
          {
            isGotNameLength = true;
          }
          else
          {
            this.elementNameLength = checked(this.elementNameLength + 1);
          }
        }

        previousReadResult = this.readResult;

        this.ReadCharacter();
      }

      // 1.C Read '>' closing tag token which we didn't regard so far
      this.ReadCharacter();

      if (checked('/') != previousReadResult)
      {
        return SlimXmlReadResult.StartTag;
      }

      return SlimXmlReadResult.EmptyElementTag;
    }

    private SlimXmlReadResult ReadEndTag()
    {
      // 1.B Just read '<' and skip '/'
      this.ReadCharacter();

      // 2.B Reset Buffer
      this.stringBuilder.Length = 0;
      this.elementNameLength = 0;

      // 3.B Read in EndTag
      while (62 != this.readResult)
      {
        // The end-tag name runs up to '>' with no whitespace check.
        this.stringBuilder.Append((char)this.readResult);
        this.elementNameLength = checked(this.elementNameLength + 1);

        this.ReadCharacter();
      }

      // 3. Read '>' closing tag token which we didn't regard so far
      this.ReadCharacter();

      return SlimXmlReadResult.EndTag;
    }

    private SlimXmlReadResult ReadTag()
    {
      // 1. Read '<'
      this.ReadCharacter();

      // 1.C decide start-tag or empty-element-tag.
      if (checked('/') != this.readResult)
      {
        return this.ReadStartOrEmptyElementTag();
      }

      return this.ReadEndTag();
    }

    public SlimXmlReadResult Read()
    {
      if (checked(-1) == this.readResult)
      {
        return SlimXmlReadResult.EOF;
      }

      // 60 is '<', so a tag starts; anything else is content up to the next '<'.
      if (checked(60) == this.readResult)
      {
        return this.ReadTag();
      }

      this.stringBuilder.Length = 0;
      while (60 != this.readResult)
      {
        this.stringBuilder.Append(checked((char)this.readResult));

        this.ReadCharacter();
      }

      return SlimXmlReadResult.Content;
    }

    public string BufferToString()
    {
      return this.stringBuilder.ToString();
    }

    /// <summary>
    /// To find the element length with whitspaces we have to scan the buffer from left to right.
    /// Scanning is here done in Read(), so GetElementName just uses the value as integer. 
    /// </summary>
    public string GetElementName()
    {
      // Uses the length from the last tag read, so call it only after a StartTag, EmptyElementTag
      // or EndTag result.
      char[] element = new char[this.elementNameLength];
      this.stringBuilder.CopyTo(0, element, 0, this.elementNameLength);
      return new string(element);
    }
  }
}
