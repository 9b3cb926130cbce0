namespace ERPConnect.Classic;

/// <summary>
/// The RFC_ERROR_GROUP enumeration specifies the type of error (group) that was raised by RFCEXEC of SAPRFC. The following error groups are defined: 
/// </summary>
internal enum RFC_ERROR_GROUP : uint
{
    /// <summary>
    /// Faulty RFC call or other program error
    /// </summary>
    RFC_ERROR_PROGRAM = 101,

    /// <summary>
    /// Error on communication layer (RFC_CANCELLED, RFC_TIMEOUT))
    /// </summary>
    RFC_ERROR_COMMUNICATION = 102,

    /// <summary>
    /// Login error that prevented a logon
    /// </summary>
    RFC_ERROR_LOGON_FAILURE = 103,

    /// <summary>
    /// Severe error that can destabilize or may may crash the SAP System
    /// </summary>
    RFC_ERROR_SYSTEM_FAILURE = 104,

    /// <summary>
    /// Exception was raised by an ABAP function module
    /// </summary>
    RFC_ERROR_APPLICATION_EXCEPTION = 105,

    /// <summary>
    /// Internal resource error on the front end computer
    /// </summary>
    RFC_ERROR_RESOURCE = 106,

    /// <summary>
    /// Error in the RFC protocol layer (RFC_VERSION_MISMATCH)
    /// </summary>
    RFC_ERROR_PROTOCOL = 107,

    /// <summary>
    /// Internal error in the SAP RFC libraries
    /// </summary>
    RFC_ERROR_INTERNAL = 108,

    /// <summary>
    /// External cancellation or timeout (same as RFC_CANCELLED and RFC_TIMEOUT)
    /// </summary>
    RFC_ERROR_CANCELLED = 109,

    /// <summary>
    /// A server is busy and cannot accept more connections
    /// </summary>
    RFC_ERROR_BUSY = 110
}
