using Microsoft.Data.SqlClient;

namespace RENLAREL.Services
{
    /// <summary>
    /// Opens SQL Server connections for the older integration services (see <see cref="SqlService"/>).
    /// </summary>
    public interface ISqlService
    {
        /// <summary>
        /// Creates a new SQL connection.
        /// </summary>
        SqlConnection CreateSqlConnection(string connectionString);

        /// <summary>
        /// Creates and opens a new RENLAREL custom SQL connection.
        /// </summary>
        Task<SqlConnection> CreateRENLARELCustomSqlConnectionAsync(string connectionString);
    }
}
