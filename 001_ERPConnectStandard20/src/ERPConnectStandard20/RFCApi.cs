/*
 * Wraps the native classic RFC library behind one static class that client connections, server
 * listeners and transactional calls all share. Nearly every wrapper follows the same pattern: take
 * the shared lock if synchronization is on, call NativeMethods, turn a non-OK return code into a
 * typed ERPException, and convert load failures of the native library into a library exception.
 * Connection handles are plain uints from Open, and a handle of zero is treated as already closed.
 * Memory that the native side owns (strings, XStrings, internal tables) is created and freed here,
 * and each Destroy method zeroes the caller's reference so that a repeated call does nothing.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using ERPConnect.Classic;
using Wellano.Common.Encoding;

namespace ERPConnect
{
    /// <summary>
    /// Wrapper for the RFC library.
    /// </summary>
    public static class RFCAPI
    {
        #region RfcCallBack [Delegate]

        /// <summary>
        /// Lowlevel wrapper delegate for wrapper callback functions.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U4)]
        internal delegate RFC_RC RFC_ONCALL([In, MarshalAs(UnmanagedType.U4)] UInt32 handle);

        #endregion RfcCallBack [Delegate]

        #region Transaction-Steuerung [Delegate]

        /// <summary>
        /// Transactional callback signatures; the library calls them with the TID as an ANSI
        /// string, and the Int32 results go back to it unchanged.
        /// </summary>
        [return: MarshalAs(UnmanagedType.I4)]
        internal delegate Int32 RFC_ON_CHECK_TID([In, MarshalAs(UnmanagedType.LPStr)] String tid);

        /// <summary>
        /// Same shape as the TID check: it receives the TID to commit and returns an Int32 to the
        /// library.
        /// </summary>
        [return: MarshalAs(UnmanagedType.I4)]
        internal delegate Int32 RFC_ON_COMMIT([In, MarshalAs(UnmanagedType.LPStr)] String tid);

        /// <summary>
        /// Called with the TID whose processing is confirmed; the Int32 result is marshalled back
        /// as I4.
        /// </summary>
        [return: MarshalAs(UnmanagedType.I4)]
        internal delegate Int32 RFC_ON_CONFIRM_TID([In, MarshalAs(UnmanagedType.LPStr)] String tid);

        /// <summary>
        /// The rollback callback returns nothing, unlike the other three transaction callbacks.
        /// </summary>
        internal delegate void RFC_ON_ROLLBACK([In, MarshalAs(UnmanagedType.LPStr)] String tid);

        #endregion Transaction-Steuerung [Delegate]

        #region Variables

        private static readonly byte[] codepageDefault = new byte[] { 0x31, 0x31, 0x30, 0x30, 0 };
        private static readonly byte[] codepageUnicodeLittleEndian = new byte[] { 0x34, 0x31, 0x30, 0x33, 0 };
        /// <summary>
        /// Output buffer of 512 bytes plus a terminating byte, handed to RfcGuiPrepare; it is
        /// shared by every call, which pins it and uses it only while holding the lock.
        /// </summary>
        private static readonly byte[] startParameters = new byte[512 + 1];
        /// <summary>
        /// Detects Windows from the path separator, so NewLibraryException can report a platform
        /// error instead of an install hint elsewhere.
        /// </summary>
        private static readonly bool IsWindows = Path.DirectorySeparatorChar == '\\';
        /// <summary>
        /// Chosen once in the static constructor to match the bitness of the process, and reused
        /// for every library exception afterwards.
        /// </summary>
        private static readonly string installLibrfc32Message;

        /// <summary>
        /// One-element arrays of default values, passed where the native API expects parameter or
        /// table arrays but the call has none, as IgnoreCall does.
        /// </summary>
        private static readonly RFC_PARAMETER[] emptyParameters = new RFC_PARAMETER[1];
        private static readonly RFC_TABLE[] emptyTables = new RFC_TABLE[1];

        /// <summary>
        /// A single process-wide monitor serializes every native call made through LockAPI.
        /// </summary>
        private static readonly object apiLock = new object();
        /// <summary>
        /// Read on each LockAPI and UnlockAPI call and by ReceiveFunctionResults, which also
        /// changes how replies are polled.
        /// </summary>
        private static bool synchronizationEnabled = true;
        /// <summary>
        /// Milliseconds slept between RfcListen polls in ReceiveFunctionResults.
        /// </summary>
        private static int requestWaitTime = 20;

        #endregion Variables

        #region Properties

        /// <summary>
        /// Gets or sets a value indicating whether all requests to the underlying RFC API will be synchronized.
        /// Synchronization is enabled by default to guarantee thread-safety; disabling it may result in data corruption.
        /// </summary>
        public static bool SynchronizationEnabled
        {
            // Takes effect on the next wrapper call, because each call reads the field again.
            get
            {
                return synchronizationEnabled;
            }
            set
            {
                synchronizationEnabled = value;
            }
        }

        /// <summary>
        /// Gets or sets the amount of time in milliseconds waited before retrying to receive a function call, for
        /// example when waiting for a free gateway resource. Used only when synchronization is enabled.
        /// </summary>
        public static int RequestWaitTime
        {
            get
            {
                return requestWaitTime;
            }
            // Zero is accepted, which makes the polling loop in ReceiveFunctionResults call
            // Thread.Sleep(0) and retry at once.
            set
            {
                if (value < 0)
                {
                    throw new ArgumentException("value must not be negative", "value");
                }

                requestWaitTime = value;
            }
        }

        /// <summary>
        /// An array with 1 element that can be used to call RFC functions with no parameters.
        /// </summary>
        internal static RFC_PARAMETER[] EmptyParameters
        {
            get
            {
                return emptyParameters;
            }
        }

        /// <summary>
        /// An array with 1 element that can be used to call RFC functions with no tables.
        /// </summary>
        internal static RFC_TABLE[] EmptyTables
        {
            get
            {
                return emptyTables;
            }
        }

        #endregion Properties

        #region Constructor

        /// <summary>
        /// Runs once before first use of RFCAPI: it picks the install hint for the current bitness
        /// and initializes the native library.
        /// </summary>
        static RFCAPI()
        {
            // Architektur (32/64-Bit) ermitteln, für die die .NET-Assembly erstellt wurde.
            if (IntPtr.Size == 8)
            {
                installLibrfc32Message = Messages.InstallLibrfc32x64;
            }
            else
            {
                // PROCESSOR_ARCHITEW6432 is set only for a 32-bit process running on 64-bit
                // Windows, so a value of AMD64 selects the WOW64 hint.
                string processorArch = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432");
                if (processorArch != null && processorArch.Trim().Equals("AMD64", StringComparison.OrdinalIgnoreCase))
                {
                    installLibrfc32Message = Messages.InstallLibrfc32WOW64;
                }
                else
                {
                    installLibrfc32Message = Messages.InstallLibrfc32x86;
                }
            }

            // Load failures are swallowed here so the type initializer does not fail. The same
            // missing library then surfaces on the first real call, through NewLibraryException,
            // with the hint chosen above.
            try
            {
                NativeMethods.RfcInit();
            }
            catch (Exception exception) when (IsLibraryException(exception))
            {
                // Ignore exception - unable to load library librfc32.dll.
            }
        }

        #endregion Constructor

        #region Exceptions

        /// <summary>
        /// Recognizes the three exception types the runtime throws when the native DLL or one of
        /// its entry points cannot be loaded or bound.
        /// </summary>
        private static bool IsLibraryException(Exception exception)
        {
            return exception is DllNotFoundException || exception is BadImageFormatException ||
                exception is EntryPointNotFoundException;
        }

        /// <summary>
        /// Off Windows the hint about installing the DLL would not help, so a
        /// PlatformNotSupportedException is returned instead, and the load exception is not
        /// attached.
        /// </summary>
        private static Exception NewLibraryException(Exception innerException)
        {
            if (!IsWindows)
            {
                return new PlatformNotSupportedException("Classic RFC library is only supported on Windows. Please use NetWeaver RFC library on Linux.");
            }

            return new RfcLibraryException(installLibrfc32Message, innerException);
        }

        #endregion Exceptions

        #region Threading

        /// <summary>
        /// Takes the monitor only while synchronization is enabled; every call is paired with
        /// UnlockAPI in a finally block.
        /// </summary>
        private static void LockAPI()
        {
            if (synchronizationEnabled)
            {
                Monitor.Enter(apiLock);
            }
        }

        private static void UnlockAPI()
        {
            if (synchronizationEnabled)
            {
                Monitor.Exit(apiLock);
            }
        }

        #endregion Threading

        #region Server-Side Abaporta

        /// <summary>
        /// Aborts the function call currently served on this connection, passing the message to the
        /// native RfcAbort.
        /// </summary>
        internal static void RaiseAbapRuntimeException(uint connectionHandle, String message)
        {
            LockAPI();

            try
            {
                var rfc_rc = NativeMethods.RfcAbort(connectionHandle, message);
                switch (rfc_rc)
                {
                    case RFC_RC.RFC_OK:
                    case RFC_RC.RFC_CLOSED:
                    case RFC_RC.RFC_INVALID_HANDLE:
                        // If the connection is already closed or the handle is invalid,
                        // we can't abort the current function - nothing to do here
                        return;
                }

                // Any other return code is mapped through MakeException, which reads the library's
                // last error for the details.
                throw MakeException("RfcAbort failed", rfc_rc);
            }
            catch (Exception exception) when (IsLibraryException(exception))
            {
                throw NewLibraryException(exception);
            }
            finally
            {
                UnlockAPI();
            }
        }

        #endregion Server-Side Abaporta

        #region INIT

        /// <summary>
        /// Checks on the permissions to start external programs.
        /// </summary>
        internal static void AllowStartProgram(String programNames)
        {
            LockAPI();

            try
            {
                RFC_RC rc = NativeMethods.RfcAllowStartProgram(programNames);
                if (RFC_RC.RFC_OK != rc)
                {
                    throw MakeException("RfcAllowStartProgram failed", rc);
                }
            }
            catch (Exception exception) when (IsLibraryException(exception))
            {
                throw NewLibraryException(exception);
            }
            finally
            {
                UnlockAPI();
            }
        }

        /// <summary>
        /// Prepare connection to work with SAP GUI.
        /// </summary>
        internal static unsafe void PrepareGUI(uint connectionHandle, bool debug)
        {
            LockAPI();

            try
            {
                // Pinning gives the native side a stable address for the shared output buffer; the
                // lock already held keeps other threads out of it.
                fixed (byte* pStartParameters = startParameters)
                {
                    RFC_ERROR_INFO_EX errorInfo = new RFC_ERROR_INFO_EX();
                    // The debug flag turns on two integer switches together, and the full buffer
                    // length including the terminating byte is passed. On failure the error info
                    // filled here feeds MakeException.
                    RFC_RC rc = NativeMethods.RfcGuiPrepare(connectionHandle, 0, debug ? 1 : 0, debug ? 1 : 0, String.Empty, pStartParameters, startParameters.Length, false, ref errorInfo);
                    if (RFC_RC.RFC_OK != rc)
                    {
                        throw MakeException("RfcGuiPrepare failed", rc, errorInfo);
                    }
                }
            }
            catch (Exception exception) when (IsLibraryException(exception))
            {
                throw NewLibraryException(exception);
            }
            finally
            {
                UnlockAPI();
            }
        }

        /// <summary>
        /// Sets the codepage of the connection to the given value.
        /// </summary>
        internal static void SetCodepage(uint connectionHandle, String codepage)
        {
            LockAPI();

            try
            {
                // Changes the code page of an existing handle; any result other than RFC_OK
                // becomes an exception.
                RFC_RC rc = NativeMethods.RfcSetCodePage(connectionHandle, codepage);
                if (RFC_RC.RFC_OK != rc)
                {
                    throw MakeException("RfcSetCodePage failed", rc);
                }
            }
            catch (Exception exception) when (IsLibraryException(exception))
            {
                throw NewLibraryException(exception);
            }
            finally
            {
                UnlockAPI();
            }
        }

        #endregion INIT

        #region CONNECT

        /// <summary>
        /// Returns the description of a connection.
        /// </summary>
        internal static RFC_ATTRIBUTES GetConnectionAttributes(uint connectionHandle)
        {
            LockAPI();

            try
            {
                RFC_ATTRIBUTES attributes = new RFC_ATTRIBUTES();
                // Success here is the integer 0, not RFC_OK. On failure the details come from the
                // library's last error, through MakeException(message).
                int rc = NativeMethods.RfcGetAttributes(connectionHandle, ref attributes);
                if (0 == rc)
                {
                    return attributes;
                }

                throw MakeException("RfcGetAttributes failed");
            }
            catch (Exception exception) when (IsLibraryException(exception))
            {
                throw NewLibraryException(exception);
            }
            finally
            {
                UnlockAPI();
            }
        }

        #endregion CONNECT

        #region LISTEN

        /// <summary>
        /// Is there a single event in the scope of the listening connection?
        /// </summary>
        internal static bool CheckForPendingRFCEvent(uint connectionHandle, out bool isInvalidHandle)
        {
            // If the handle is already zero (set null in a destructor) then return silently.
            if (0 == connectionHandle)
            {
                // A zero handle never reaches the native library; callers see it exactly as a
                // closed connection.
                isInvalidHandle = true;
                return false;
            }

            LockAPI();

            try
            {
                RFC_RC rfc_rc = NativeMethods.RfcListen(connectionHandle);
                switch (rfc_rc)
                {
                    // RFC_RETRY means nothing has arrived yet; callers such as
                    // ReceiveFunctionResults poll again.
                    case RFC_RC.RFC_RETRY:
                        isInvalidHandle = false;
                        return false;
                    case RFC_RC.RFC_OK:
                        isInvalidHandle = false;
                        return true;
                    case RFC_RC.RFC_CLOSED:
                    case RFC_RC.RFC_INVALID_HANDLE:
                        isInvalidHandle = true;
                        return false;
                    default:
                        // Return codes other than the four above become exceptions.
                        throw MakeException("RfcListen failed", rfc_rc);
                }
            }
            finally
            {
                UnlockAPI();
            }
        }

        #endregion LISTEN

        #region DISCONNECT

        /// <summary>
        /// Closes a connection to an RFC-enabled function module.
        /// </summary>
        internal static void Close(uint handle)
        {
            // If the handle is already zero (set null in a destructor) then return silently.
            if (0 == handle)
            {
                // A zero handle means already closed, which lets Close be called twice without
                // reaching the library.
                return;
            }

            LockAPI();

            try
            {
                // The result of RfcClose is not checked, so closing never throws because of a
                // return code.
                NativeMethods.RfcClose(handle);
            }
            catch (Exception exception) when (IsLibraryException(exception))
            {
                throw NewLibraryException(exception);
            }
            finally
            {
                UnlockAPI();
            }
        }

        #endregion DISCONNECT

        #region OPEN Connection

        /// <summary>
        /// Opens a connection to an RFC-enabled SAP function module.
        /// </summary>
        internal static uint Open(String connectionString)
        {
            LockAPI();

            try
            {
                RFC_ERROR_INFO_EX errorInfo = new RFC_ERROR_INFO_EX();
                // RfcOpenEx reports failure by returning handle 0 and filling errorInfo, which
                // MakeException then sorts by error group.
                UInt32 connectionHandle = NativeMethods.RfcOpenEx(connectionString, ref errorInfo);
                if (0 == connectionHandle)
                {
                    throw MakeException("RfcOpenEx failed", errorInfo);
                }

                return connectionHandle;
            }
            catch (Exception exception) when (IsLibraryException(exception))
            {
                throw NewLibraryException(exception);
            }
            finally
            {
                UnlockAPI();
            }
        }

        /// <summary>
        /// Gets the SSO ticket for the connection.
        /// </summary>
        internal static unsafe String GetSSOTicket(UInt32 connectionHandle)
        {
            // unfortunateley RfcGetTicket does not support RFC_XSTRING, therefore we use the size limit of 2000 indicated in the docs
            byte* pTicket = stackalloc byte[2000];

            // The ticket buffer lives on the stack for the whole method, so it is still valid when
            // it is read after the lock is released.
            LockAPI();

            try
            {
                RFC_RC rc = NativeMethods.RfcGetTicket(connectionHandle, pTicket);
                if (RFC_RC.RFC_OK != rc)
                {
                    throw MakeException(Messages.UnabletoobtainaSSOticket, rc);
                }
            }
            catch (Exception exception) when (IsLibraryException(exception))
            {
                throw NewLibraryException(exception);
            }
            finally
            {
                UnlockAPI();
            }

            // Reads the ticket up to the first zero byte.
            return Marshal.PtrToStringAnsi(new IntPtr(pTicket));
        }

        #endregion OPEN Connection

        #region EXECUTE

        /// <summary>
        /// Prepares to execute a remote-enabled SAP function module or to start a background task.
        /// </summary>
        internal static unsafe void CallFunction(UInt32 connectionHandle, String functionName,
            RFC_PARAMETER[] exporting, RFC_PARAMETER[] changing, RFC_TABLE[] tables, Encoding apiEncoding)
        {
            // The buffer gets one byte more than the name has characters; that byte stays zero and
            // terminates the string for the native call.
            int funcCount = functionName.Length;
            byte[] pFunctionName = new byte[funcCount + 1];
            apiEncoding.GetBytes(functionName, 0, funcCount, pFunctionName, 0);

            LockAPI();

            try
            {
                RFC_RC rc;
                fixed (byte* pFunctionCall = pFunctionName)
                {
                    // The name buffer is pinned only for the native call. The parameter and table
                    // arrays are marshalled by the P/Invoke signature.
                    rc = NativeMethods.RfcCallEx(connectionHandle, pFunctionCall, exporting, changing, tables);
                }

                if (RFC_RC.RFC_OK != rc)
                {
                    throw MakeException("RfcCallEx failed", rc);
                }
            }
            catch (Exception exception) when (IsLibraryException(exception))
            {
                throw NewLibraryException(exception);
            }
            finally
            {
                UnlockAPI();
            }
        }

        #endregion EXECUTE

        #region RECEIVE

        /// <summary>
        /// Runs RfcReceiveEx once; callers take the lock. It returns true for RFC_OK (the results
        /// are in the given arrays) and false for RFC_CALL, and throws for any other code.
        /// </summary>
        private static unsafe bool ReceiveFunctionResultsSynchronous(UInt32 connectionHandle,
            RFC_PARAMETER[] importing, RFC_PARAMETER[] changing, RFC_TABLE[] tables)
        {
            RFC_RC rc = NativeMethods.RfcReceiveEx(connectionHandle, importing, changing, tables, out IntPtr pMessage);
            switch (rc)
            {
                case RFC_RC.RFC_OK:
                    return true;
                case RFC_RC.RFC_CALL:
                    return false;
                case RFC_RC.RFC_EXCEPTION:
                    // On RFC_EXCEPTION the library sets pMessage to a zero-terminated text,
                    // measured here first; a null pointer counts as length 0.
                    int messageRowLength = (Marshal.PtrToStringAnsi(pMessage) ?? string.Empty).Length;
                    if (0 != messageRowLength)
                    {
                        int maxCharCount = messageRowLength;
                        fixed (char* pChars = new char[maxCharCount])
                        {
                            // The message bytes are decoded as ASCII into a pinned char buffer of
                            // the same length, since ASCII yields one char per byte.
                            int charCount = Encoding.ASCII.GetChars((byte*)pMessage.ToPointer(), messageRowLength, pChars, maxCharCount);
                            String message = new String(pChars, 0, charCount);

                            if (!string.IsNullOrEmpty(message))
                            {
                                // The ABAP exception text becomes both part of the message and the
                                // exception's own value, so callers can branch on it.
                                throw new ABAPProgramException("RfcReceiveEx failed(" + rc.ToString() + "): " + message, message);
                            }
                        }
                    }

                    // An empty exception text falls through to MakeException, which for
                    // RFC_EXCEPTION builds an ABAPProgramException from the last error's key.
                    break;
            }

            throw MakeException("RfcReceiveEx failed", rc);
        }

        /// <summary>
        /// Receives the results sent by the SAP server to an RFC client program.
        /// </summary>
        internal static bool ReceiveFunctionResults(uint connectionHandle, RFC_PARAMETER[] importing,
            RFC_PARAMETER[] changing, RFC_TABLE[] tables)
        {
            try
            {
                // With synchronization on, waiting is done by polling: each RfcListen call takes
                // and releases the lock on its own, so other threads can use the library during
                // the sleeps. With the default of 20 ms, a reply that needs about 100 ms is seen
                // after roughly five sleeps.
                if (synchronizationEnabled)
                {
                    bool invalidHandle;
                    while (!CheckForPendingRFCEvent(connectionHandle, out invalidHandle))
                    {
                        if (invalidHandle)
                        {
                            // A closed or invalid handle while waiting is reported as
                            // RFC_INVALID_HANDLE, even when RfcListen returned RFC_CLOSED.
                            throw MakeException("RfcListen failed", RFC_RC.RFC_INVALID_HANDLE);
                        }

                        Thread.Sleep(requestWaitTime);
                    }

                    // The lock is taken again only for the receive itself, after RfcListen has
                    // reported that data is waiting.
                    LockAPI();

                    try
                    {
                        return ReceiveFunctionResultsSynchronous(connectionHandle, importing, changing, tables);
                    }
                    finally
                    {
                        UnlockAPI();
                    }
                }
                else
                {
                    // Without synchronization no listen loop runs, and RfcReceiveEx is called
                    // directly.
                    return ReceiveFunctionResultsSynchronous(connectionHandle, importing, changing, tables);
                }
            }
            catch (Exception exception) when (IsLibraryException(exception))
            {
                throw NewLibraryException(exception);
            }
        }

        #endregion RECEIVE

        #region DEFERRED

        #region Server

        /// <summary>
        /// Expects a pinned pointer to a 24-byte TID followed by a zero byte, as the public
        /// overload builds.
        /// </summary>
        private static unsafe void ConfirmTID(uint connectionHandle, byte* fixedTID)
        {
            LockAPI();

            try
            {
                RFC_RC rc = NativeMethods.RfcConfirmTransID(connectionHandle, fixedTID);
                if (RFC_RC.RFC_OK != rc)
                {
                    throw MakeException("RfcConfirmTransID failed", rc);
                }
            }
            catch (Exception exception) when (IsLibraryException(exception))
            {
                throw NewLibraryException(exception);
            }
            finally
            {
                UnlockAPI();
            }
        }

        /// <summary>
        /// Confirms the execution of a transactional remotely-enabled function module.
        /// </summary>
        internal static unsafe void ConfirmTID(uint connectionHandle, string tid)
        {
            // Pads the TID with spaces to 24 characters and writes exactly the first 24 as ASCII,
            // so longer TIDs are cut. "ABC", for example, becomes "ABC" followed by 21 spaces,
            // then the zero terminator at index 24.
            tid = tid.PadRight(24);

            var fixedTID = new byte[24 + 1];
            Encoding.ASCII.GetBytes(tid, 0, 24, fixedTID, 0);

            fixed (byte* pFixedTID = fixedTID)
            {
                ConfirmTID(connectionHandle, pFixedTID);
            }
        }

        /// <summary>
        /// Performs an asynchronous call (transactional RFC call).
        /// </summary>
        internal static unsafe void CallFunctionTransactional(UInt32 connectionHandle, String functionName,
            RFC_PARAMETER[] exporting, RFC_TABLE[] tables, byte[] tid)
        {
            // auf 24 Byte füllen:
            var fixedTID = new byte[24 + 1];
            // Copies at most 24 bytes. A shorter TID leaves the rest of the buffer as zero bytes
            // rather than spaces: a 10-byte TID fills bytes 0 to 9, and bytes 10 to 24 stay 0.
            Buffer.BlockCopy(tid, 0, fixedTID, 0, tid.Length > 24 ? 24 : tid.Length);

            // The buffer is pinned before the lock is taken and stays pinned until the native call
            // has returned.
            fixed (byte* pFixedTID = fixedTID)
            {
                LockAPI();

                try
                {
                    var rc = NativeMethods.RfcIndirectCallEx(connectionHandle, functionName, exporting, tables, pFixedTID);
                    if (RFC_RC.RFC_OK != rc)
                    {
                        throw MakeException("RfcIndirectCallEx failed", rc);
                    }
                }
                catch (Exception exception) when (IsLibraryException(exception))
                {
                    throw NewLibraryException(exception);
                }
                finally
                {
                    UnlockAPI();
                }
            }
        }

        #endregion Server

        #region DEL transactional RFC system

        /// <summary>
        /// Registeres the required C# callback functions that are necessary for handling transactional calls.
        /// </summary>
        internal static void InstallTransactionControl(
            RFC_ON_CHECK_TID onCheckTID,
            RFC_ON_COMMIT onCommit,
            RFC_ON_ROLLBACK onRollback,
            RFC_ON_CONFIRM_TID onConfirmTID)
        {
            LockAPI();

            try
            {
                NativeMethods.RfcInstallTransactionControl(onCheckTID, onCommit, onRollback, onConfirmTID);
            }
            catch (Exception exception) when (IsLibraryException(exception))
            {
                throw NewLibraryException(exception);
            }
            finally
            {
                UnlockAPI();
            }
        }

        #endregion DEL transactional RFC system

        #endregion DEFERRED

        #region RegisterTypes

        #region Connect

        /// <summary>
        /// Installs the callback that handles all incoming function calls.
        /// </summary>
        internal static void InstallGlobalCallback(RFC_ONCALL onCall)
        {
            LockAPI();

            try
            {
                // Registers onCall under one fixed name, so every incoming call goes through this
                // single delegate. The same rule applies: the caller keeps the delegate alive
                // while the server runs.
                NativeMethods.RfcInstallFunction("%%USER_GLOBAL_SERVER", onCall, String.Empty);
            }
            catch (Exception exception) when (IsLibraryException(exception))
            {
                throw NewLibraryException(exception);
            }
            finally
            {
                UnlockAPI();
            }
        }

        internal static void CancelAllRegisteredServers(String programId,
            String gatewayHostname,
            String gatewayServiceName,
            ref int programsCountTotal,
            ref int programsCountCancelled)
        {
            LockAPI();

            try
            {
                RFC_ERROR_INFO_EX errorInfo = new RFC_ERROR_INFO_EX();
                // The two ref counters are filled by the native call, giving the number of
                // registered programs found and the number cancelled.
                RFC_RC rc = NativeMethods.RfcCancelRegisterServer(programId, gatewayHostname, gatewayServiceName, ref programsCountTotal, ref programsCountCancelled, ref errorInfo);
                if (RFC_RC.RFC_OK != rc)
                {
                    throw MakeException("RfcCancelRegisterServer failed", rc, errorInfo);
                }
            }
            catch (Exception exception) when (IsLibraryException(exception))
            {
                throw NewLibraryException(exception);
            }
            finally
            {
                UnlockAPI();
            }
        }

        #endregion Connect

        #region Receive

        /// <summary>
        /// Returns the function module name of the incoming RFC function module call.
        /// Flag <c>handledByRfcLibrary</c> is set to TRUE if this is a system function module call and has been handled internally.
        /// </summary>
        internal static unsafe string ReceiveFunctionName(UInt32 connectionHandle, out Boolean handledByRfcLibrary, out Boolean invalidHandle)
        {
            // The buffer holds 30 name bytes plus a terminator; only the first 30 bytes are
            // scanned below.
            byte* pFunctionName = stackalloc byte[30 + 1];

            try
            {
                byte* pszFunctionName = pFunctionName;
                RFC_RC rc = NativeMethods.RfcGetNameEx(connectionHandle, pszFunctionName);
                // A name is only read for RFC_OK and RFC_SYSTEM_CALLED. RFC_INVALID_HANDLE and
                // RFC_CLOSED mean the connection is gone and return an empty string; every other
                // code throws.
                if (RFC_RC.RFC_OK == rc || RFC_RC.RFC_SYSTEM_CALLED == rc || RFC_RC.RFC_INVALID_HANDLE == rc || RFC_RC.RFC_CLOSED == rc)
                {
                    handledByRfcLibrary = RFC_RC.RFC_SYSTEM_CALLED == rc;
                    invalidHandle = (RFC_RC.RFC_INVALID_HANDLE == rc || RFC_RC.RFC_CLOSED == rc);

                    if (invalidHandle)
                    {
                        return string.Empty;
                    }

                    // The name ends at the first zero byte, or after 30 bytes if none is found.
                    // "Z_TEST" followed by a zero, for example, gives count 6.
                    int count = 30;
                    for (int i = 0; 30 > i; ++i)
                    {
                        if (0 == pFunctionName[i])
                        {
                            count = i;
                            break;
                        }
                    }

                    return new String((sbyte*)pFunctionName, 0, count, Encoding.ASCII);
                }

                throw MakeException("RfcGetNameEx failed", rc);
            }
            catch (Exception exception) when (IsLibraryException(exception))
            {
                throw NewLibraryException(exception);
            }
        }

        /// <summary>
        /// Get parameters for server-side function module call from SAP server.
        /// </summary>
        internal static void ReceiveFunctionArguments(UInt32 connectionHandle, RFC_PARAMETER[] importing, RFC_TABLE[] tables)
        {
            // Reads the incoming call's import parameters and tables into the given arrays; it
            // must come before SendFunctionResults for the same call.
            LockAPI();

            try
            {
                RFC_RC rc = NativeMethods.RfcGetData(connectionHandle, importing, tables);
                if (RFC_RC.RFC_OK != rc)
                {
                    throw MakeException("RfcGetData failed", rc);
                }
            }
            catch (Exception exception) when (IsLibraryException(exception))
            {
                throw NewLibraryException(exception);
            }
            finally
            {
                UnlockAPI();
            }
        }

        #endregion Receive

        #region Send

        /// <summary>
        /// Send the results of the server-side function module call to the SAP server.
        /// </summary>
        internal static void SendFunctionResults(UInt32 connectionHandle, RFC_PARAMETER[] exporting, RFC_TABLE[] tables)
        {
            LockAPI();

            try
            {
                // Sends the export parameters and tables for the call whose arguments were read
                // with ReceiveFunctionArguments.
                RFC_RC rc = NativeMethods.RfcSendData(connectionHandle, exporting, tables);
                if (RFC_RC.RFC_OK != rc)
                {
                    throw MakeException("RfcSendData failed", rc);
                }
            }
            catch (Exception exception) when (IsLibraryException(exception))
            {
                throw NewLibraryException(exception);
            }
            finally
            {
                UnlockAPI();
            }
        }

        #endregion Send

        #region HelperFunctions

        /// <summary>
        /// Completes an incoming call without processing it: it reads the call with empty arrays,
        /// then sends an empty reply. The read must come first, because the send answers the call
        /// just read.
        /// </summary>
        internal static void IgnoreCall(UInt32 connectionHandle)
        {
            LockAPI();

            try
            {
                RFC_RC rfc_rc = NativeMethods.RfcGetData(connectionHandle, emptyParameters, emptyTables);
                if (RFC_RC.RFC_OK != rfc_rc)
                {
                    throw MakeException("RfcGetData failed", rfc_rc);
                }

                rfc_rc = NativeMethods.RfcSendData(connectionHandle, emptyParameters, emptyTables);
                if (RFC_RC.RFC_OK != rfc_rc)
                {
                    throw MakeException("RfcSendData failed", rfc_rc);
                }
            }
            catch (Exception exception) when (IsLibraryException(exception))
            {
                throw NewLibraryException(exception);
            }
            finally
            {
                UnlockAPI();
            }
        }

        /// <summary>
        /// Builds a buffer of 30 bytes per name but writes the characters of all names one after
        /// another, so zero bytes are left only at the end. For "AB" and "CDE" the result has 60
        /// bytes: ABCDE in bytes 0 to 4, then zeros.
        /// </summary>
        internal static byte[] ConvertNames(String[] names)
        {
            int length = names.Length;
            byte[] result = new byte[30 * length];
            int index = 0;

            for (int i = 0; length > i; ++i)
            {
                char[] chars = names[i].ToCharArray();

                int count = chars.Length;
                // Names over 30 characters are rejected before anything is written.
                if (30 < count)
                {
                    throw new ArgumentOutOfRangeException("names", names[i] + " is longer than 30 characters");
                }

                for (int j = 0; count > j; ++j)
                {
                    // Each char is cast to a byte, which keeps only its low 8 bits.
                    result[index++] = (byte)chars[j];
                }
            }

            return result;
        }

        #endregion HelperFunctions

        #region ConvertMemory

        /// <summary>
        /// Allocates memory owned by the native library; it must be released with DestroyString,
        /// not with Marshal functions.
        /// </summary>
        private static IntPtr AllocateString(int size)
        {
            LockAPI();

            try
            {
                return NativeMethods.RfcAllocString((uint)size);
            }
            catch (Exception exception) when (IsLibraryException(exception))
            {
                throw NewLibraryException(exception);
            }
            finally
            {
                UnlockAPI();
            }
        }

        internal static IntPtr CreateString(MemoryStream stream)
        {
            // Copies exactly stream.Length bytes from the start of the stream's internal buffer,
            // whatever the current position is.
            int size = (int)stream.Length;
            var pString = AllocateString(size);
            try
            {
                Marshal.Copy(stream.GetBuffer(), 0, pString, size);
            }
            catch
            {
                // If the copy fails, the native memory just allocated is released before the
                // exception is rethrown.
                DestroyString(ref pString);
                throw;
            }

            return pString;
        }

        internal static unsafe IntPtr CreateString(String value)
        {
            int count = value.Length;
            // Allocates the largest byte count the encoding reports for this many characters, so
            // the encoded text always fits. Bytes past the encoded length are not written by this
            // code.
            int maxByteCount = Utf8NoPreamble.Instance.GetMaxByteCount(count);
            var pString = AllocateString(maxByteCount);
            try
            {
                fixed (char* pValue = value)
                {
                    Utf8NoPreamble.Instance.GetBytes(pValue, count, (byte*)pString.ToPointer(), maxByteCount);
                }
            }
            catch
            {
                DestroyString(ref pString);
                throw;
            }

            return pString;
        }

        /// <summary>
        /// A zero pointer is skipped, and the caller's pointer is set to zero after freeing, so a
        /// second call does nothing.
        /// </summary>
        internal static void DestroyString(ref IntPtr stringAddress)
        {
            if (IntPtr.Zero == stringAddress)
            {
                return;
            }

            LockAPI();

            try
            {
                NativeMethods.RfcFreeString(stringAddress);
            }
            catch (Exception exception) when (IsLibraryException(exception))
            {
                throw NewLibraryException(exception);
            }
            finally
            {
                UnlockAPI();
            }

            stringAddress = IntPtr.Zero;
        }

        /// <summary>
        /// RfcResizeXString changes the native buffer of the XString in place; it is used both to
        /// allocate and, with size 0, to release.
        /// </summary>
        private static void ResizeXString(ref RFC_XSTRING xstring, int size)
        {
            LockAPI();

            try
            {
                NativeMethods.RfcResizeXString(ref xstring, size);
            }
            catch (Exception exception) when (IsLibraryException(exception))
            {
                throw NewLibraryException(exception);
            }
            finally
            {
                UnlockAPI();
            }
        }

        internal static RFC_XSTRING CreateXString(byte[] value)
        {
            int size = value.Length;
            RFC_XSTRING s = new RFC_XSTRING();

            // An empty array skips the native call and returns a default XString whose content
            // pointer is zero.
            if (0 < size)
            {
                ResizeXString(ref s, size);
                Marshal.Copy(value, 0, s.content, size);
            }

            return s;
        }

        internal static void DestroyXString(ref RFC_XSTRING xstring)
        {
            if (IntPtr.Zero == xstring.content)
            {
                return;
            }

            // Resizing to zero releases the native content; the pointer is then cleared so
            // DestroyXString can be called repeatedly.
            ResizeXString(ref xstring, 0);
            xstring.content = IntPtr.Zero;
        }

        /// <summary>
        /// Creates a native internal table with the given row width and appends rowsCount rows read
        /// one after another from valueAddress.
        /// </summary>
        internal static unsafe IntPtr CreateTable(byte* nameAddress, int rowSize, int rowsCount, ref byte* valueAddress)
        {
            LockAPI();

            try
            {
                uint size = (uint)rowSize;
                // A zero table handle means creation failed, with details taken from the library's
                // last error.
                var pTable = NativeMethods.ItCreate(nameAddress, size, (uint)rowsCount, 0);

                if (IntPtr.Zero == pTable)
                {
                    throw MakeException("ItCreate failed");
                }

                for (int i = 0; rowsCount > i; ++i)
                {
                    int rc = NativeMethods.ItAppendRow(pTable, valueAddress, size);
                    if (0 != rc)
                    {
                        throw MakeException("ItAppendRow failed at row number " + i);
                    }

                    // The caller's pointer is advanced past every appended row: with rowSize 10
                    // and 3 rows it moves 30 bytes. This leaves it at the next data block for
                    // further use.
                    valueAddress += rowSize;
                }

                return pTable;
            }
            catch (Exception exception) when (IsLibraryException(exception))
            {
                throw NewLibraryException(exception);
            }
            finally
            {
                UnlockAPI();
            }
        }

        /// <summary>
        /// A zero handle is skipped, and the handle is cleared after ItDelete, so deleting twice is
        /// harmless.
        /// </summary>
        internal static void DestroyTable(ref IntPtr table)
        {
            if (table == IntPtr.Zero)
            {
                return;
            }

            LockAPI();

            try
            {
                NativeMethods.ItDelete(table);
            }
            catch (Exception exception) when (IsLibraryException(exception))
            {
                throw NewLibraryException(exception);
            }
            finally
            {
                UnlockAPI();
            }

            table = IntPtr.Zero;
        }

        internal static uint DetermineRowsCount(IntPtr tableHandle)
        {
            LockAPI();

            try
            {
                // Returns the current row count of the native table as reported by ItFill.
                return NativeMethods.ItFill(tableHandle);
            }
            catch (Exception exception) when (IsLibraryException(exception))
            {
                throw NewLibraryException(exception);
            }
            finally
            {
                UnlockAPI();
            }
        }

        internal static unsafe void CopyRows(IntPtr apiTable, uint rowsCount, RFCTable rfcTable, SAPEncodingInfo encodingInfo)
        {
            // The row collection is sized before the early return, so a table with no rows still
            // ends up with an empty, reset row list.
            rfcTable.Rows.Reset((int)rowsCount);

            if (0 == rowsCount)
            {
                return;
            }

            LockAPI();

            try
            {
                uint rowSize = (uint)rfcTable.Columns.RowLength;
                // One pinned buffer of the table's row length is reused for every row. Pinning
                // keeps its address fixed while native code writes into it and the reader reads
                // from it.
                var pinnedBuffer = GCHandle.Alloc(new byte[rowSize], GCHandleType.Pinned);
                try
                {
                    byte* buffer = (byte*)pinnedBuffer.AddrOfPinnedObject().ToPointer();
                    // The reader is created once and pointed at the buffer again before each row
                    // is read.
                    var rdr = RfcReader.Create(buffer, encodingInfo);
                    // RFC Rows start at index 1, therefore <=
                    for (uint i = 1; rowsCount >= i; ++i)
                    {
                        // The native side copies row i, starting at 1, into the buffer. A non-zero
                        // result aborts the copy, and the rows read so far stay in rfcTable.
                        int rc = NativeMethods.ItCopyRow(apiTable, i, buffer, rowSize);
                        if (0 != rc)
                        {
                            throw MakeException("ItCopyRow failed at row number " + i);
                        }

                        rdr.Buffer = buffer;
                        // RFC Rows are indexed from zero
                        rfcTable.ReadRow(rdr, (int)(i - 1));
                    }
                }
                finally
                {
                    pinnedBuffer.Free();
                }
            }
            catch (Exception exception) when (IsLibraryException(exception))
            {
                throw NewLibraryException(exception);
            }
            finally
            {
                UnlockAPI();
            }
        }

        /// <summary>
        /// Makes a native table that held oldCount rows match newCount rows laid out from
        /// valueAddress: surplus rows are deleted, the rows both counts share are overwritten, and
        /// missing rows are appended.
        /// </summary>
        internal static unsafe void MergeRows(IntPtr table, uint size, uint newCount, uint oldCount, ref byte* valueAddress)
        {
            LockAPI();

            try
            {
                // Deletes from the end downwards so the row numbers still to delete stay valid.
                // With oldCount 5 and newCount 3, rows 5 and 4 are deleted.
                for (uint index = oldCount; newCount < index; --index)
                {
                    int rc = NativeMethods.ItDeleteRow(table, index);
                    if (0 != rc)
                    {
                        // A positive code is reported as a row that does not exist; any other
                        // non-zero code is reported as another error.
                        throw MakeException(
                            string.Format(CultureInfo.InvariantCulture, "ItDeleteRow failed at row number {0}: {1} ({2})", index, rc, 0 < rc ? "row does not exist" : "other error"));
                    }
                }

                int rowSize = (int)size;
                // Only the rows present in both counts are updated in place. Old 5 and new 3
                // update rows 1 to 3; old 2 and new 4 update rows 1 and 2.
                uint minCount = newCount < oldCount ? newCount : oldCount;
                for (uint j = 1; minCount >= j; ++j)
                {
                    int rc = NativeMethods.ItUpdateRow(table, j, valueAddress, size);
                    if (0 != rc)
                    {
                        throw MakeException(
                            string.Format(CultureInfo.InvariantCulture, "ItUpdateRow failed at row number {0}: {1}", j, rc));
                    }

                    valueAddress += rowSize;
                }

                // Appends the rows beyond the old count. Old 2 and new 4 append rows 3 and 4, and
                // when newCount is not above oldCount the loop does not run.
                for (uint index = oldCount + 1; newCount >= index; ++index)
                {
                    int rc = NativeMethods.ItAppendRow(table, valueAddress, size);
                    if (0 != rc)
                    {
                        throw MakeException(
                            string.Format(CultureInfo.InvariantCulture, "ItAppendRow failed at row number {0}: {1}", index, rc));
                    }

                    // valueAddress advances once per updated or appended row, so it ends newCount
                    // rows past where it started.
                    valueAddress += rowSize;
                }
            }
            catch (Exception exception) when (IsLibraryException(exception))
            {
                throw NewLibraryException(exception);
            }
            finally
            {
                UnlockAPI();
            }
        }

        #endregion ConvertMemory

        #region ResetSetDir

        internal static void ResetTraceDirectory(String path)
        {
            // A null or empty path is sent as the literal "off".
            if (string.IsNullOrEmpty(path))
            {
                path = "off";
            }

            LockAPI();

            try
            {
                NativeMethods.RfcResetTraceDir(path);
            }
            catch (Exception exception) when (IsLibraryException(exception))
            {
                throw NewLibraryException(exception);
            }
            finally
            {
                UnlockAPI();
            }
        }

        #endregion ResetSetDir

        #endregion RegisterTypes

        #region Exceptions

        /// <summary>
        /// Maps a native error group to an exception type. The message is the caller's text with
        /// the group name in parentheses, then the key, the message or both. A communication error,
        /// for example, gives "X failed(RFC_ERROR_COMMUNICATION) " followed by the native message.
        /// </summary>
        private static ERPException MakeException(String message, RFC_ERROR_INFO_EX errorInfo)
        {
            message = message + "(" + errorInfo.group.ToString() + ") ";
            switch (errorInfo.group)
            {
                case RFC_ERROR_GROUP.RFC_ERROR_APPLICATION_EXCEPTION:
                    message += errorInfo.key;
                    return new ABAPProgramException(message, errorInfo.key);
                case RFC_ERROR_GROUP.RFC_ERROR_COMMUNICATION:
                case RFC_ERROR_GROUP.RFC_ERROR_PROTOCOL:
                    message += errorInfo.message;
                    return new CommunicationException(message);
                case RFC_ERROR_GROUP.RFC_ERROR_LOGON_FAILURE:
                    message += errorInfo.message;
                    return new LogonException(message);
                case RFC_ERROR_GROUP.RFC_ERROR_PROGRAM:
                    message += errorInfo.key;
                    message += " - " + errorInfo.message;
                    return new ABAPRuntimeException(message, errorInfo.key, errorInfo.message);
            }

            // Groups not listed above produce a plain ERPException that carries the native
            // message.
            message += errorInfo.message;

            return new ERPException(message);
        }

        private static RFC_ERROR_INFO_EX GetLastError()
        {
            RFC_ERROR_INFO_EX result = new RFC_ERROR_INFO_EX();
            // When RfcLastErrorEx returns 1, a blank error record is used instead of whatever it
            // wrote, so the exception carries empty key and message fields.
            if (1 == NativeMethods.RfcLastErrorEx(ref result))
            {
                return new RFC_ERROR_INFO_EX();
            }

            return result;
        }

        // Not for external use, since it may or may not return an SAP-specific Exception
        private static ERPException MakeException(String message)
        {
            return MakeException(message, GetLastError());
        }

        /// <summary>
        /// Sorts by return code first and falls back to the error group only for codes not listed
        /// here. Codes that reach the fallback carry both parts in the text, as in "X
        /// failed(RFC_CLOSED) (group) message".
        /// </summary>
        private static ERPException MakeException(String message, RFC_RC rc, RFC_ERROR_INFO_EX errorInfo)
        {
            String messageExt = message + "(" + rc.ToString() + ") ";
            switch (rc)
            {
                case RFC_RC.RFC_EXCEPTION:
                    messageExt += errorInfo.key;
                    return new ABAPProgramException(messageExt, errorInfo.key);
                case RFC_RC.RFC_SYS_EXCEPTION:
                    messageExt += errorInfo.key;
                    messageExt += " - " + errorInfo.message;
                    return new ABAPRuntimeException(messageExt, errorInfo.key, errorInfo.message);
                case RFC_RC.RFC_VERSION_MISMATCH:
                case RFC_RC.RFC_CONVERSION:
                case RFC_RC.RFC_INVALID_PROTOCOL:
                case RFC_RC.RFC_TIMEOUT:
                    messageExt += errorInfo.message;
                    return new CommunicationException(messageExt);
                case RFC_RC.RFC_NOT_FOUND:
                case RFC_RC.RFC_INVALID_PARAMETER:
                    messageExt += errorInfo.message;
                    return new InvalidParameterException(messageExt);
                default:
                    return MakeException(messageExt, errorInfo);
            }
        }

        /// <summary>
        /// The overload used after most failed native calls: it fetches the last error and then
        /// maps by return code.
        /// </summary>
        private static ERPException MakeException(String message, RFC_RC rc)
        {
            return MakeException(message, rc, GetLastError());
        }

        #endregion Exceptions

        #region SnC

        /// <summary>
        /// Raises an exception in the ABAP caller of the function currently being served, using the
        /// text given. It is ignored silently when the connection is already closed or the handle
        /// is invalid.
        /// </summary>
        internal static void RaiseAbapProgramException(uint connectionHandle, String message)
        {
            LockAPI();

            try
            {
                RFC_RC rc = NativeMethods.RfcRaise(connectionHandle, message);

                switch (rc)
                {
                    case RFC_RC.RFC_OK:
                    case RFC_RC.RFC_CLOSED:
                    case RFC_RC.RFC_INVALID_HANDLE:
                        // If the connection is already closed or the handle is invalid,
                        // we can't raise a new exception - nothing to do here
                        return;
                }

                throw MakeException("RfcRaise failed", rc);
            }
            catch (Exception exception) when (IsLibraryException(exception))
            {
                throw NewLibraryException(exception);
            }
            finally
            {
                UnlockAPI();
            }
        }

        #endregion SnC
    }
}
