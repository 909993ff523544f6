/*
 * Decides during a Windows Installer run whether an existing installation is part of a MongoDB
 * replica set, and stops the install if it is. The custom action finds the installed executable's
 * path, reads its file version, and inspects the MongoDB config file only for versions up to
 * 6.8.0. The IS_CLUSTER property records the result for later installer steps. ProgramFiles
 * supplies the native Program Files folder for the config path.
 */
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;

namespace CheckIfClusterAction
{

    public class CustomActions
    {
        [CustomAction]
        public static ActionResult CheckIfInCluster(Session session)
        {
            try
            {
                session.Log("CheckIfInCluster-> Begin");
                // Set first so that an early return before a cluster is found still leaves the
                // property defined.
                session["IS_CLUSTER"] = "false";
                string prouexelocation = session["PROU_EXE"];
                session.Log("PROU_EXE variable is: " + prouexelocation);

                if (string.IsNullOrEmpty(prouexelocation))
                {
                    // Used when the PROU_EXE property is empty, taking the path from the custom
                    // action data instead.
                    prouexelocation = session.CustomActionData["prouexelocation"];
                }
                session.Log("prouexelocation variable is: " + prouexelocation);

                if (string.IsNullOrEmpty(prouexelocation))
                {
                    session.Log("No existing ProfileUnity location found, assuming new installation.");
                    return ActionResult.Success;
                }

                FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(prouexelocation);
                session.Log("CheckIfInCluster-> Current Version: " + fileVersionInfo.FileVersion);

                if (new Version(fileVersionInfo.FileMajorPart, fileVersionInfo.FileMinorPart, fileVersionInfo.FileBuildPart) > new Version(6, 8, 0))
                {
                    return ActionResult.Success;
                }
 
                string mongodconfigfile = Path.Combine(ProgramFiles(), "MongoDB\\mongod.cfg");
                if (File.Exists(mongodconfigfile))
                {
                    foreach (string line in File.ReadAllLines(mongodconfigfile))
                    {
                        // Any line containing the text matches, and the first match ends the
                        // search.
                        if (line.Contains("replSet"))
                        {
                            session["IS_CLUSTER"] = "true";
                            session.Log("CheckIfInCluster-> Yes in cluster");
                                using (CustomMsgBox msgWindow = new CustomMsgBox())
                                {                                
                                    msgWindow.ShowDialog();                               
                                }

                            // UserExit makes the installer treat the result as a user cancel once
                            // the dialog closes.
                            return ActionResult.UserExit;
                        }
                    }
                }
                session.Log("CheckIfInCluster-> Not in cluster");
            }
            catch (FileNotFoundException fnfe)
            {
                // A missing executable at the recorded path is treated as having nothing to check,
                // not as an error.
                session.Log("CheckIfInCluster-> Could not find ProfileUnity.Host.exe. " + fnfe.Message);
                return ActionResult.Success;
            }
            catch (Exception e)
            {
                session.Log(e.Message);
                // Any other error fails the action.
                return ActionResult.Failure;
            }
            return ActionResult.Success;
        }
        private static string ProgramFiles()
        {
            // On 64-bit Windows, a 32-bit process gets the x86 folder from GetFolderPath, so
            // ProgramW6432 is read to reach the native Program Files.
            if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
            {
                return Environment.GetEnvironmentVariable("ProgramW6432");
            }
            else
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            }
        }
    }
}
