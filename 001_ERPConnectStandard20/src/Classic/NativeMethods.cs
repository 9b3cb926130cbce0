/*
 * Declares bindings to the native RFC library librfc32, two kernel32 helpers, and the fixed-layout
 * attributes struct that one binding fills. No call does any work in managed code, so callers must
 * check arguments, keep each byte* buffer fixed, and read each RFC_RC or integer result
 * themselves. RfcOpenEx and RfcAcceptExt return a uint of the same type as the handle argument of
 * the connection functions. ItCreate returns an IntPtr of the same type as the itab argument of
 * the other It* functions. Strings are marshaled as ANSI, and bindings marked BestFitMapping=false
 * with ThrowOnUnmappableChar=true throw ArgumentException on characters the ANSI code page cannot
 * hold instead of swapping in look-alikes.
 */
using System;
using System.Runtime.InteropServices;

namespace ERPConnect.Classic
{
#pragma warning disable CA1401 // P-Invokes should not be visible

    /// <summary>
    /// Every member is a static extern declaration with no managed body. A wrong attribute or
    /// parameter type here breaks the call at run time, not at compile time, so each signature must
    /// match the native prototype shown in the comment beside it.
    /// </summary>
    internal static class NativeMethods
    {
        #region General

        /// <summary>
        /// The binding sets neither CharSet nor ExactSpelling, so it resolves to the ANSI entry
        /// point. The result counts bytes up to, but not including, the first null byte at
        /// lpString.
        /// </summary>
        [DllImport("kernel32.dll")]
        internal static extern int lstrlen(IntPtr lpString);

        /// <summary>
        /// Writes zero to length bytes starting at destination. Nothing checks length against the
        /// real buffer size, so the caller must pass a length that fits the allocation.
        /// </summary>
        [DllImport("kernel32.dll")]
        internal static extern void RtlZeroMemory(IntPtr destination, uint length);

        #endregion

        #region Error handling

        //RFC_RC SAP_API RfcRaise (unsigned handle, const SAP_UC * exception);
        [DllImport("librfc32", BestFitMapping = false, ThrowOnUnmappableChar =true)]
        [return: MarshalAs(UnmanagedType.U4)]
        internal static extern RFC_RC RfcRaise(
            [In, MarshalAs(UnmanagedType.U4)] uint handle,
            [In, MarshalAs(UnmanagedType.LPStr)] string exception);


        //RFC_RC SAP_API RfcLastErrorEx (RFC_ERROR_INFO_EX* errorInfo);
        [DllImport("librfc32")]
        [return: MarshalAs(UnmanagedType.I4)]
        internal static extern int RfcLastErrorEx(
            [In, Out, MarshalAs(UnmanagedType.Struct)] ref RFC_ERROR_INFO_EX errorInfo);

        //RFC_RC SAP_API RfcAbort (unsigned handle, const SAP_UC * exception);
        [DllImport("librfc32", BestFitMapping = false, ThrowOnUnmappableChar =true)]
        [return: MarshalAs(UnmanagedType.U4)]
        internal static extern RFC_RC RfcAbort(
            [In, MarshalAs(UnmanagedType.U4)] uint handle,
            [In, MarshalAs(UnmanagedType.LPStr)] string exception);

        #endregion

        #region RFC Library

        /// <summary>
        /// The binding declares no return value and no out parameter, so it can report no failure
        /// to the caller.
        /// </summary>
        [DllImport("librfc32")]
        internal static extern void RfcInit();

        //void SAP_API RfcGetPatchLevel (int *pSapRelease, int *pPatchLevel, int *pPatchNumber);
        [DllImport("librfc32")]
        internal static extern void RfcGetPatchLevel(
            [In, Out, MarshalAs(UnmanagedType.I4)] ref int pSapRelease,
            [In, Out, MarshalAs(UnmanagedType.I4)] ref int pPatchLevel,
            [In, Out, MarshalAs(UnmanagedType.I4)] ref int pPatchNumber);
        //RFC_RC SAP_API RfcResetTraceDir (const SAP_UC *new_trace_directory);
        [DllImport("librfc32", BestFitMapping = false, ThrowOnUnmappableChar =true)]
        [return: MarshalAs(UnmanagedType.U4)]
        internal static extern RFC_RC RfcResetTraceDir(
            [In, MarshalAs(UnmanagedType.LPStr)] string newTraceDirectory);

        /// <param name="pnameList">comma-separated list of program names</param>
        [DllImport("librfc32", BestFitMapping = false, ThrowOnUnmappableChar =true)]
        [return: MarshalAs(UnmanagedType.U4)]
        internal static extern RFC_RC RfcAllowStartProgram([In, MarshalAs(UnmanagedType.LPStr)] string pnameList);

        //RFC_RC SAP_API RfcGuiPrepare(RFC_HANDLE               handle,
        //             RFC_INT32,                               /* remote_gui  */
        //             RFC_INT32,                               /* debug       */
        //             RFC_INT32,                               /* sapgui      */
        //             ConstString,                             /* register    */
        //             ConstByte       start_param, int param_length, bool  has_ancodepage,  
        //             RFC_ERROR_INFO* errorInfo                /* OUT         */
        //             );
        [DllImport("librfc32", BestFitMapping = false, ThrowOnUnmappableChar =true)]
        [return: MarshalAs(UnmanagedType.U4)]
        internal static extern unsafe RFC_RC RfcGuiPrepare(
            [In, MarshalAs(UnmanagedType.U4)] uint handle,
            [In, MarshalAs(UnmanagedType.I4)] int remoteGUI,
            [In, MarshalAs(UnmanagedType.I4)] int debug,
            [In, MarshalAs(UnmanagedType.I4)] int sapgui,
            [In, MarshalAs(UnmanagedType.LPStr)] string registerInfo,
            [In] byte* startParam,
            [In, MarshalAs(UnmanagedType.I4)] int paramLength,
            [In, MarshalAs(UnmanagedType.U1)] bool hasAnCodePage,
            [In, Out, MarshalAs(UnmanagedType.Struct)] ref RFC_ERROR_INFO_EX errorInfo);

        //RFC_RC SAP_API RfcSetCodePage (RFC_HANDLE handle, const SAP_UC *codepage);
        [DllImport("librfc32", BestFitMapping = false, ThrowOnUnmappableChar =true)]
        [return: MarshalAs(UnmanagedType.U4)]
        internal static extern RFC_RC RfcSetCodePage(
            [In, MarshalAs(UnmanagedType.U4)] uint handle,
            [In, MarshalAs(UnmanagedType.LPStr)] string codepage);

        /// <summary>
        /// This overload skips string conversion entirely: the caller's bytes reach the native side
        /// unchanged. It therefore needs none of the ANSI mapping attributes that the string
        /// overload above carries.
        /// </summary>
        [DllImport("librfc32")]
        [return: MarshalAs(UnmanagedType.U4)]
        internal static extern unsafe RFC_RC RfcSetCodePage(
            [In, MarshalAs(UnmanagedType.U4)] uint handle,
            [In] byte* codepage);

        /// <summary>
        /// The struct is passed by reference in both directions, so the marshaler copies the native
        /// field contents back into the caller's RFC_ATTRIBUTES after the call. Unlike most
        /// bindings here, the result comes back as a plain int rather than RFC_RC.
        /// </summary>
        [DllImport("librfc32")]
        [return: MarshalAs(UnmanagedType.I4)]
        internal static extern int RfcGetAttributes(
            [In, MarshalAs(UnmanagedType.U4)] uint handle,
            [In, Out, MarshalAs(UnmanagedType.Struct)] ref RFC_ATTRIBUTES rfcAttributes);

        #endregion

        #region Server

        /// <summary>
        /// The handle is marshaled as a 32-bit unsigned value, matching the uint returned by
        /// RfcOpenEx and RfcAcceptExt.
        /// </summary>
        [DllImport("librfc32")]
        [return: MarshalAs(UnmanagedType.U4)]
        internal static extern RFC_RC RfcListen(
            [In, MarshalAs(UnmanagedType.U4)] uint handle);

        /// <summary>
        /// The binding has no return value, so a failed close cannot be seen through it.
        /// </summary>
        [DllImport("librfc32")]
        internal static extern void RfcClose(
            [In, MarshalAs(UnmanagedType.U4)] uint handle);

        /// <summary>
        /// The result is the handle itself, not an RFC_RC. errorInfo is passed by reference both
        /// ways, so whatever the native side writes into it reaches the caller's struct once the
        /// call returns.
        /// </summary>
        [DllImport("librfc32", BestFitMapping = false, ThrowOnUnmappableChar =true)]
        [return: MarshalAs(UnmanagedType.U4)]
        internal static extern uint RfcOpenEx(        
            [In, MarshalAs(UnmanagedType.LPStr)] string connectParam, 
            [In, Out, MarshalAs(UnmanagedType.Struct)] ref RFC_ERROR_INFO_EX errorInfo);

        //RFC_RC SAP_API RfcGetTicket     (RFC_HANDLE   handle,
        //   RFC_BYTE      ticket[32]);            /* OUT */
        [DllImport("librfc32")]
        [return: MarshalAs(UnmanagedType.U4)]
        internal static extern unsafe RFC_RC RfcGetTicket(
            [In, MarshalAs(UnmanagedType.U4)] uint handle,
            [In] byte* ticket);


        //RFC_RC SAP_API RfcCallEx 
        //(RFC_HANDLE                  handle,
        //RFC_FUNCTIONNAME            *functionName,
        //RFC_PARAMETER               *exportingP,
        //RFC_PARAMETER              **changingPP,
        //RFC_TABLE                  **tablesPP);
        [DllImport("librfc32", BestFitMapping = false, ThrowOnUnmappableChar =true)]
        [return: MarshalAs(UnmanagedType.U4)]
        internal static extern unsafe RFC_RC RfcCallEx(
            [In, MarshalAs(UnmanagedType.U4)] uint handle,
            [In] byte* function,
            [In, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.Struct)] RFC_PARAMETER[] exporting,
            [In, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.Struct)] RFC_PARAMETER[] changing,
            [In, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.Struct)] RFC_TABLE[] tables);


        /// <summary>
        /// An LPArray argument passes only the address of the first element, with no length, so the
        /// native side cannot learn an array's size from this call. exception comes back as a raw
        /// pointer that the marshaler neither converts nor frees, so the caller must read it, for
        /// example with lstrlen.
        /// </summary>
        [DllImport("librfc32")]
        [return: MarshalAs(UnmanagedType.U4)]
        internal static extern RFC_RC RfcReceiveEx(
            [In, MarshalAs(UnmanagedType.U4)] uint handle,
            [In, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.Struct)] RFC_PARAMETER[] importing,
            [In, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.Struct)] RFC_PARAMETER[] changing,
            [In, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.Struct)] RFC_TABLE[] tables,
            out IntPtr exception);
        /// <summary>
        /// The function name is converted to ANSI and can throw on unmappable characters. tid is a
        /// raw pointer, so its buffer must stay fixed for the whole call.
        /// </summary>
        [DllImport("librfc32", BestFitMapping = false, ThrowOnUnmappableChar =true)]
        [return: MarshalAs(UnmanagedType.U4)]
        internal static extern unsafe RFC_RC RfcIndirectCallEx(
            [In, MarshalAs(UnmanagedType.U4)] uint handle,
            [In, MarshalAs(UnmanagedType.LPStr)] string function,
            [In, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.Struct)] RFC_PARAMETER[] exporting,
            [In, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.Struct)] RFC_TABLE[] tables,
            [In] byte* tid);


        //RFC_RC SAP_API RfcConfirmTransID (RFC_HANDLE   handle,
        //    RFC_BYTE    tid[RFC_TID_LN])                  /*  IN  */
        [DllImport("librfc32")]
        [return: MarshalAs(UnmanagedType.U4)]
        internal static extern unsafe RFC_RC RfcConfirmTransID(
            [In, MarshalAs(UnmanagedType.U4)] uint handle,
            [In] byte* tid);

        //void   SAP_API RfcInstallFunction (ConstString func_name, RFC_ONCALL FuncPtr, ConstString docu);
        [DllImport("librfc32", BestFitMapping = false, ThrowOnUnmappableChar =true)]
        internal static extern void RfcInstallFunction(
            [In, MarshalAs(UnmanagedType.LPStr)] string functionName,
            [In, MarshalAs(UnmanagedType.FunctionPtr)] RFCAPI.RFC_ONCALL onCall,
            [In, MarshalAs(UnmanagedType.LPStr)] string docu);

        //void SAP_API RfcInstallTransactionControl(RFC_ON_CHECK_TID OnCheckTid, RFC_ON_COMMIT OnCommit, RFC_ON_ROLLBACK OnRollback, RFC_ON_CONFIRM_TID OnConfirmTid);
        [DllImport("librfc32")]
        internal static extern void RfcInstallTransactionControl(
            [In, MarshalAs(UnmanagedType.FunctionPtr)] RFCAPI.RFC_ON_CHECK_TID onCheckTid,
            [In, MarshalAs(UnmanagedType.FunctionPtr)] RFCAPI.RFC_ON_COMMIT onCommit,
            [In, MarshalAs(UnmanagedType.FunctionPtr)] RFCAPI.RFC_ON_ROLLBACK onRollback,
            [In, MarshalAs(UnmanagedType.FunctionPtr)] RFCAPI.RFC_ON_CONFIRM_TID onConfirmTid);


        //RfcCancelRegisterServer
        [DllImport("librfc32", BestFitMapping = false, ThrowOnUnmappableChar =true)]
        [return: MarshalAs(UnmanagedType.U4)]
        internal static extern RFC_RC RfcCancelRegisterServer(
            [In, MarshalAs(UnmanagedType.LPStr)] string tpid,
            [In, MarshalAs(UnmanagedType.LPStr)] string gwhost,
            [In, MarshalAs(UnmanagedType.LPStr)] string gwserv,
            [In, Out, MarshalAs(UnmanagedType.I4)] ref int ntotal,
            [In, Out, MarshalAs(UnmanagedType.I4)] ref int ncancel,
            [In, Out, MarshalAs(UnmanagedType.Struct)] ref RFC_ERROR_INFO_EX errorInfo);


        //RFC_RC	SAP_API RfcGetData
        [DllImport("librfc32")]
        [return: MarshalAs(UnmanagedType.U4)]
        internal static extern RFC_RC RfcGetData(
            [In, MarshalAs(UnmanagedType.U4)] uint handle,
            [In, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.Struct)] RFC_PARAMETER[] parameters,
            [In, Out, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.Struct)]RFC_TABLE[] tables);

        //RFC_RC	SAP_API RfcSendData
        [DllImport("librfc32")]
        [return: MarshalAs(UnmanagedType.U4)]
        internal static extern RFC_RC RfcSendData(
            [In, MarshalAs(UnmanagedType.U4)] uint handle,
            [In, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.Struct)] RFC_PARAMETER[] parameters,
            [In, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.Struct)] RFC_TABLE[] tables);

        /// <summary>
        /// Like RfcOpenEx, this returns the handle value directly rather than a status code. The
        /// command line is marshaled as an ANSI string.
        /// </summary>
        [DllImport("librfc32", BestFitMapping = false, ThrowOnUnmappableChar =true)]
        [return: MarshalAs(UnmanagedType.U4)]
        internal static extern uint RfcAcceptExt(
            [In, MarshalAs(UnmanagedType.LPStr)] string commandLine);

        /// <summary>
        /// Takes one 32-bit unsigned handle and returns the status as RFC_RC, like RfcListen.
        /// </summary>
        [DllImport("librfc32")]
        [return: MarshalAs(UnmanagedType.U4)]
        internal static extern RFC_RC RfcDispatch(
            [In, MarshalAs(UnmanagedType.U4)] uint handle);

        /// <summary>
        /// functionName is [In, Out] and receives data from the native side, but no buffer length
        /// goes with it. The caller must allocate a buffer large enough for whatever is written and
        /// keep it fixed during the call.
        /// </summary>
        [DllImport("librfc32")]
        [return: MarshalAs(UnmanagedType.U4)]
        internal static extern unsafe RFC_RC RfcGetNameEx(
            [In, MarshalAs(UnmanagedType.U4)] uint handle,
            [In, Out] byte* functionName);

        #endregion

        #region Memory Management

        //SAP_UC* RfcAllocString(unsigned int size);
        [DllImport("librfc32")]
        internal static extern IntPtr RfcAllocString(
            [In, MarshalAs(UnmanagedType.U4)] uint size);

        //void RfcFreeString(SAP_UC* rfcString);
        [DllImport("librfc32")]
        internal static extern void RfcFreeString(
            [In, MarshalAs(UnmanagedType.SysUInt)] IntPtr rfcString);

        //RFC_RC SAP_API RfcResizeXString(RFC_XSTRING* xstring, unsigned length);
        [DllImport("librfc32")]
        [return: MarshalAs(UnmanagedType.U4)]
        internal static extern RFC_RC RfcResizeXString(
            [In, Out, MarshalAs(UnmanagedType.Struct)] ref RFC_XSTRING xstring,
            [In, MarshalAs(UnmanagedType.I4)] int length);


        /// <summary>
        /// LPArray passes only the address of the first element, so entries is the only count that
        /// goes with elements. pTypeHandle is out-only, so its value before the call is ignored.
        /// </summary>
        [DllImport("librfc32", BestFitMapping = false, ThrowOnUnmappableChar =true)]
        [return: MarshalAs(UnmanagedType.U4)]
        internal static extern RFC_RC RfcInstallStructure(
            [In, MarshalAs(UnmanagedType.SysUInt)] IntPtr name, //pointer to a unicode (utf-16) string!
            [In, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.Struct)] RFC_TYPE_ELEMENT[] elements,
            [In, MarshalAs(UnmanagedType.U4)] uint entries,
            [MarshalAs(UnmanagedType.U4)] out uint pTypeHandle);

        #endregion

        #region Internal Tables

        /// <summary>
        /// itab is marshaled as a pointer-sized unsigned value, the same width as the IntPtr that
        /// ItCreate returns.
        /// </summary>
        [DllImport("librfc32")]
        [return: MarshalAs(UnmanagedType.U4)]
        internal static extern uint ItFill(
            [In, MarshalAs(UnmanagedType.SysUInt)] IntPtr itab);

        /// <summary>
        /// name is a raw byte pointer rather than a marshaled string, so the caller supplies its
        /// bytes and its terminator. leng, occu and memo go through as 32-bit unsigned values
        /// without any checks.
        /// </summary>
        [DllImport("librfc32", BestFitMapping = false, ThrowOnUnmappableChar =true)]
        internal static extern unsafe IntPtr ItCreate(
            [In] byte* name,
            [In, MarshalAs(UnmanagedType.U4)] uint leng,
            [In, MarshalAs(UnmanagedType.U4)] uint occu,
            [In, MarshalAs(UnmanagedType.U4)] uint memo);

        /// <summary>
        /// Takes the same pointer-sized itab as ItFill and returns a signed int rather than RFC_RC.
        /// </summary>
        [DllImport("librfc32")]
        [return: MarshalAs(UnmanagedType.I4)]
        internal static extern int ItDelete(
            [In, MarshalAs(UnmanagedType.SysUInt)] IntPtr itab);

        /// <summary>
        /// dest and len describe a buffer that the caller owns. The marshaler never compares len
        /// with the buffer's real size, so len must not exceed the bytes actually available at
        /// dest.
        /// </summary>
        [DllImport("librfc32")]
        [return: MarshalAs(UnmanagedType.I4)]
        internal static extern unsafe int ItCopyRow(
            [In, MarshalAs(UnmanagedType.SysUInt)] IntPtr itab,
            [In, MarshalAs(UnmanagedType.U4)] uint line,
            [In] byte* dest,
            [In, MarshalAs(UnmanagedType.U4)] uint len);

        /// <summary>
        /// src points to len bytes that the native side reads. The caller must keep that memory
        /// fixed and at least len bytes long until the call returns.
        /// </summary>
        [DllImport("librfc32")]
        [return: MarshalAs(UnmanagedType.I4)]
        internal static extern unsafe int ItAppendRow(
            [In, MarshalAs(UnmanagedType.SysUInt)] IntPtr itab,
            [In] byte* src,
            [In, MarshalAs(UnmanagedType.U4)] uint len);

        /// <summary>
        /// This combines the row index of ItCopyRow with the source-buffer rules of ItAppendRow:
        /// line selects a row, and src with len describe caller memory that must stay fixed and
        /// hold len bytes.
        /// </summary>
        [DllImport("librfc32")]
        [return: MarshalAs(UnmanagedType.I4)]
        internal static extern unsafe int ItUpdateRow(
            [In, MarshalAs(UnmanagedType.SysUInt)] IntPtr itab,
            [In, MarshalAs(UnmanagedType.U4)] uint line,
            [In] byte* src,
            [In, MarshalAs(UnmanagedType.U4)] uint len);

        /// <summary>
        /// Takes only the table and a 32-bit unsigned row index. No buffer is involved, so nothing
        /// needs to be kept fixed here.
        /// </summary>
        [DllImport("librfc32")]
        [return: MarshalAs(UnmanagedType.I4)]
        internal static extern int ItDeleteRow(
            [In, MarshalAs(UnmanagedType.SysUInt)] IntPtr itab,
            [In, MarshalAs(UnmanagedType.U4)] uint line);

        #endregion
    }

    /// <summary>
    /// No StructLayout attribute is given, so the struct uses the defaults: sequential layout and
    /// ANSI characters. Each ByValTStr field is an inline block of SizeConst bytes with single-byte
    /// alignment, so the blocks sum to 554 bytes in declaration order. Reordering fields or
    /// changing any SizeConst shifts every later field against the native layout.
    /// </summary>
    internal struct RFC_ATTRIBUTES
    {
        /// <summary>
        /// SizeConst is the full width of the inline character block, including space for a
        /// terminator. For example, dest occupies bytes 0 through 64, and own_host starts at byte
        /// 65.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
        internal string dest;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 101)]
        internal string own_host;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 101)]
        internal string partner_host;
        /// <summary>
        /// A three-byte block. Reading stops at the first null byte within it, so shorter values
        /// come back as shorter strings.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 3)]
        internal string systnr;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 9)]
        internal string sysid;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 4)]
        internal string client;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
        internal string user;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2)]
        internal string language;
        /// <summary>
        /// One of several one-byte blocks. Each still takes exactly one byte in the layout, so
        /// changing its width moves every field after it.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1)]
        internal string trace;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 3)]
        internal string ISO_language;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 5)]
        internal string own_codepage;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 5)]
        internal string partner_codepage;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1)]
        internal string rfc_role;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1)]
        internal string own_type;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 5)]
        internal string own_rel;
        /// <summary>
        /// partner_type sits between two five-byte blocks. Its single byte places partner_rel at
        /// offset 320.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1)]
        internal string partner_type;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 5)]
        internal string partner_rel;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 5)]
        internal string kernel_rel;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 9)]
        internal string CPIC_convid;
        /// <summary>
        /// The field name is used as declared. It occupies one byte at offset 339, directly after
        /// the nine-byte CPIC_convid block.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1)]
        internal string password_sate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 5)]
        internal string own_codepage_pcs;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2)]
        internal string pcs;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 5)]
        internal string real_partner_codepage;
        /// <summary>
        /// progname is the last named field, a 41-byte block starting at offset 352.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 41)]
        internal string progname;
        /// <summary>
        /// reserved keeps the marshaled struct at 554 bytes. Removing or shrinking it makes the
        /// native buffer built for RfcGetAttributes smaller than the layout the library fills.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 161)]
        internal string reserved;
    }

#pragma warning restore CA1401 // P-Invokes should not be visible
}
