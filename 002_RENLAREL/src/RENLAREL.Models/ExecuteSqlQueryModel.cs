/*
 * Request body that carries one SQL query string.
 */
namespace RENLAREL.Models
{
    public class ExecuteSqlQueryModel
    {
        public string SqlQuery { get; set; }
    }
}
