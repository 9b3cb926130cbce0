namespace ERPConnect.Classic;

/// <summary>
/// List of all return codes returned by function calls
/// </summary>
internal enum RFC_RC : uint
{
    /// <summary>
    /// Function call sucessfully terminated. This is the only return code indicating a successful function call.
    /// </summary>
    RFC_OK = 0,

    /// <summary>
    /// Function call failed. Detailed explanation of failure reason can be found in error info structure.
    /// </summary>
    RFC_FAILURE = 1,

    /// <summary>
    /// RFC exception raised by called function module. Function module neither encountered a system error nor a catastrophal failure but raised an exception to indicate an application error.
    /// </summary>
    RFC_EXCEPTION = 2,

    /// <summary>
    /// SAP system terminated with a probably unrecoverable runtime fault.
    /// </summary>
    RFC_SYS_EXCEPTION = 3,

    /// <summary>
    /// Function call not support
    /// </summary>
    RFC_CALL = 4,

    /// <summary>
    /// Internal communication failure. In this case RFC lost its internal communication partner
    /// </summary>
    RFC_INTERNAL_COM = 5,

    /// <summary>
    /// Connection to front end (RFC client) lost
    /// </summary>
    RFC_CLOSED = 6,

    /// <summary>
    /// SAP system busy. Function call could not be dispatched.
    /// </summary>
    RFC_RETRY = 7,

    /// <summary>
    /// Client transaction ID did not exist
    /// </summary>
    RFC_NO_TID = 8,

    /// <summary>
    /// Attempt to issue a function module request that was blocked by installation parameters
    /// </summary>
    RFC_EXECUTED = 9,

    /// <summary>
    /// Function call is asynchronous
    /// </summary>
    RFC_SYNCHRONIZE = 10,

    /// <summary>
    /// A system call could not be fullfiled due to a insufficient amount of memory
    /// </summary>
    RFC_MEMORY_INSUFFICIENT = 11,

    /// <summary>
    /// Incompatibe interface versions, two versions of the same function module interface were detected with the same name but uncompatible signatures.
    /// </summary>
    RFC_VERSION_MISMATCH = 12,

    /// <summary>
    /// Unknown function module name, the SAP system could not find a function module with the specified name
    /// </summary>
    RFC_NOT_FOUND = 13,

    /// <summary>
    /// Function call not support. The function module may have been declared too new for the RfcCallReceive() procedure to handle it.
    /// </summary>
    RFC_CALL_NOT_SUPPORTED = 14,

    /// <summary>
    /// Internal error code
    /// </summary>
    RFC_NOT_OWNER = 15,

    /// <summary>
    /// Internal error code
    /// </summary>
    RFC_NOT_INITIALIZED = 16,

    /// <summary>
    /// Internal error code
    /// </summary>
    RFC_SYSTEM_CALLED = 17,

    /// <summary>
    /// Client handle unknown
    /// </summary>
    RFC_INVALID_HANDLE = 18,

    /// <summary>
    /// An invalid parameter was passed to a library routine. This may be an invalid function pointer of parameter handle.
    /// </summary>
    RFC_INVALID_PARAMETER = 19,

    /// <summary>
    /// External cancellation. The SAP system or backend server has set its internal cancellation flag. Subsequent calls on the same connection will fail.
    /// </summary>
    RFC_CANCELED = 20,

    /// <summary>
    /// Codes run without gaps from 0 to 23. A native value above 23 still casts to RFC_RC without
    /// error, but it names no member, so a switch over these codes needs a default branch.
    /// </summary>
    RFC_CONVERSION = 21,

    /// <summary>
    /// Invalid protocol type. It might be necessary to alter your backend server configuration to support multiple protocol types.
    /// </summary>
    RFC_INVALID_PROTOCOL = 22,

    /// <summary>
    /// External timeout, the function call timed out due to lack of response or slow communication.
    /// </summary>
    RFC_TIMEOUT = 23
}
