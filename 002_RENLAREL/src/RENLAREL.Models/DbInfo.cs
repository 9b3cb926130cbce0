/*
 * Database and cluster information for a user: active and admin flags, cluster name, description
 * and logo bytes, maintenance mode, core version, active user count, scheduler owner and roles.
 */
namespace RENLAREL.Models
{
     public class DbInfo
     {
          public bool IsActiveUser { get; set; }
          public bool IsAdministrator { get; set; }
          public string ClusterName { get; set; }
          public string ClusterDescription { get; set; }
          public byte[] ClusterTileLogo { get; set; }
          public bool MaintenanceMode { get; set; }
          public string RenlarelCoreVersion { get; set; }
          public long ActiveUsers { get; set; }
          public string SchedulerOwner { get; set; }
          /// <summary>
          /// Roles come as one string, not a list.
          /// </summary>
          public string DatabaseRoles { get; set; }
     }
}
