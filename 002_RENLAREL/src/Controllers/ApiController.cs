namespace RENLAREL.Controllers;

using System;
using System.Data;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using System.Threading;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Primitives;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Authorization;
using RENLAREL.DTOs;
using RENLAREL.Extensions;
using RENLAREL.Models;
using RENLAREL.Services;

/// <summary>
/// Provides a general API.
/// </summary>
[Route("api")]
public class ApiController : Controller
{
    /// <summary>
    /// The route of ExecuteV6 is built from this constant, so changing it moves that endpoint as
    /// well as the text Index returns.
    /// </summary>
    private const string ApiVersion = "v6";
    private readonly IClusterConnector _clusterConnector;
    private readonly IMsSqlService _msSqlService;

    /// <summary>
    /// Initializes a new instance of the <see cref="ApiController"/> class.
    /// </summary>
    /// <param name="clusterConnector">The <see cref="IClusterConnector"/>.</param>
    /// <param name="msSqlService">The <see cref="IMsSqlService"/>.</param>
    public ApiController(IClusterConnector clusterConnector, IMsSqlService msSqlService)
    {
        _clusterConnector = clusterConnector;
        _msSqlService = msSqlService;
    }

    /// <summary>
    /// Checks on the connectivity of the API.
    /// </summary>
    /// <returns>The API version.</returns>
    [HttpGet]
    [AllowAnonymous]
    [Produces("text/plain")]
    public string Index() => ApiVersion;

    /// <summary>
    /// Executes a stored procedure in the database.
    /// </summary>
    /// <remarks>
    /// Although this function can do SELECT queries, it is only made available to this
    /// function for execution of stored procedures that do not return any data and only use input parameters.
    /// Input parameters are specified in the header of the request. The header always has three parameters:
    /// Server, Cluster, and Stored Procedure Name. If this function ever needs to execute a stored procedure with
    /// an output parameter, this function has to be disabled and handled by a different function.
    /// </remarks>
    /// <param name="separator">Optional custom separator. Defaults to 0x1E.</param>
    [HttpPost]
    [Authorize]
    [Route(ApiVersion)]
    public async Task ExecuteV6([FromQuery] string separator = null)
    {
        this.AllowSynchronousIOForBody();

        // Only the first character of the query value is used. A null, empty or whitespace-only
        // value falls back to the record separator 0x1E.
        var sep = string.IsNullOrWhiteSpace(separator)
            ? (char)0x1e
            : separator[0];

        var inputParamsStr = await new StreamReader(this.Request.Body).ReadToEndAsync();
        // The body is server, cluster and procedure name, followed by name/value pairs. With | as
        // separator, "S|C|proc|@a|1" splits into five items.
        var inputParams = inputParamsStr.Split(sep);

        // Fewer than three items, or an odd count after the first three, would leave a name
        // without a value, so the request is rejected before any connection is made. For example,
        // 5 items pass and 4 items fail.
        if (inputParams.Length < 3 || (inputParams.Length - 3) % 2 != 0)
        {
            Response.StatusCode = 400;
            await Response.WriteAsync("Input data string is not valid.");
            return;
        }

        var credentials = new ConnectionCredentials
        {
            ServerName = inputParams[0],
            ClusterName = inputParams[1],
            Username = HttpContext.User.Identity.Name
        };

        var operation = inputParams[2];

        using (var connection = await _msSqlService.CreateSqlConnectionAsync(_clusterConnector.GetConnectionString(credentials)))
        {
            // A CommandTimeout of 0 puts no time limit on the procedure.
            using (var command = new SqlCommand(operation, connection) {CommandType = CommandType.StoredProcedure, CommandTimeout = 0})
            {
                // Reading stops at the first blank parameter name. The length check above
                // guarantees that i + 1 stays in range.
                for (var i = 3; i < inputParams.Length && !string.IsNullOrWhiteSpace(inputParams[i]); i += 2)
                {
                    // Every value is sent as NVarChar, whatever type the procedure declares.
                    command.Parameters.Add(new SqlParameter(inputParams[i], SqlDbType.NVarChar) {Value = inputParams[i + 1]});
                }

                var returnParameter = new SqlParameter {ParameterName = "ReturnVal", SqlDbType = SqlDbType.Int, Direction = ParameterDirection.ReturnValue};
                command.Parameters.Add(new SqlParameter("@Username", HttpContext.User.Identity.Name));
                command.Parameters.Add(returnParameter);

                // Headers and status are set before the connection opens. A failed open then
                // replaces the 200 with 404.
                Response.Headers["Content-Type"] = "text/csv; charset=UTF-8";
                Response.Headers["Pragma"] = "no-cache";
                Response.StatusCode = 200;

                // Invariant culture keeps the numbers and dates written by ToString below
                // independent of the server locale.
                Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

                try
                {
                    await connection.OpenAsync();
                }
                catch (SqlException e)
                {
                    // A connection failure is reported as 404, with the SQL error text as the
                    // body.
                    Response.StatusCode = 404;
                    await Response.WriteAsync(e.Message);
                    return;
                }

                // Runs on the same connection before the procedure, so the setting applies to that
                // session.
                using (var setcommand = new SqlCommand("SET ARITHABORT ON;", connection))
                {
                    await setcommand.ExecuteNonQueryAsync();
                }

                // This UTF8Encoding writes a byte order mark at the start of the body.
                using (var writer = new StreamWriter(Response.Body, new UTF8Encoding(true)))
                {
                    try
                    {
                        // SequentialAccess requires columns to be read in increasing order, which
                        // the loops below do.
                        using (var reader = await command.ExecuteReaderAsync(CommandBehavior.SequentialAccess))
                        {
                            // Output is the field count, then name, type and size for each column,
                            // then every cell, then the row count, then the return value. It is
                            // all one separator-joined line. With | as separator, two columns and
                            // one row give "2|A|int|4|B|nvarchar|10|1|x|1|0".
                            await writer.WriteAsync(reader.FieldCount.ToString());

                            var st = reader.GetSchemaTable();
                            for (var i = 0; i < reader.FieldCount; i++)
                            {
                                await writer.WriteAsync(sep + reader.GetName(i) + sep + reader.GetDataTypeName(i) + sep + st.Rows[i]["ColumnSize"]);
                            }

                            var rows = 0;
                            while (await reader.ReadAsync())
                            {
                                rows++;
                                for (var i = 0; i < reader.FieldCount; i++)
                                {
                                    // A database null is DBNull, whose ToString is empty, so null
                                    // cells come out as empty fields.
                                    await writer.WriteAsync(sep + reader[i]?.ToString());
                                }
                            }

                            await writer.WriteAsync(sep + rows.ToString());
                        }

                        // Read only after the reader is disposed, because SqlClient fills return
                        // parameters when the reader closes.
                        await writer.WriteAsync(sep + returnParameter.Value?.ToString());

                        await writer.FlushAsync();
                    }
                    catch (Exception e)
                    {
                        Response.StatusCode = 400;
                        await Response.WriteAsync($"{e.Message}");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Executes a stored procedure in the database.
    /// </summary>
    /// <remarks>
    /// Although this function can do SELECT queries, it is only made available to this
    /// function for execution of stored procedures that do not return any data and only use input parameters.
    /// input parameters are specified in the header of the request. The header always has three parameters:
    /// Server, Cluster, and Stored Procedure Name.
    /// </remarks>
    /// <param name="server">The server name.</param>
    /// <param name="cluster">The cluster name.</param>
    /// <param name="procedureName">The procedure name.</param>
    /// <param name="factoryId">The optional ID of the factory.</param>
    /// <param name="productLineId">The ID of the product line.</param>
    /// <param name="separator">Optional custom separator. Defaults to 0x1E.</param>
    [HttpGet]
    [HttpPost]
    [Authorize]
    [Route("v6/csv/{server}/{cluster}/{procedureName}/{factoryId?}/{productLineId?}")]
    public async Task ExecuteV6Csv(string server, string cluster, string procedureName, string factoryId = "", string productLineId = "", [FromQuery] string separator = null)
    {
        this.AllowSynchronousIOForBody();
        var sep = string.IsNullOrWhiteSpace(separator)
            ? (char)0x1e
            : separator[0];

        var path = HttpContext.Request.Path.Value;
        // A valid path has 6 to 8 segments: the api prefix, v6, csv, three required values and up
        // to two optional ids. For example, api/v6/csv/S/C/P has 6.
        var urlParams = path.Trim('/').Split('/');

        if (urlParams.Length < 6 || urlParams.Length > 8)
        {
            HttpContext.Response.StatusCode = 400;
            await HttpContext.Response.WriteAsync("Path invalid");
            return;
        }

        var filename = server + "_" + cluster + "_" + procedureName + (factoryId.Equals(string.Empty) ? "" : "-") +
                       factoryId + (productLineId.Equals(string.Empty) ? "" : "-") + productLineId + ".csv";
        var credentials = new ConnectionCredentials { ServerName = server, ClusterName = cluster, Username = HttpContext.User.Identity.Name };

        using (var connection = await _msSqlService.CreateSqlConnectionAsync(_clusterConnector.GetConnectionString(credentials)))
        {
            // The prefixed name is tried first. StoredProcedureExists below decides whether to
            // fall back to the bare name.
            using (var command = new SqlCommand($"sx_pf_DATAOUTPUT_{procedureName}", connection) {CommandType = CommandType.StoredProcedure})
            {
                var returnParameter = new SqlParameter {ParameterName = "ReturnVal", SqlDbType = SqlDbType.Int, Direction = ParameterDirection.ReturnValue};

                // A 120-second limit, unlike the unlimited timeout in ExecuteV6.
                command.CommandTimeout = 120;
                // Both ids are always sent, as empty strings when absent from the route.
                command.Parameters.Add(new SqlParameter("@FactoryId", factoryId));
                command.Parameters.Add(new SqlParameter("@ProductLineId", productLineId));
                command.Parameters.Add(new SqlParameter("@Username", HttpContext.User.Identity.Name));
                command.Parameters.Add(returnParameter);

                HttpContext.Response.Headers["Content-Type"] = "text/csv; charset=UTF-8";
                HttpContext.Response.Headers["Pragma"] = "no-cache";
                HttpContext.Response.Headers["Content-disposition"] = "attachment;filename=" + filename;
                HttpContext.Response.StatusCode = 200;


                try
                {
                    await connection.OpenAsync();
                }
                catch (SqlException e)
                {
                    Response.StatusCode = 404;
                    await Response.WriteAsync(e.Message);
                    return;
                }

                try
                {
                    using (var comm = new SqlCommand("SET ARITHABORT ON;", connection))
                    {
                        await comm.ExecuteNonQueryAsync();
                    }

                    // If this function is queried with procedure name without the true procedure prefix, and the full
                    // procedure name cannot be found in the database, update the query to use the newly found procedure name.
                    if (!StoredProcedureExists(connection, command))
                    {
                        command.CommandText = procedureName;
                    }

                    // The whole result is buffered in a DataTable before anything is written,
                    // unlike ExecuteV6, which streams rows.
                    using (var table = new DataTable())
                    {
                        using (var sqlDataAdapter = new SqlDataAdapter(command))
                        {
                            sqlDataAdapter.Fill(table);
                        }

                        Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
                        Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;

                        using (var writer = new StreamWriter(HttpContext.Response.Body, new UTF8Encoding(true)))
                        {
                            // Write column captions
                            if (table.Columns.Count > 0)
                            {
                                // Aggregate without a seed throws on an empty sequence, hence the
                                // column count guard.
                                var columns = table.Columns.Cast<DataColumn>()
                                    .Select(c => c.Caption)
                                    // ReSharper disable once SpecifyStringComparison
                                    .Aggregate((i, j) => i + sep + j);

                                await writer.WriteLineAsync(columns);
                            }

                            foreach (DataRow row in table.Rows)
                            {
                                // Invariant formatting renders dates as MM/dd/yyyy, and the regex
                                // reorders any such pattern to yyyy-MM-dd. This affects text cells
                                // too. Line breaks are replaced after joining so each row stays on
                                // one line.
                                var csvrow = row.ItemArray.Select(i => Regex.Replace(string.Format(CultureInfo.InvariantCulture, "{0}", i), @"(\d{2})/(\d{2})/(\d{4})", "$3-$1-$2"))
                                    // ReSharper disable once SpecifyStringComparison
                                    .Aggregate((i, j) => i + sep + j).Replace('\r', ' ').Replace('\n', ' ');

                                await writer.WriteLineAsync(csvrow);
                            }

                            await writer.FlushAsync();
                        }
                    }
                }
                catch (Exception e)
                {
                    Response.StatusCode = 400;
                    await Response.WriteAsync(e.Message);
                }
            }
        }
    }

    /// <summary>
    /// Looks the command text up in sysobjects as a procedure (type 'P'), matching on the name
    /// alone without schema. It returns true on the first row found.
    /// </summary>
    private bool StoredProcedureExists(SqlConnection connection, SqlCommand command)
    {
        var output = false;
        var sqlcmd = "select * from sysobjects where type='P' and name=@name";
        using (var comm = new SqlCommand(sqlcmd, connection))
        {
            comm.Parameters.Add(new SqlParameter("@name", command.CommandText));
            using (var reader = comm.ExecuteReader())
            {
                while (reader.Read())
                {
                    output = true;
                    break;
                }
            }
        }

        return output;
    }

    /// <summary>
    /// Allows synchronous IO for body.
    /// </summary>
    /// <remarks>Needed for reading the body using StreamReader. Alternative: read the data asynchronously.</remarks>
    private void AllowSynchronousIOForBody()
    {
        // The feature can be absent depending on the server, in which case nothing is changed.
        var syncIOFeature = HttpContext.Features.Get<IHttpBodyControlFeature>();
        if (syncIOFeature != null)
        {
            syncIOFeature.AllowSynchronousIO = true;
        }
    }
}
