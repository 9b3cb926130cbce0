/*
 * Names a server and cluster to connect to, with an optional username; it holds no password.
 */
namespace RENLAREL.Models
{
    public class ConnectionCredentials
    {
        public string ServerName { get; set; }
        public string ClusterName { get; set; }
        public string Username { get; set; }
    }
}
