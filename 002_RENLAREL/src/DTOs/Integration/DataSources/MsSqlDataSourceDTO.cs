namespace RENLAREL.DTOs.Integration.DataSources;

/// <summary>
/// A DTO class for MsSql data source information.
/// </summary>
public class MsSqlDataSourceDTO
{
    /// <summary>
    /// Gets or sets the name of the MsSql database.
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Gets or sets the port of the MsSql database.
    /// </summary>
    public string Port { get; set; }

    /// <summary>
    /// Gets or sets the status of the MsSql Browser.
    /// </summary>
    public RunningStatus SqlBrowserStatus { get; set; }

    /// <summary>
    /// Gets or sets the status of the TCP/IP connection.
    /// </summary>
    public ActiveStatus TcpIpStatus { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="MsSqlDataSourceDTO"/> class.
    /// </summary>
    /// <param name="name">The name of the MsSql database.</param>
    /// <param name="port">The port of the MsSql database.</param>
    /// <param name="sqlBrowserStatus">The status of the MsSql Browser.</param>
    /// <param name="tcpIpStatus">The status of the TCP/IP protocol.</param>
    public MsSqlDataSourceDTO(string name, string port, RunningStatus sqlBrowserStatus, ActiveStatus tcpIpStatus)
    {
        // This is the only constructor, so every instance gets all four values here. Port is a
        // string, so no numeric range is enforced. Both enums declare Undefined last, so a default
        // value of either reads as Running or Activated, not Undefined.
        Name = name;
        Port = port;
        SqlBrowserStatus = sqlBrowserStatus;
        TcpIpStatus = tcpIpStatus;
    }

    /// <summary>
    /// Represents the status of a service.
    /// </summary>
    public enum RunningStatus
    {
        /// <summary>
        /// The service is running.
        /// </summary>
        Running,

        /// <summary>
        /// The service is stopped.
        /// </summary>
        Stopped,

        /// <summary>
        /// The status of the service is undefined.
        /// </summary>
        Undefined,
    }

    /// <summary>
    /// Represents the active status of an object.
    /// </summary>
    public enum ActiveStatus
    {
        /// <summary>
        /// The object is activated.
        /// </summary>
        Activated,

        /// <summary>
        /// The object is deactivated.
        /// </summary>
        Deactivated,

        /// <summary>
        /// The state is undefined.
        /// </summary>
        Undefined,
    }
}
