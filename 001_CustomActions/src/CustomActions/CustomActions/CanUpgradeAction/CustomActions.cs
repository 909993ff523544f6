using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Deployment.WindowsInstaller;

namespace CanUpgradeAction
{
    /// <summary>
    /// Deferred MSI custom action that blocks an upgrade when the installed executable reports that
    /// its licence support has ended.
    /// </summary>
    public class CustomActions
    {
        private const string DEBUG_MIN_VERSION_ALLOWED = "6.8.1"; //rem for testing
        private const string MIN_VERSION_ALLOWED = "6.8.1"; //rem normal

        [CustomAction]
        public static ActionResult CanUpgrade(Session session)
        {
            session.Log("Begin CanUpgrade");

            var status = "Verifying upgrade is available... Please Wait";
            Utility.StatusMessage(session, status);
            Utility.ResetProgressBar(session, 4);
            Utility.IncrementProgressBar(session, 1);

            const string key = "prouexelocation";
            // Deferred custom actions cannot read session properties, so the path arrives through
            // CustomActionData under this key.
            var path = session.CustomActionData[key];

            session.Log("ProfileUnity EXE path: " + path);

            //rem If the older version is 6.8.1 or newer, we need to check
            //rem to see if the product is valid to install and see if the version has expired
            var minVersionAllowed = MIN_VERSION_ALLOWED;

            //rem Try to track down the version for the older program
            var fi = new FileInfo(path);
            // If there is no executable at the path, the upgrade goes ahead without any check.
            if (fi.Exists)
            {
                session.Log("Exists: Yes");
                //rem Check if the .exe is greater than version 6.8.0

                var versionInfo = FileVersionInfo.GetVersionInfo(path);
                var fileVersion = versionInfo.FileVersion;
                var productVersion = versionInfo.ProductVersion;

                session.Log(string.Format("Version v{0}.{1}.{2} build {3} must be higher then v{4}", versionInfo.FileMajorPart, versionInfo.FileMinorPart, versionInfo.FileBuildPart, versionInfo.FilePrivatePart, minVersionAllowed));

                if (new Version(fileVersion) >= new Version(minVersionAllowed))
                {
                    session.Log("Can Check: Yes");
                    session.Log("Checking ProU if licensing allows it");

                    //rem otherwise, we need to make sure the support time frame has not expired for this version
                    //rem The EXE contains a function to check to if it needs an update.
                    //rem this would return a 0 for no and a 1 for yes

                    int exitCode = 0;

                    //rem First check if the exe is running in IsAmazonEnvironment, then it doesn't matter what license the customer has.
                    //rem Otherwise, the function may fail with any expired/unlicensed version of the previous installed application.
                    var isAmazonEnvironment = false;
                    try
                    {
                        // an application running as an Amazon AMI
                        var config = ConfigurationManager.OpenExeConfiguration(path);
                        var setting = config.AppSettings.Settings["IsAmazonEnvironment"]?.Value;
                        // Boolean.Parse accepts only true or false, in any case. Any other text
                        // throws and is caught below as false.
                        isAmazonEnvironment = !string.IsNullOrEmpty(setting) && Boolean.Parse(setting);
                    }
                    catch (Exception ex)
                    {
                        session.Log("Error attempting to read ProU App.Settings file. Error: " + ex.Message);
                        isAmazonEnvironment = false;
                    }

                    if (isAmazonEnvironment)
                    {
                        // 1 is the same code the executable returns when an upgrade is allowed.
                        exitCode = 1;
                    }
                    else
                    {
                        using (var proc = new Process())
                        {
                            proc.StartInfo.FileName = path;
                            proc.StartInfo.Arguments = "/canupgrade";
                            proc.StartInfo.UseShellExecute = false;
                            proc.StartInfo.CreateNoWindow = true;
                            proc.StartInfo.Verb = "runas";
                            proc.Start();
                            // Waits at most 30 seconds. On timeout exitCode stays 0, so the
                            // upgrade is refused.
                            if (proc.WaitForExit(30000))
                            {
                                session.Log(string.Format("Exit code from ProU: {0}", proc.ExitCode));
                                exitCode = proc.ExitCode;
                            }
                            else
                            {
                                session.Log("ProU did not exit within 30 seconds");
                                proc.Kill();
                            }
                        }
                    }

                    Utility.IncrementProgressBar(session, 3);
                    // Only exit code 1 allows the upgrade. Any other code, or a timeout, ends
                    // here.
                    if (exitCode == 1)
                    {
                        session.Log("Success - can upgrade");
                    }
                    else
                    {
                        session.Log("Failure - can't upgrade - License support expired");

                        using (var box = new CustomMsgBox())
                        {
                            box.ShowDialog();
                        }

                        // Returning Failure from this action makes Windows Installer stop the
                        // installation.
                        return ActionResult.Failure;
                    }
                }
                else
                {
                    session.Log("Success - Previous PROU not high enough version to validate licensing - can upgrade");
                }
            }
            else
            {
                //rem The older version of the application cannot be found
                //rem so we'll just go ahead and let them continue to install
                session.Log("Success - Unable to find previous instance of PROU - can upgrade");
            }

            Utility.IncrementProgressBar(session, 4);
            session.Log("End CanUpgrade");

            return ActionResult.Success;
        }
    }
}
