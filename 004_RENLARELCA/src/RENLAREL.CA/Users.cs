/*
 * Users has only a parameterless constructor and no members or state.
 */
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using Microsoft.Deployment.WindowsInstaller;
using RENLAREL.CA.Runtime;
using RENLAREL.CA.Data;

namespace RENLAREL.CA
{
    public class Users
    {
        public Users()
        {

        }
    }
}
