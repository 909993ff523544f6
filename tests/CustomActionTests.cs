/*
 * Runs the upgrade and cluster custom actions synchronously through the Windows Installer stub.
 * Each run passes one property, then checks the action result, the text of its messages and set
 * properties, and which dialog class, if any, was opened. A WinForms timer clicks the accept
 * button of an open form, so a modal dialog shown during the run closes instead of blocking the
 * test. Tests write their inputs under the test folder: a compiled host, a copied host with its
 * config, or mongod.cfg. They delete these in finally, so a failed assertion leaves no file
 * behind.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.CSharp;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

// DTF's proxy keeps static state and sets the current directory: one action at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    ///     Starts a custom action on the Windows Installer stand-in, and clicks OK on the dialog that it shows.
    /// </summary>
    internal class Installer
    {
        /// <summary>
        /// Host builds, MongoDB\mongod.cfg and the generated files are all looked up relative to
        /// this folder. For example, "{0}/ProfileUnity-6.8.1/ProfileUnity.Host.exe" resolves inside
        /// it.
        /// </summary>
        public static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

        public ActionResult Result;
        public string Output;
        /// <summary>
        /// Stays null when no form was open at any tick during the run.
        /// </summary>
        public string Dialog;

        /// <param name="value">property value; {0} stands for the host's folder</param>
        public Installer(string entryPoint, string property, string value)
        {
            // A Forms timer raises Tick on this thread, and only while messages are pumped. The
            // modal loop of a dialog shown inside Run pumps them, so the click happens while the
            // action waits on that dialog.
            using (var timer = new Timer { Interval = 200 })
            {
                timer.Tick += (sender, e) =>
                {
                    if (Application.OpenForms.Count > 0)
                    {
                        var form = Application.OpenForms[0];
                        Dialog = form.GetType().FullName;
                        // Clicking the OK button, whose DialogResult is OK, ends the dialog's
                        // ShowDialog and lets the action go on.
                        form.AcceptButton.PerformClick();
                    }
                };
                timer.Start();
                var output = new StringWriter();
                // With value "prouexelocation={0}/x.exe", the property becomes "prouexelocation="
                // followed by Folder and "/x.exe".
                var properties = new Dictionary<string, string> { { property, string.Format(value, Folder) } };
                Result = WindowsInstaller.Program.Run(entryPoint, properties, output);
                Output = output.ToString();
            }
        }
    }

    public class CanUpgradeTests
    {
        private const string EntryPoint = "CustomActions!CanUpgradeAction.CustomActions.CanUpgrade";

        [Fact]
        public void RefusedLicenseSupportShowsDialogAndFails()
        {
            // The 6.8.1 host stub answers /canupgrade with exit code 0, which means the upgrade is
            // refused. The test therefore expects that code in the output, a failed action and the
            // upgrade dialog.
            var run = new Installer(EntryPoint, "CustomActionData", "prouexelocation={0}/ProfileUnity-6.8.1/ProfileUnity.Host.exe");

            Assert.Equal(ActionResult.Failure, run.Result);
            Assert.Contains("Exit code from ProU: 0", run.Output);
            Assert.Equal("CanUpgradeAction.CustomMsgBox", run.Dialog);
        }

        [Fact]
        public void LicenseCheckThatDoesNotExitIsStoppedAndFails()
        {
            // a ProfileUnity.Host.exe at 6.8.1 whose /canupgrade writes its process id, then never exits
            var exe = Path.Combine(Installer.Folder, "ProfileUnity-hanging.exe");
            // The pid file lets the test find the process afterwards. The file version 6.8.1
            // matches the host that gets the licence check.
            var source = "[assembly: System.Reflection.AssemblyFileVersion(\"6.8.1\")] class Program { static void Main() { "
                + "System.IO.File.WriteAllText(@\"" + exe + ".pid\", System.Diagnostics.Process.GetCurrentProcess().Id.ToString()); "
                + "System.Threading.Thread.Sleep(-1); } }";
            var parameters = new CompilerParameters(new[] { "System.dll" }) { GenerateExecutable = true, OutputAssembly = exe };
            // Any compile error fails the test here, before the action runs.
            Assert.Empty(new CSharpCodeProvider().CompileAssemblyFromSource(parameters, source).Errors);
            try
            {
                var run = new Installer(EntryPoint, "CustomActionData", "prouexelocation={0}/ProfileUnity-hanging.exe");

                Assert.Equal(ActionResult.Failure, run.Result);
                Assert.Equal("CanUpgradeAction.CustomMsgBox", run.Dialog);
                // Throws, and so fails, if the hanging host never started and wrote its pid.
                var pid = int.Parse(File.ReadAllText(exe + ".pid"));
                // Passes only if the action left no live process with that id. A hanging licence
                // check must therefore end in a stopped process, not a leaked one.
                Assert.DoesNotContain(Process.GetProcesses(), process => process.Id == pid && !process.HasExited);
            }
            finally
            {
                File.Delete(exe);
                File.Delete(exe + ".pid");
            }
        }

        /// <summary>
        /// There are three cases. A 6.8.0 host is below the licence-check version. A path with no
        /// file counts as nothing installed. The 6.8.1 host copied to the folder root is marked as
        /// Amazon. Each must succeed without running the host or showing a dialog.
        /// </summary>
        [Theory]
        [InlineData("ProfileUnity-6.8.0/ProfileUnity.Host.exe", false, "not high enough version to validate licensing")]
        [InlineData("missing/ProfileUnity.Host.exe", false, "Unable to find previous instance of PROU")]
        [InlineData("ProfileUnity.Host.exe", true, "Success - can upgrade")]
        public void OlderNothingInstalledOrAmazonSucceedsWithoutLicenseCheck(string exe, bool amazon, string expected)
        {
            var copy = Path.Combine(Installer.Folder, "ProfileUnity.Host.exe");
            try
            {
                if (amazon)
                {
                    File.Copy(Path.Combine(Installer.Folder, "ProfileUnity-6.8.1", "ProfileUnity.Host.exe"), copy);
                    // The file next to the copy, named after it plus ".config", is that
                    // executable's application configuration, and the IsAmazonEnvironment
                    // appSetting is set in it.
                    File.WriteAllText(copy + ".config", "<configuration><appSettings>"
                        + "<add key=\"IsAmazonEnvironment\" value=\"true\" /></appSettings></configuration>");
                }

                var run = new Installer(EntryPoint, "CustomActionData", "prouexelocation={0}/" + exe);

                Assert.Equal(ActionResult.Success, run.Result);
                Assert.Contains(expected, run.Output);
                // The missing exit-code line shows the host was never run for /canupgrade.
                Assert.DoesNotContain("Exit code from ProU", run.Output);
                Assert.Null(run.Dialog);
            }
            finally
            {
                File.Delete(copy);
                File.Delete(copy + ".config");
            }
        }
    }

    public class CheckIfInClusterTests
    {
        private const string EntryPoint = "CheckIfClusterAction!CheckIfClusterAction.CustomActions.CheckIfInCluster";
        /// <summary>
        /// File.WriteAllText does not create folders, so the MongoDB folder must already exist
        /// under the test folder.
        /// </summary>
        private static readonly string MongodConfig = Path.Combine(Installer.Folder, "MongoDB\\mongod.cfg");

        [Fact]
        public void ReplicaSetShowsDialogAndStops()
        {
            try
            {
                // A replication section with a replSet name marks the MongoDB as a replica-set
                // member.
                File.WriteAllText(MongodConfig, "replication:\n  replSet: rs0\n");

                // This action reads the executable path from PROU_EXE directly, not from a
                // prouexelocation entry in CustomActionData.
                var run = new Installer(EntryPoint, "PROU_EXE", "{0}/ProfileUnity-6.8.0/ProfileUnity.Host.exe");

                // UserExit, not Failure, is expected when the replica-set dialog stops the
                // installation.
                Assert.Equal(ActionResult.UserExit, run.Result);
                Assert.Contains("IS_CLUSTER=true", run.Output);
                Assert.Equal("CheckIfClusterAction.CustomMsgBox", run.Dialog);
            }
            finally
            {
                File.Delete(MongodConfig);
            }
        }

        /// <summary>
        /// Three cases. A 6.8.1 host continues even with replSet. A 6.8.0 host with only a net
        /// section is not in a cluster. An empty prouexelocation is treated as a new installation
        /// even with replSet. Each case expects IS_CLUSTER=false and no dialog.
        /// </summary>
        [Theory]
        [InlineData("PROU_EXE", "{0}/ProfileUnity-6.8.1/ProfileUnity.Host.exe", "replSet: rs0", "Current Version: 6.8.1")]
        [InlineData("PROU_EXE", "{0}/ProfileUnity-6.8.0/ProfileUnity.Host.exe", "net:\n  port: 27017", "Not in cluster")]
        [InlineData("CustomActionData", "prouexelocation=", "replSet: rs0", "assuming new installation")]
        public void NewerNoReplicaSetOrNewInstallationContinues(string property, string value, string config, string expected)
        {
            try
            {
                File.WriteAllText(MongodConfig, config);

                var run = new Installer(EntryPoint, property, value);

                Assert.Equal(ActionResult.Success, run.Result);
                Assert.Contains(expected, run.Output);
                Assert.Contains("IS_CLUSTER=false", run.Output);
                Assert.Null(run.Dialog);
            }
            finally
            {
                File.Delete(MongodConfig);
            }
        }
    }
}
