/*
 * Extends a user statement with a user name, timestamp and right string.
 */
using RENLAREL.DTOs.Planning.Product;

namespace RENLAREL.DTOs.Planning.Product;

#pragma warning disable CS1591
public class UserStatementResponse : UserStatement
{
    public string UserName { get; set; }
    public DateTime Timestamp { get; set; }
    public string Right { get; set; }
}
