/*
 * Wraps the native NetWeaver RFC library behind one static gate. Each exposed method builds a
 * fresh error-info record and calls the native function. A failing return code or a zero handle
 * becomes a typed exception through MakeException, and library-load failures are rewrapped by
 * WrapLibraryException. Most methods serialize on one process-wide Monitor lock; CallFunction and
 * the submit step of CallTransactional run outside it. Native handles (connections, descriptions,
 * functions, type descriptions, transactions) are created and freed in pairs. Parameter and table
 * data move between managed groups and native containers through pinned buffers, walked in the
 * same order on write and on read.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;

namespace ERPConnect.NW
{
  /// <summary>
  /// This class exists to provide an additional layer between unmanaged and managed code on the one hand.
  /// On the other hand it provides the same set of functions to the outside that other providers do.
  /// </summary>
  internal static partial class NwApi
  {
    /// <summary>
    /// Install-hint message used when the native library cannot be loaded; chosen once in the
    /// static constructor from the process bitness.
    /// </summary>
    private static readonly string LibraryError;
    /// <summary>
    /// Set to 20 once when the type initializes and read-only afterwards.
    /// </summary>
    internal static readonly int RequestWaitTime;

    /// <summary>
    /// Runs once before any member is used, so ApiLock and LibraryError are in place before the
    /// first wrapper call.
    /// </summary>
    static NwApi()
    {
      ApiLock = new object();
      tracingEnabled = false;
      traceDirectory = "not yet set";
      RequestWaitTime = 20;

      // An eight-byte pointer means a 64-bit process, which needs the 64-bit library.
      if (IntPtr.Size == 8)
      {
        LibraryError = Messages.InstallNetWeaverLibrariesx64;
      }
      else
      {
        // In a 32-bit process this variable is set to AMD64 only when it runs under WOW64 on
        // 64-bit Windows, which gets its own install hint.
        string runTimeMode = System.Environment.GetEnvironmentVariable(@"PROCESSOR_ARCHITEW6432");

        if ((null != runTimeMode) && (runTimeMode.Trim().Equals("AMD64", StringComparison.OrdinalIgnoreCase)))
        {
          LibraryError = Messages.InstallNetWeaverLibrariesWOW64;
        }
        else
        {
          LibraryError = Messages.InstallNetWeaverLibariesx86;
        }
      }
    }

    /// <summary>
    /// Monitor locks are reentrant, so a locked wrapper can call another locked wrapper on the same
    /// thread (CallTransactional calling FreeTransaction, for example) without deadlocking.
    /// </summary>
    private static void Lock() { System.Threading.Monitor.Enter(ApiLock); }
    private static void Unlock() { System.Threading.Monitor.Exit(ApiLock); }

    /// <summary>
    /// Single lock shared by nearly all wrappers, so native calls from different threads never
    /// overlap inside this class except where a method skips it.
    /// </summary>
    private static readonly object ApiLock;

    /// <summary>
    /// Only the three load-time failures (missing DLL, wrong image bitness, missing entry point)
    /// become RfcLibraryException carrying LibraryError and the original as inner exception; every
    /// other exception is returned unchanged and rethrown by the caller.
    /// </summary>
    private static Exception WrapLibraryException(Exception exception)
    {
      if ((exception is DllNotFoundException) || (exception is BadImageFormatException) || (exception is EntryPointNotFoundException))
      {
        return new RfcLibraryException(LibraryError, exception);
      }
      return exception;
    }

    /// <summary>
    /// Builds the exception type from the native return code. The text is the caller's label plus
    /// "(CODE): " plus key and/or message; for example "RfcInvoke failed" with a logon failure
    /// gives "RfcInvoke failed(RFC_LOGON_FAILURE): " followed by the native message, wrapped in
    /// LogonException.
    /// </summary>
    private static ERPException MakeException(string message, RFC_ERROR_INFO errorInfo)
    {
      message += "(" + errorInfo.code.ToString() + "): ";

      switch (errorInfo.code)
      {
        case RFC_RC.RFC_ABAP_EXCEPTION:
        case RFC_RC.RFC_ABAP_CLASS_EXCEPTION:
          message += errorInfo.key;
          return new ABAPProgramException(message, errorInfo.key);

        case RFC_RC.RFC_ABAP_MESSAGE:
          message += errorInfo.message;
          return new ABAPProgramException(message, errorInfo.key);

        // This case throws instead of returning, so callers writing "throw MakeException(...)"
        // never reach their own throw here. A key of RFC_NO_AUTHORITY, compared
        // case-insensitively, is promoted to NoAuthorityException that wraps the runtime
        // exception.
        case RFC_RC.RFC_ABAP_RUNTIME_FAILURE:
          message += errorInfo.key;
          message += " - " + errorInfo.message;
          ABAPRuntimeException e = new ABAPRuntimeException(message, errorInfo.key, errorInfo.message);
          if ("RFC_NO_AUTHORITY".Equals(e.ABAPException, StringComparison.OrdinalIgnoreCase))
          {
            throw new NoAuthorityException(e);
          }
          else
          {
            throw e;
          }
        case RFC_RC.RFC_LOGON_FAILURE:
          message += errorInfo.message;
          return new LogonException(message);

        case RFC_RC.RFC_NOT_FOUND:
          message += errorInfo.message;
          return new InvalidParameterException(message);

        // Transport-level failures (connection, timeout, version, serialization, code page) are
        // grouped as CommunicationException so callers can treat them as retryable differently
        // from ABAP errors.
        case RFC_RC.RFC_COMMUNICATION_FAILURE:
        case RFC_RC.RFC_TIMEOUT:
        case RFC_RC.RFC_VERSION_MISMATCH:
        case RFC_RC.RFC_SERIALIZATION_FAILURE:
        case RFC_RC.RFC_CODEPAGE_CONVERSION_FAILURE:
          message += errorInfo.message;
          return new CommunicationException(message);

        // Unlisted codes fall back to the base ERPException with the native message.
        default:
          message += errorInfo.message;
          return new ERPException(message);

      }
    }

    #region Transaction       

    /// <summary>
    /// Destroys a transaction handle and zeroes the caller's variable, so a second call returns at
    /// the zero check. The native return code is not inspected.
    /// </summary>
    internal static void FreeTransaction(ref IntPtr transaction)
    {
      try
      {
        if (IntPtr.Zero == transaction) return;

        RFC_ERROR_INFO errorInfo = new RFC_ERROR_INFO();

        Lock();
        try
        {
          NativeMethods.RfcDestroyTransaction(transaction, ref errorInfo);
          transaction = IntPtr.Zero;
        }
        finally
        {
          Unlock();
        }
      }
      catch (Exception e)
      {
        throw WrapLibraryException(e);
      }
    }

    /// <summary>
    /// Creates a transaction for the given TID and queue, records the function into it, then
    /// submits it. The handle is returned to the caller, who owns it and later passes it to
    /// ConfirmTransaction or FreeTransaction.
    /// </summary>
    internal static IntPtr CallTransactional(IntPtr client, IntPtr function, byte[] tid, string queue)
    {
      try
      {
        IntPtr tr;
        RFC_RC rc;
        RFC_ERROR_INFO errorInfo = new RFC_ERROR_INFO();

        Lock();
        try
        {
          unsafe
          {
            // The TID bytes are pinned only for the create call; a null or empty array pins to a
            // null pointer.
            fixed (byte* ptr = tid)
            {
              errorInfo = new RFC_ERROR_INFO();
              tr = NativeMethods.RfcCreateTransaction(client, ptr, queue, ref errorInfo);
              if (IntPtr.Zero == tr)
              {
                throw MakeException("RfcCreateTransaction failed", errorInfo);
              }
            }
          }

          errorInfo = new RFC_ERROR_INFO();
          rc = NativeMethods.RfcInvokeInTransaction(tr, function, ref errorInfo);
          if (RFC_RC.RFC_OK != rc)
          {
            // On an invoke failure the half-built transaction is destroyed before the exception
            // leaves, so no handle escapes.
            FreeTransaction(ref tr);
            throw MakeException("RfcInvokeInTransaction failed", errorInfo);
          }
        }
        finally
        {
          Unlock();
        }

        // Submission happens after Unlock, so other wrappers can run while the native submit is in
        // progress.
        errorInfo = new RFC_ERROR_INFO();
        rc = NativeMethods.RfcSubmitTransaction(tr, ref errorInfo);
        if (RFC_RC.RFC_OK != rc)
        {
          // A failed submit also frees the transaction; the caller receives only the exception and
          // no handle.
          FreeTransaction(ref tr);
          throw MakeException("RfcSubmitTransaction failed", errorInfo);
        }

        return tr;
      }
      catch (Exception e)
      {
        throw WrapLibraryException(e);
      }
    }

    /// <summary>
    /// Confirms a submitted transaction and then frees it whatever the confirm result was, so the
    /// caller's handle is zero even when this throws. A zero handle returns at once.
    /// </summary>
    internal static void ConfirmTransaction(ref IntPtr transaction)
    {
      if (IntPtr.Zero == transaction) return;

      Lock();
      try
      {
        RFC_ERROR_INFO errorInfo = new RFC_ERROR_INFO();
        RFC_RC rc = NativeMethods.RfcConfirmTransaction(transaction, ref errorInfo);
        FreeTransaction(ref transaction);
        if (RFC_RC.RFC_OK != rc)
        {
          throw MakeException("RfcConfirmTransaction failed", errorInfo);
        }
      }
      catch (Exception e)
      {
        throw WrapLibraryException(e);
      }
      finally
      {
        Unlock();
      }
    }

    #endregion

    #region Debugging

    /// <summary>
    /// Process-wide tracing state; traceDirectory keeps the raw path last applied (possibly null or
    /// empty), not the "off" string sent to the library.
    /// </summary>
    static bool tracingEnabled = false;
    static string traceDirectory = "not yet set";

    /// <summary>
    /// Applies a trace directory without the change check or file probe. Null or empty disables
    /// tracing by sending "off". The CPIC level is set to 3 when enabling and reset to 0 only if
    /// tracing was on before. Native return codes are not checked.
    /// </summary>
    private static void SetTracingUnchecked(string path)
    {
      string tracePath = path;
      bool enableTracing = !(null == path || 0 == path.Length);
      if (!enableTracing)
      {
        tracePath = "off";
      }

      RFC_ERROR_INFO errorInfo = new RFC_ERROR_INFO();
      NativeMethods.RfcSetTraceDir(tracePath, ref errorInfo);

      if (enableTracing)
      {
        NativeMethods.RfcSetCpicTraceLevel(3, ref errorInfo);
      }
      else
      {
        if (tracingEnabled)
        {
          NativeMethods.RfcSetCpicTraceLevel(0, ref errorInfo);
        }
      }
      
      tracingEnabled = enableTracing;
      traceDirectory = path;
    }

    /// <summary>
    /// Changes the trace directory under the lock. It returns early when both old and new are empty
    /// or when they match ignoring case. Because traceDirectory starts as "not yet set", the first
    /// call with a null path still goes through and sends "off".
    /// </summary>
    internal static void SetTraceDirectory(string path)
    {
      FileStream fileStream = null;

      Lock();
      try
      {
        if ((null == traceDirectory || 0 == traceDirectory.Length) && (null == path || 0 == path.Length) ||
            string.Equals(traceDirectory, path, StringComparison.OrdinalIgnoreCase))
        {
          return;
        }

        // Probe that a trace file can be held exclusively in the current directory before
        // switching tracing on or off.
        string writeTestFilePath = Path.Combine(Environment.CurrentDirectory, "dev_rfc.trc");

        // An existing file is opened read-only with no sharing; a new file is created with
        // DeleteOnClose so the probe leaves nothing behind once disposed.
        if (File.Exists(writeTestFilePath))
        {
          fileStream = File.Open(writeTestFilePath, FileMode.Open, FileAccess.Read, FileShare.None);
        }
        else
        {
          fileStream = new FileStream(writeTestFilePath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 32, FileOptions.DeleteOnClose);
        }

        SetTracingUnchecked(path);
      }
      catch (UnauthorizedAccessException)
      {
        try
        {
          SetTracingUnchecked(path);
        }
        catch (Exception e)
        {
          throw WrapLibraryException(e);
        }
      }
      catch (NotSupportedException)
      {
      }
      catch (FileNotFoundException)
      {
      }
      catch (IOException)
      {
      }
      catch (Exception e)
      {
        throw WrapLibraryException(e);
      }
      finally
      {
        if (null != fileStream)
        {
          fileStream.Dispose(); //same as Close()
          fileStream = null;
        }
        Unlock();
      }
    }

    #endregion

    #region Connection

    /// <summary>
    /// Opens a client connection from the parameter array, whose length is passed as the native
    /// count. A null array is rejected before the lock is taken; a zero handle from the library
    /// becomes an exception.
    /// </summary>
    internal static IntPtr Connect(RFC_CONNECTION_PARAMETER[] parameters)
    {
      if (null == parameters)
      {
        throw new ArgumentNullException("parameters");
      }

      Lock();
      try
      {
        RFC_ERROR_INFO errorInfo = new RFC_ERROR_INFO();

        IntPtr handle = NativeMethods.RfcOpenConnection(
          parameters,
          (uint)parameters.Length,
          ref errorInfo);
        
        if (IntPtr.Zero == handle)
        {
        throw MakeException("RfcOpenConnection failed", errorInfo);
        }

        return handle;
      }
      catch (Exception e)
      {
        throw WrapLibraryException(e);
      }
      finally
      {
        Unlock();
      }
    }

    /// <summary>
    /// Closes a connection and zeroes the caller's handle; a zero handle is a no-op and the close
    /// return code is not inspected.
    /// </summary>
    internal static void Disconnect(ref IntPtr handle)
    {
      if (IntPtr.Zero == handle) return;

      Lock();
      try
      {
        RFC_ERROR_INFO errorInfo = new RFC_ERROR_INFO();
        NativeMethods.RfcCloseConnection(handle, ref errorInfo);
        handle = IntPtr.Zero;
      }
      catch (Exception e)
      {
        throw WrapLibraryException(e);
      }
      finally
      {
        Unlock();
      }
    }

    /// <summary>
    /// Copies the connection's attribute record into a fresh struct that is returned by value.
    /// </summary>
    internal static RFC_ATTRIBUTES GetAttributes(IntPtr handle)
    {
      Lock();
      try
      {
        RFC_ATTRIBUTES attributes = new RFC_ATTRIBUTES();
        RFC_ERROR_INFO errorInfo = new RFC_ERROR_INFO();

        RFC_RC rc = NativeMethods.RfcGetConnectionAttributes(handle, ref attributes, ref errorInfo);
        if (RFC_RC.RFC_OK != rc)
        {
          throw MakeException("RfcGetConnectionAttributes failed", errorInfo);
        }

        return attributes;
      }
      catch (Exception e)
      {
        throw WrapLibraryException(e);
      }
      finally
      {
        Unlock();
      }
    }

    #endregion

    #region Function

    /// <summary>
    /// Creates an empty function description for the given name; parameters are added later with
    /// AddParameters.
    /// </summary>
    internal static IntPtr MakeFunctionDescription(string name)
    {
      Lock();
      try
      {
        RFC_ERROR_INFO errorInfo = new RFC_ERROR_INFO();
        IntPtr description = NativeMethods.RfcCreateFunctionDesc(name, ref errorInfo);
        if (IntPtr.Zero == description)
        {
          throw MakeException("RfcCreateFunctionDesc failed", errorInfo);
        }
        return description;
      }
      catch (Exception e)
      {
        throw WrapLibraryException(e);
      }
      finally
      {
        Unlock();
      }
    }

    /// <summary>
    /// The caller's handle is zeroed only after a successful destroy, so after a failure it still
    /// holds the old value.
    /// </summary>
    internal static void FreeFunctionDescription(ref IntPtr description)
    {
      if (IntPtr.Zero == description) return;

      Lock();
      try
      {
        RFC_ERROR_INFO errorInfo = new RFC_ERROR_INFO();
        RFC_RC rc = NativeMethods.RfcDestroyFunctionDesc(description, ref errorInfo);
        if (RFC_RC.RFC_OK != rc)
        {
          throw MakeException("RfcDestroyFunctionDesc failed", errorInfo);
        }
        else
        {
          description = IntPtr.Zero;
        }
      }
      catch (Exception e)
      {
        throw WrapLibraryException(e);
      }
      finally
      {
        Unlock();
      }
    }

    /// <summary>
    /// Adds each parameter in array order, passing the element by ref so the library reads it in
    /// place. The loop stops at the first failure, and parameters already added stay on the
    /// description. A null array fails on Length before any native call.
    /// </summary>
    internal static void AddParameters(IntPtr description, RFC_PARAMETER_DESC[] parameters)
    {
      Lock();
      try
      {
        RFC_ERROR_INFO errorInfo = new RFC_ERROR_INFO();

        int parameterCount = parameters.Length;
        for (int index = 0; parameterCount > index; ++index)
        {
          RFC_RC rc = NativeMethods.RfcAddParameter(description, ref parameters[index], ref errorInfo);
          if (RFC_RC.RFC_OK != rc)
          {
            throw MakeException("RfcAddParameter failed", errorInfo);
          }
        }
      }
      catch (Exception e)
      {
        throw WrapLibraryException(e);
      }
      finally
      {
        Unlock();
      }
    }

    /// <summary>
    /// Instantiates a function container from a description; the container is freed with
    /// FreeFunction.
    /// </summary>
    internal static IntPtr MakeFunction(IntPtr description)
    {
      Lock();
      try
      {
        RFC_ERROR_INFO errorInfo = new RFC_ERROR_INFO();
        IntPtr function = NativeMethods.RfcCreateFunction(description, ref errorInfo);
        if (IntPtr.Zero == function)
        {
          throw MakeException("RfcCreateFunction failed", errorInfo);
        }
        return function;
      }
      catch (Exception e)
      {
        throw WrapLibraryException(e);
      }
      finally
      {
        Unlock();
      }
    }

    internal static void FreeFunction(ref IntPtr function)
    {
      if (IntPtr.Zero == function) return;

      Lock();
      try
      {
        RFC_ERROR_INFO errorInfo = new RFC_ERROR_INFO();
        RFC_RC rc = NativeMethods.RfcDestroyFunction(function, ref errorInfo);
        if (RFC_RC.RFC_OK != rc)
        {
          throw MakeException("RfcDestroyFunction failed", errorInfo);
        }
        else
        {
          function = IntPtr.Zero;
        }
      }
      catch (Exception e)
      {
        throw WrapLibraryException(e);
      }
      finally
      {
        Unlock();
      }
    }

    /// <summary>
    /// Writes one value into a native container by index, recursing through structures and tables.
    /// The columns collection describes the nested layout and is indexed in step with the value
    /// arrays.
    /// </summary>
    private static void SetXmlValue(object value, IntPtr dataContainer, uint index, RFCTYPE rfcType, RFCTableColumnCollection columns)
    {
      switch (rfcType)
      {
        // A structure value is an object array with one entry per column; each entry is written
        // into the structure handle at its column position.
        case RFCTYPE.STRUCTURE:
          {
            IntPtr structureHandle = GetStructure(dataContainer, index);

            object[] objects = (object[])value;
            int nestedColumnCount = objects.Length;
            for (int nestedIndex = 0; nestedColumnCount > nestedIndex; ++nestedIndex)
            {
              SetXmlValue(objects[nestedIndex], structureHandle, (uint)nestedIndex, columns[nestedIndex].Type, columns[nestedIndex].NestedColumns);
            }
          }
          break;

        // A table value is a rows-by-columns object array. A 3x2 array appends 3 rows in one call,
        // then moves to rows 0, 1 and 2 and writes columns 0 and 1 of each, six writes in all. The
        // writes address rows 0 to rowCount-1, which are the appended rows only when the table
        // started empty.
        case RFCTYPE.ITAB:
          {
            IntPtr tableHandle = GetTable(dataContainer, index);

            object[,] rows = (object[,])value;
            int rowCount = rows.GetLength(0);
            // No rows means nothing is appended and the native table is left as it was.
            if (0 == rowCount)
            {
              break;
            }

            int columnCount = rows.GetLength(1);

            AppendNewRows(tableHandle, (uint)rowCount);
            for (uint row = 0; rowCount > row; ++row)
            {
              MoveTo(tableHandle, row);
              IntPtr currentRow = GetCurrentRow(tableHandle);
              for (int column = 0; columnCount > column; ++column)
              {
                SetXmlValue(rows[row, column], currentRow, (uint) column, columns[column].Type, columns[column].NestedColumns);
              }
            }
          }
          break;

        // Every other type is written as a string; null becomes an empty string with a zero count,
        // and otherwise the count passed is the string's character Length.
        default:
          {
            uint byteCount;
            string xmlString = (string)value;
            if (null == xmlString)
            {
              byteCount = 0;
              xmlString = string.Empty;
            }
            else
            {
              byteCount = (uint)(xmlString.Length);
            }
          
            RFC_ERROR_INFO errorInfo = new RFC_ERROR_INFO();
            RFC_RC rc = NativeMethods.RfcSetStringByIndex(dataContainer, index, xmlString, byteCount, ref errorInfo);
            if (RFC_RC.RFC_OK != rc)
            {
              throw MakeException("RfcSetStringByIndex failed", errorInfo);
            }
            break;
          }
      }
    }

    /// <summary>
    /// Copies a parameter group into the function container in parameter order. Byte parameters
    /// consume consecutive slices of one shared buffer, while Xstring and Xml parameters take the
    /// next entry from their own arrays. For types Byte(8), Xstring, Byte(4), Xml, the bytes come
    /// from offsets 0 and 8, then xstrings[0], then xmlValues[0].
    /// </summary>
    internal static unsafe void SetValues(IntPtr function, NwParameterGroup group)
    {
      if (0 == group.count) return;

      Lock();
      try
      {
        byte* bufferWalker = group.bytes.Start;
        int xstringIndex = 0;
        int xmlIndex = 0;

        for (int parameterIndex = 0; group.count > parameterIndex; ++parameterIndex)
        {
          switch (group.parameterTypes[parameterIndex])
          {
            case NwParameterType.Byte:
              {
                uint size = (uint)group.structs[parameterIndex].Length;
                SetBytesByIndex(function, size, group.indices[parameterIndex], bufferWalker);
                // Advancing by each struct's length keeps the walker aligned with how the group's
                // byte buffer was packed; GetValues walks the same way.
                bufferWalker += size;
                break;
              }
            case NwParameterType.Xstring:
              {
                uint size = (uint)group.xstrings[xstringIndex].Length;
                // A zero-length xstring is skipped, so the container keeps whatever value it
                // already had; the index still advances.
                if (0 < size)
                {
                  fixed (byte* buffer = group.xstrings[xstringIndex])
                  {
                    SetBytesByIndex(function, size, group.indices[parameterIndex], buffer);
                  }
                }
                ++xstringIndex;
                break;
              }
            case NwParameterType.Xml:
              {
                RFCParameter parameter = group.parameters[parameterIndex];
                RFCTYPE rfcType = parameter.Type;
                RFCTableColumnCollection columns = null;
                // Only structures and tables carry a column layout; for other types columns stay
                // null and SetXmlValue takes its string path.
                switch (rfcType)
                {
                  case RFCTYPE.STRUCTURE:
                    columns = ((RFCStructure)parameter.ParamValue).Columns;
                    break;
                  case RFCTYPE.ITAB:
                    columns = ((RFCTable)parameter.ParamValue).Columns;
                    break;
                }

                SetXmlValue(group.xmlValues[xmlIndex], function, group.indices[parameterIndex], rfcType, columns);
                ++xmlIndex;
                break;
              }
          }
        }
      }
      catch (Exception e)
      {
        throw WrapLibraryException(e);
      }
      finally
      {
        Unlock();
      }
    }

    /// <summary>
    /// Returns a handle into the container's structure at the index; it belongs to the container
    /// and is not freed here.
    /// </summary>
    private static IntPtr GetStructure(IntPtr dataContainer, uint index)
    {
      IntPtr handle = IntPtr.Zero;
      RFC_ERROR_INFO errorInfo = new RFC_ERROR_INFO();
      RFC_RC rc = NativeMethods.RfcGetStructureByIndex(dataContainer, index, ref handle, ref errorInfo);
      if (RFC_RC.RFC_OK != rc)
      {
        throw MakeException("RfcGetStructureByIndex failed", errorInfo);
      }
      return handle;
    }

    /// <summary>
    /// Reusable pinned char buffer for reading strings from native containers. It starts at 256
    /// chars and grows when the library reports the value does not fit. The finalizer releases the
    /// pin if Dispose was never called.
    /// </summary>
    private sealed class StringBuffer : IDisposable
    {
      private uint allocatedCharsCount;
      private char[] buffer;
      private GCHandle pin;
      private unsafe char* address;
      private bool disposed;

      internal StringBuffer()
      {
        Allocate(256);
      }
      ~StringBuffer()
      {
        Dispose();
      }

      /// <summary>
      /// Pinning keeps the array from moving while its raw address is held and passed to native
      /// code.
      /// </summary>
      private unsafe void Allocate(uint charsCount)
      {
        allocatedCharsCount = charsCount;
        buffer = new char[charsCount];
        pin = GCHandle.Alloc(buffer, GCHandleType.Pinned);
        address = (char*)pin.AddrOfPinnedObject().ToPointer();
      }

      /// <summary>
      /// IsAllocated guards against freeing twice when Dispose and the finalizer both run.
      /// </summary>
      private unsafe void Free()
      {
        if (pin.IsAllocated)
        {
          pin.Free();
          address = null;
          buffer = null;
        }
      }

      private void Dispose()
      {
        if (disposed) return;

        Free();

        disposed = true;
      }
      void IDisposable.Dispose()
      {
        Dispose();
      }

      /// <summary>
      /// Reads a string field into the pinned buffer. On RFC_BUFFER_TOO_SMALL the returned length
      /// is taken as the required size, the buffer is reallocated to length + 1 and the read
      /// retried once; a 300-char value first fails against 256, then succeeds in a 301-char buffer
      /// and returns 300 chars.
      /// </summary>
      internal unsafe string GetValue(IntPtr dataContainer, uint index)
      {
        uint length = 0;
        RFC_ERROR_INFO errorInfo = new RFC_ERROR_INFO();

        RFC_RC rc = NativeMethods.RfcGetStringByIndex(dataContainer, index, address, allocatedCharsCount, ref length, ref errorInfo);
        if (RFC_RC.RFC_BUFFER_TOO_SMALL == rc)
        {
          Free();
          Allocate(length + 1);
          errorInfo = new RFC_ERROR_INFO();
          rc = NativeMethods.RfcGetStringByIndex(dataContainer, index, address, allocatedCharsCount, ref length, ref errorInfo);
        }
        if (RFC_RC.RFC_OK != rc)
        {
          throw MakeException("RfcGetStringByIndex failed", errorInfo);
        }

        // Only the first length characters are used, so leftover content from an earlier, longer
        // read is ignored.
        return new string(buffer, 0, (int)length);
      }
    }

    /// <summary>
    /// Reads a parameter group back from the function container in the same order SetValues writes
    /// it: Byte slices into the shared buffer, Xstrings into their own array, Xml values through
    /// GetXmlValue. The lock is released in the finally before the using block disposes the string
    /// buffer.
    /// </summary>
    internal static unsafe void GetValues(IntPtr function, NwParameterGroup group)
    {
      if (0 == group.count) return;

      GCHandle readBufferHandle = new GCHandle();

      Lock();
      using (StringBuffer helperStringBuffer = new StringBuffer())
      {
        try
        {
          byte* bufferWalker = group.bytes.Start;
          // Pinned 8192-byte scratch buffer for xstrings; when a value is larger it is replaced by
          // a buffer of the reported size, which is kept for later xstrings in the same call.
          uint readBufferSize = 8192;
          byte[] readBuffer = new byte[readBufferSize];
          readBufferHandle = GCHandle.Alloc(readBuffer, GCHandleType.Pinned);
          byte* readBufferPointer = (byte*)readBufferHandle.AddrOfPinnedObject().ToPointer();
          RFC_ERROR_INFO errorInfo = new RFC_ERROR_INFO();

          int xstringIndex = 0;
          int xmlIndex = 0;

          for (int index = 0; group.count > index; ++index)
          {
            switch (group.parameterTypes[index])
            {
              case NwParameterType.Byte:
                {
                  uint structSize = (uint)group.structs[index].Length;
                  GetBytesByIndex(function, structSize, group.indices[index], bufferWalker);
                  bufferWalker += structSize;
                  break;
                }
              case NwParameterType.Xstring:
                {
                  uint length = 0;
                  errorInfo = new RFC_ERROR_INFO();
                  RFC_RC rc = NativeMethods.RfcGetXStringByIndex(function, group.indices[index], readBufferPointer, readBufferSize, ref length, ref errorInfo);

                  // The retry uses exactly the reported length as the new buffer size.
                  if (RFC_RC.RFC_BUFFER_TOO_SMALL == rc)
                  {
                    readBufferHandle.Free();
                    readBufferSize = length;
                    readBuffer = new byte[readBufferSize];
                    readBufferHandle = GCHandle.Alloc(readBuffer, GCHandleType.Pinned);
                    readBufferPointer = (byte*)readBufferHandle.AddrOfPinnedObject().ToPointer();
                    errorInfo = new RFC_ERROR_INFO();
                    rc = NativeMethods.RfcGetXStringByIndex(function, group.indices[index], readBufferPointer, readBufferSize, ref length, ref errorInfo);
                  }

                  if (RFC_RC.RFC_OK != rc)
                  {
                    throw MakeException("RfcGetXStringByIndex failed", errorInfo);
                  }

                  // since the following conversion functionality is based on the assumption,
                  // that the LENGTH, which is returned, always includes the null terminator, the following code is used here. 

                  if ((RFCTYPE.STRING == group.parameters[index].Type) && (0 != length))
                  {
                     --length;
                  }

                  // Each value gets a fresh array of exactly its length, copied out of the scratch
                  // buffer so the scratch can be reused.
                  group.xstrings[xstringIndex] = new byte[length];
                  Buffer.BlockCopy(readBuffer, 0, group.xstrings[xstringIndex], 0, (int)length);
                  ++xstringIndex;
                }
                break;
              case NwParameterType.Xml:
                {
                  RFCParameter parameter = group.parameters[index];
                  RFCTYPE rfcType = parameter.Type;
                  RFCTableColumnCollection columns = null;
                  switch (rfcType)
                  {
                    case RFCTYPE.STRUCTURE:
                      columns = ((RFCStructure)parameter.ParamValue).Columns;
                      break;
                    case RFCTYPE.ITAB:
                      columns = ((RFCTable)parameter.ParamValue).Columns;
                      break;
                  }

                  // The shared StringBuffer is passed down so every string read in nested
                  // structures and tables reuses one pinned buffer.
                  GetXmlValue(ref group.xmlValues[xmlIndex], function, group.indices[index], rfcType, columns, helperStringBuffer);
                  ++xmlIndex;
                  break;
                }
              }
            }
          }
          catch (Exception e)
          {
            throw WrapLibraryException(e);
          }
          finally
          {
            Unlock();
            // The handle may never have been allocated if an exception came first, so IsAllocated
            // is checked before freeing.
            if (readBufferHandle.IsAllocated)
            {
              readBufferHandle.Free();
            }
          }
        }
    }

    #endregion

    #region Call

    /// <summary>
    /// Runs the remote function synchronously on the client connection. ApiLock is not taken, so
    /// other wrappers can run while this call waits on the remote system.
    /// </summary>
    internal static void CallFunction(IntPtr client, IntPtr function)
    {
      try
      {
        RFC_ERROR_INFO errorInfo = new RFC_ERROR_INFO();
        RFC_RC rc = NativeMethods.RfcInvoke(client, function, ref errorInfo);
        if (RFC_RC.RFC_OK != rc)
        {
          throw MakeException("RfcInvoke failed", errorInfo);
        }
      }
      catch (Exception e)
      {
        throw WrapLibraryException(e);
      }
    }

    #endregion

    #region Table

    /// <summary>
    /// Called only from locked methods; it takes no lock itself.
    /// </summary>
    private static IntPtr MakeTypeDescription(string name)
    {
      RFC_ERROR_INFO errorInfo = new RFC_ERROR_INFO();
      IntPtr description = NativeMethods.RfcCreateTypeDesc(name, ref errorInfo);
      if (IntPtr.Zero == description)
      {
        throw MakeException("RfcCreateTypeDesc failed", errorInfo);
      }
      return description;
    }

    /// <summary>
    /// Unlike the other wrappers, a failure here raises a plain ERPException with only the native
    /// message, without the code prefix.
    /// </summary>
    private static void AddField(IntPtr type, RFC_FIELD_DESC field)
    {
      RFC_ERROR_INFO errorInfo = new RFC_ERROR_INFO();
      RFC_RC rc = NativeMethods.RfcAddTypeField(type, ref field, ref errorInfo);
      if (RFC_RC.RFC_OK != rc)
      {
        throw new ERPException(errorInfo.message);
      }
    }

    /// <summary>
    /// Builds one type description per table in the order of the collection, each holding a single
    /// BYTE field whose length is the table's unpadded row length. A table with UnpaddedRowLength
    /// 120 gets one 120-byte field and a type length of 120 for both length arguments. The types
    /// array must have at least tables.Count slots.
    /// </summary>
    internal static void MakeTypes(RFCTableCollection tables, IntPtr[] types)
    {
      int tableCount = tables.Count;
      if (0 == tableCount) return;

      Lock();
      try
      {
        RFC_ERROR_INFO errorInfo = new RFC_ERROR_INFO();
        RFC_FIELD_DESC field = new RFC_FIELD_DESC();
        // The field record is reused for every table; only the name and lengths are overwritten
        // each pass.
        field.type = (uint)RFCTYPE.BYTE;

        for (int tableIndex = 0; tableCount > tableIndex; ++tableIndex)
        {
          string tableName = tables[tableIndex].Name;
          types[tableIndex] = MakeTypeDescription(tableName);
          uint pl = (uint)tables[tableIndex].Columns.UnpaddedRowLength;
          field.name = tableName;
          field.nucLength = pl;
          field.ucLength = pl;
          // If a later table fails, descriptions created earlier stay in types, so the caller can
          // release them with FreeTypes, which skips zero entries.
          AddField(types[tableIndex], field);
          RFC_RC rc = NativeMethods.RfcSetTypeLength(types[tableIndex], pl, pl, ref errorInfo);
          if (RFC_RC.RFC_OK != rc)
          {
            throw MakeException("RfcSetTypeLength failed", errorInfo);
          }
        }
      }
      catch (Exception e)
      {
        throw WrapLibraryException(e);
      }
      finally
      {
        Unlock();
      }
    }

    /// <summary>
    /// Adds one field per column. Structure and table columns get their own type description built
    /// by recursion and attached through typeDescHandle; every other column becomes a STRING field
    /// whatever its declared type.
    /// </summary>
    private static void AddFields(IntPtr type, RFCTableColumnCollection xmlColumns)
    {
      RFC_FIELD_DESC field = new RFC_FIELD_DESC();

      int columnCount = xmlColumns.Count;
      for (int columnIndex = 0; columnCount > columnIndex; ++columnIndex)
      {
        RFCTableColumn column = xmlColumns[columnIndex];
        string columnName = column.Name;
        if (!column.IsNonStructureLineType)
        {
          field.name = columnName;
        }
        RFCTYPE columnType = column.Type;
        switch (columnType)
        {
          case RFCTYPE.ITAB:
          case RFCTYPE.STRUCTURE:
            {
              field.typeDescHandle = MakeTypeDescription(columnName);
              try
              {
                AddFields(field.typeDescHandle, column.NestedColumns);
              }
              catch
              {
                FreeTypes(new IntPtr[] { field.typeDescHandle });
                throw;
              }
              field.type = (uint) columnType;
            }
            break;

          default:
            {
              field.type = (uint)RFCTYPE.STRING;
              break;
            }
        }
        AddField(type, field);
      }
    }

    /// <summary>
    /// Builds type descriptions only for parameters marked Xml, packing them into types in
    /// parameter order. nwParameterTypes must run parallel to parameters. For kinds Byte, Xml,
    /// Xstring, Xml, types[0] is built for parameter 1 and types[1] for parameter 3.
    /// </summary>
    internal static void MakeTypes(RFCParameterCollection parameters, IntPtr[] types, NwParameterType[] nwParameterTypes)
    {
      if (0 == types.Length) return;

      int parameterCount = parameters.Count;

      Lock();
      try
      {
        // Next free slot in types; it advances only for Xml parameters, so types needs exactly as
        // many slots as there are Xml parameters.
        int serverType = 0;
        for (int parameterIndex = 0; parameterCount > parameterIndex; ++parameterIndex)
        {
          if (NwParameterType.Xml == nwParameterTypes[parameterIndex])
          {
            RFCTableColumnCollection columns = null;
            RFCTYPE type = parameters[parameterIndex].Type;
            switch (type)
            {
              case RFCTYPE.STRUCTURE:
                columns = ((RFCStructure)parameters[parameterIndex].ParamValue).Columns;
                break;
              case RFCTYPE.ITAB:
                columns = ((RFCTable)parameters[parameterIndex].ParamValue).Columns;
                break;
            }
            types[serverType] = MakeTypeDescription(parameters[parameterIndex].Name);
            AddFields(types[serverType], columns);
            ++serverType;
          }
        }
      }
      catch (Exception e)
      {
        throw WrapLibraryException(e);
      }
      finally
      {
        Unlock();
      }
    }

    /// <summary>
    /// Destroys every non-zero handle in the array. A null or empty array is a no-op. The loop
    /// stops at the first failure, leaving later entries alive, and entries are not zeroed after
    /// destruction.
    /// </summary>
    internal static void FreeTypes(IntPtr[] types)
    {
      if (null == types) return;
      int count = types.Length;
      if (0 == count) return;

      Lock();
      try
      {
        RFC_ERROR_INFO errorInfo = new RFC_ERROR_INFO();

        for (int index = 0; count > index; ++index)
        {
          if (IntPtr.Zero == types[index]) continue;
          RFC_RC rc = NativeMethods.RfcDestroyTypeDesc(types[index], ref errorInfo);
          if (RFC_RC.RFC_OK != rc)
          {
            throw MakeException("RfcDestroyTypeDesc failed", errorInfo);
          }
        }
      }
      catch (Exception e)
      {
        throw WrapLibraryException(e);
      }
      finally
      {
        Unlock();
      }
    }

    /// <summary>
    /// Returns a handle to the row the table cursor is on; callers position the cursor with MoveTo
    /// first.
    /// </summary>
    private static IntPtr GetCurrentRow(IntPtr table)
    {
      RFC_ERROR_INFO errorInfo = new RFC_ERROR_INFO();
      IntPtr handle = NativeMethods.RfcGetCurrentRow(table, ref errorInfo);
      if (IntPtr.Zero == handle)
      {
        throw MakeException("RfcGetCurrentRow failed", errorInfo);
      }
      return handle;
    }

    /// <summary>
    /// Moves the table cursor to a zero-based row index.
    /// </summary>
    private static void MoveTo(IntPtr table, uint index)
    {
      RFC_ERROR_INFO errorInfo = new RFC_ERROR_INFO();
      RFC_RC rc = NativeMethods.RfcMoveTo(table, index, ref errorInfo);
      if (RFC_RC.RFC_OK != rc)
      {
        throw MakeException("RfcMoveToNextRow failed", errorInfo);
      }
    }

    /// <summary>
    /// Copies size bytes from the pointer into the field at the index; the memory must stay valid
    /// for the call.
    /// </summary>
    private static unsafe void SetBytesByIndex(IntPtr dataHandle, uint size, uint index, byte* value)
    {
      RFC_ERROR_INFO errorInfo = new RFC_ERROR_INFO();
      RFC_RC rc = NativeMethods.RfcSetBytesByIndex(dataHandle, index, value, size, ref errorInfo);
      if (RFC_RC.RFC_OK != rc)
      {
        throw MakeException("RfcSetBytesByIndex failed", errorInfo);
      }
    }

    /// <summary>
    /// Copies size bytes of the field at the index into the pointer, which must have room for at
    /// least size bytes.
    /// </summary>
    private static unsafe void GetBytesByIndex(IntPtr dataHandle, uint size, uint index, byte* value)
    {
      RFC_ERROR_INFO errorInfo = new RFC_ERROR_INFO();
      RFC_RC rc = NativeMethods.RfcGetBytesByIndex(dataHandle, index, value, size, ref errorInfo);
      if (RFC_RC.RFC_OK != rc)
      {
        throw MakeException("RfcGetBytesByIndex failed", errorInfo);
      }
    }

      #endregion

    /// <summary>
    /// Returns a handle into the container's table at the index; it belongs to the container and is
    /// not freed here.
    /// </summary>
    private static IntPtr GetTable(IntPtr function, uint index)
    {
      IntPtr handle = IntPtr.Zero;
      RFC_ERROR_INFO errorInfo = new RFC_ERROR_INFO();

      RFC_RC rc = NativeMethods.RfcGetTableByIndex(function, index, ref handle, ref errorInfo);
      if (RFC_RC.RFC_OK != rc)
      {
        throw MakeException("RfcGetTableByIndex failed", errorInfo);
      }
      return handle;
    }

    /// <summary>
    /// Appends count empty rows in one native call; they are filled afterwards by moving to each
    /// row.
    /// </summary>
    private static void AppendNewRows(IntPtr table, uint count)
    {
      RFC_ERROR_INFO errorInfo = new RFC_ERROR_INFO();
      RFC_RC rc = NativeMethods.RfcAppendNewRows(table, count, ref errorInfo);
      if (RFC_RC.RFC_OK != rc)
      {
        throw MakeException("RfcAppendNewRows failed", errorInfo);
      }
    }

    /// <summary>
    /// Writes the rows of a table group into consecutive table parameters starting at group.offset.
    /// Each row is copied as one block of RowLength bytes into field 0 of the row. With offset 2
    /// and tables of 3 rows of 40 bytes, 0 rows, and 1 row of 16 bytes, parameter 2 gets bytes 0 to
    /// 119, parameter 3 is skipped, and parameter 4 gets bytes 120 to 135.
    /// </summary>
    internal static unsafe void AppendValues(IntPtr function, NwTableGroup group)
    {
      if (0 == group.count || null == group.bytes.Start) return;

      Lock();
      try
      {
        int tableCount = group.tables.Count;
        byte* bufferWalker = group.bytes.Start;
        uint index = group.offset;
        for (int tableIndex = 0; tableCount > tableIndex; ++tableIndex)
        {
          uint newRowCount = (uint)group.tables[tableIndex].Rows.Count;
          if (0 < newRowCount)
          {
            IntPtr tableHandle = GetTable(function, index);
            AppendNewRows(tableHandle, newRowCount);
            uint size = (uint) group.tables[tableIndex].Columns.RowLength;
            for (uint row = 0; newRowCount > row; ++row)
            {
              MoveTo(tableHandle, row);
              SetBytesByIndex(GetCurrentRow(tableHandle), size, 0, bufferWalker);
              bufferWalker += size;
            }
          }
          // The index advances for empty tables too, so parameter positions stay in step with the
          // collection order.
          ++index;
        }
      }
      catch (Exception e)
      {
        throw WrapLibraryException(e);
      }
      finally
      {
        // The packed buffer is disposed and detached even on failure, so a group's buffer can be
        // appended only once.
        group.bytes.Dispose();
        group.bytes = null;
        Unlock();
      }
    }

    /// <summary>
    /// Clears every table of the group, from group.offset onward, so later appends start from empty
    /// tables.
    /// </summary>
    internal static void DeleteAllRows(IntPtr function, NwTableGroup group)
    {
      if (0 == group.count) return;

      Lock();
      try
      {
        uint index = group.offset;
        for (int tableIndex = 0; group.count > tableIndex; ++tableIndex)
        {
          IntPtr tableHandle = GetTable(function, index);
          RFC_ERROR_INFO errorInfo = new RFC_ERROR_INFO();
          RFC_RC rc = NativeMethods.RfcDeleteAllRows(tableHandle, ref errorInfo);
          if (RFC_RC.RFC_OK != rc)
          {
            throw MakeException("RfcDeleteAllRows failed", errorInfo);
          }
          ++index;
        }
      }
      catch (Exception e)
      {
        throw WrapLibraryException(e);
      }
      finally
      {
        Unlock();
      }
    }

    /// <summary>
    /// Returns the native row count of a table handle.
    /// </summary>
    private static uint GetRowsCount(IntPtr table)
    {
      uint count = 0;
      RFC_ERROR_INFO errorInfo = new RFC_ERROR_INFO();
      RFC_RC rc = NativeMethods.RfcGetRowCount(table, ref count, ref errorInfo);
      if (RFC_RC.RFC_OK != rc)
      {
        throw MakeException("RfcGetRowCount failed", errorInfo);
      }
      return count;
    }

    /// <summary>
    /// Reads each table of the group from the container, records its row count in rowsCounts and
    /// resets the managed table to that many rows. Each row is copied into a pinned buffer of the
    /// row struct's length, then parsed into the table by ReadRow through an RfcReader set up for
    /// the receive encoding.
    /// </summary>
    internal static unsafe void GetValues(IntPtr function, NwTableGroup group, SAPEncodingInfo receiveEncoding)
    {
      if (0 == group.count) return;

      Lock();
      try
      {
        group.rowsCounts = new int[group.count];
        IntPtr[] tableHandles = new IntPtr[group.count];
        
        uint index = group.offset;

        for (int tableIndex = 0; group.count > tableIndex; ++tableIndex)
        {
          tableHandles [tableIndex] = GetTable(function, index);
          uint rows = GetRowsCount(tableHandles[tableIndex]);
          group.rowsCounts[tableIndex] = (int)rows;
          ++index;

          RFCTable xmlTable = group.tables[tableIndex];
          xmlTable.Rows.Reset((int)rows);
          // A table with no rows is still reset, but no buffer or reader is created for it.
          if (0 == group.rowsCounts [tableIndex]) continue;

          uint size = group.structs[tableIndex].Length;

          GCHandle handle = GCHandle.Alloc(new byte[size], GCHandleType.Pinned);
          try
          {
            byte* buffer = (byte*)handle.AddrOfPinnedObject().ToPointer();
            RfcReader reader = RfcReader.Create(buffer, receiveEncoding);

            for (uint row = 0; rows > row; ++row)
            {
              MoveTo(tableHandles[tableIndex], row);
              GetBytesByIndex(GetCurrentRow(tableHandles[tableIndex]), size, 0, buffer);
              // The same pinned buffer is reused for every row, so the reader is pointed at it
              // again before each row is parsed.
              reader.Buffer = buffer;
              xmlTable.ReadRow(reader, (int)row);
            }
          }
          finally
          {
            // Each table's pinned buffer is released before the next table, including when a row
            // read throws.
            handle.Free();
          }
        }
      }
      catch (Exception e)
      {
        throw WrapLibraryException(e);
      }
      finally
      {
        Unlock();
      }
    }

    #region Register

    /// <summary>
    /// Registers a server connection from the parameter array, with the same null check and
    /// zero-handle handling as Connect.
    /// </summary>
    internal static IntPtr Register(RFC_CONNECTION_PARAMETER[] parameters)
    {
      if (null == parameters)
      {
        throw new ArgumentNullException("parameters");
      }

      Lock();
      try
      {
        RFC_ERROR_INFO errorInfo = new RFC_ERROR_INFO();
        IntPtr handle = NativeMethods.RfcRegisterServer(
          parameters,
          (uint)parameters.Length,
          ref errorInfo);
        if (IntPtr.Zero == handle)
        {
          throw MakeException("RfcRegisterServer failed", errorInfo);
        }
        return handle;
      }
      catch (Exception e)
      {
        throw WrapLibraryException(e);
      }
      finally
      {
        Unlock();
      }
    }

    #endregion

    #region Call callback

    /// <summary>
    /// Polls the server handle once with a zero timeout under the lock. RFC_RETRY, RFC_OK and
    /// RFC_ABAP_EXCEPTION count as a normal poll result; any other code is thrown.
    /// </summary>
    internal static void CheckAndDispatchIncomingCall(IntPtr handle)
    {
      Lock();
      try
      {
        RFC_ERROR_INFO errorInfo = new RFC_ERROR_INFO();
        RFC_RC rc = NativeMethods.RfcListenAndDispatch(handle, 0, ref errorInfo);
        if (RFC_RC.RFC_RETRY != rc && RFC_RC.RFC_OK != rc && RFC_RC.RFC_ABAP_EXCEPTION != rc)
        {
          throw MakeException("RfcListenAndDispatch failed", errorInfo);
        }
      }
      catch (Exception e)
      {
        throw WrapLibraryException(e);
      }
      finally
      {
        Unlock();
      }
    }

    /// <summary>
    /// Installs a handler for one function description. The delegate is marshaled to a native
    /// function pointer, so the caller must keep it referenced for as long as the handler stays
    /// installed.
    /// </summary>
    internal static void InstallServerFunction(IntPtr functionDescription, RFC_SERVER_FUNCTION function)
    {
      Lock();
      try
      {
        RFC_ERROR_INFO errorInfo = new RFC_ERROR_INFO();
        RFC_RC rc = NativeMethods.RfcInstallServerFunction(null, functionDescription, function, ref errorInfo);
        if (RFC_RC.RFC_OK != rc)
        {
          throw MakeException("RfcInstallServerFunction failed", errorInfo);
        }
      }
      catch (Exception e)
      {
        throw WrapLibraryException(e);
      }
      finally
      {
        Unlock();
      }
    }

    /// <summary>
    /// Installs one generic handler plus a description callback; both delegates must stay
    /// referenced by the caller while installed.
    /// </summary>
    internal static void SetServerFunction(RFC_SERVER_FUNCTION execute, RFC_FUNC_DESC_CALLBACK description)
    {
      Lock();
      try
      {
        RFC_ERROR_INFO errorInfo = new RFC_ERROR_INFO();
        RFC_RC rc = NativeMethods.RfcInstallGenericServerFunction(execute, description, ref errorInfo);
        if (RFC_RC.RFC_OK != rc)
        {
          throw MakeException("RfcInstallGenericServerFunction failed", errorInfo);
        }
      }
      catch (Exception e)
      {
        throw WrapLibraryException(e);
      }
      finally
      {
        Unlock();
      }
    }

    /// <summary>
    /// Installs the four transaction callbacks together; the delegates must stay referenced by the
    /// caller while installed.
    /// </summary>
    internal static void SetTransactionHandlers(RfcTransactionHandler onCheckFunction, RfcTransactionHandler onCommitFunction, RfcTransactionHandler onRollbackFunction, RfcTransactionHandler onConfirmFunction)
    {
      Lock();
      try
      {
        RFC_ERROR_INFO errorInfo = new RFC_ERROR_INFO();
        RFC_RC rc = NativeMethods.RfcInstallTransactionHandlers(null, onCheckFunction, onCommitFunction, onRollbackFunction, onConfirmFunction, ref errorInfo);
        if (RFC_RC.RFC_OK != rc)
        {
          throw MakeException("RfcInstallTransactionHandlers failed", errorInfo);
        }
      }
      catch (Exception e)
      {
        throw WrapLibraryException(e);
      }
      finally
      {
        Unlock();
      }
    }

    /// <summary>
    /// Returns the description handle of an existing function container.
    /// </summary>
    internal static IntPtr DescribeFunction(IntPtr function)
    {
      Lock();
      try
      {
        RFC_ERROR_INFO errorInfo = new RFC_ERROR_INFO();
        IntPtr handle = NativeMethods.RfcDescribeFunction(function, ref errorInfo);
        if (IntPtr.Zero == handle)
        {
          throw MakeException("RfcDescribeFunction failed", errorInfo);
        }
        return handle;
      }
      catch (Exception e)
      {
        throw WrapLibraryException(e);
      }
      finally
      {
        Unlock();
      }
    }

    /// <summary>
    /// Reads the name into a pinned 31-char buffer; the string ends at the first null char, so the
    /// native call is expected to write a terminated name within that space.
    /// </summary>
    internal static unsafe string GetFunctionName(IntPtr description)
    {
      Lock();
      try
      {
        RFC_ERROR_INFO errorInfo = new RFC_ERROR_INFO();
        fixed (char* name = new char[31])
        {
          RFC_RC rc = NativeMethods.RfcGetFunctionName(description, name, ref errorInfo);
          if (RFC_RC.RFC_OK != rc)
          {
            throw MakeException("RfcGetFunctionName failed", errorInfo);
          }
          return new string(name);
        }
      }
      catch (Exception e)
      {
        throw WrapLibraryException(e);
      }
      finally
      {
        Unlock();
      }
    }

    #endregion
  }
}
