/*
 * Body that wraps a single string value.
 */
namespace RENLAREL.Models
{
    public class ApiStringBody
    {
        public string String { get; set; }
    }
}
