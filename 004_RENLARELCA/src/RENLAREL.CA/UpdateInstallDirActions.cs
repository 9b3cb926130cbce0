/*
 * Custom action that points the BaseInstallDirId directory at the path held in the property of the
 * same name, using Session.SetTargetPath. Errors, such as an unknown directory or an invalid path,
 * are logged and turn the result into Failure.
 */
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.Reflection;

namespace RENLAREL.CA
{
    public class UpdateInstallDirActions
    {
        [CustomAction]
        public static ActionResult UpdateInstallDir(Session session)
        {
            ActionResult result = ActionResult.Success;
            var methodName = MethodInfo.GetCurrentMethod().Name;
            session.Log(methodName + ".Started");

            try
            {
                var baseInstallDirId = session["BaseInstallDirId"];
                session.Log("BaseInstallDirId=" + baseInstallDirId);

                session.SetTargetPath("BaseInstallDirId", baseInstallDirId);
            }
            catch (Exception ex)
            {
                SessionLogger.LogError(session, "Failed to update isntall dir with exception: " + ex.Message);
                result = ActionResult.Failure;
            }

            session.Log(methodName + ".Finished");

            return result;
        }
    }
}
