/*
 * Drives the two custom actions and the SDK searcher against the real process environment, the
 * machine registry and temporary folders, checking the results and session properties they leave.
 * The constructor clears GSC_SDK and notes whether the vendor key already existed. Dispose then
 * removes every version subkey a test added, that key when no test run found it, and the temporary
 * root. Each test builds its folders and versions with Folder and AddVersion, then calls an action
 * through Run, so any box it shows is closed and its caption kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using Xunit;

namespace SdkSearchCustomActionForInstaller.Tests
{
    /// <summary>
    /// Calls the custom actions with a session, as the installer does. All tests share GSC_SDK and the
    /// registry key that the search reads, so they stay in this one class, whose tests xunit runs one at a time.
    /// </summary>
    public sealed class CustomActionsTests : IDisposable
    {
        /// <summary>
        /// Dispose deletes this whole key only when genetecKeyExisted is false, so a key already on
        /// the machine survives the tests.
        /// </summary>
        private const string GenetecKey = @"SOFTWARE\Genetec";
        /// <summary>
        /// The trailing backslash lets a version name be appended directly, as in RegistryKey +
        /// "5.10".
        /// </summary>
        private const string RegistryKey = GenetecKey + @"\Security Center\";
        /// <summary>
        /// A random name per test instance keeps folders from different tests apart.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// Each version is recorded before its key is created, so Dispose deletes it even when the
        /// test fails afterwards.
        /// </summary>
        private readonly List<string> addedVersions = new List<string>();
        private readonly Session session = new Session();
        private readonly bool genetecKeyExisted;
        /// <summary>
        /// Stays null unless a timer tick found an open form.
        /// </summary>
        private string boxCaption;

        public CustomActionsTests()
        {
            // A GSC_SDK left in the process environment would otherwise take precedence over the
            // registry in every search.
            Environment.SetEnvironmentVariable("GSC_SDK", null);
            Directory.CreateDirectory(root);
            using (var genetecKey = Registry.LocalMachine.OpenSubKey(GenetecKey))
            {
                genetecKeyExisted = genetecKey != null;
            }
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("GSC_SDK", null);
            foreach (var version in addedVersions)
            {
                Registry.LocalMachine.DeleteSubKeyTree(RegistryKey + version);
            }
            if (!genetecKeyExisted)
            {
                // Passing false means no exception is thrown if the key is already gone.
                Registry.LocalMachine.DeleteSubKeyTree(GenetecKey, false);
            }
            Directory.Delete(root, true);
        }

        private string Folder(string name)
        {
            // CreateDirectory returns the folder whether or not it existed, and FullName is the
            // absolute path that the assertions compare with.
            return Directory.CreateDirectory(Path.Combine(root, name)).FullName;
        }

        private void AddVersion(string version, string installationPath)
        {
            addedVersions.Add(version);
            using (var key = Registry.LocalMachine.CreateSubKey(RegistryKey + version))
            {
                // A null path leaves the version key without an "Installation Path" value.
                if (installationPath != null)
                {
                    key.SetValue("Installation Path", installationPath);
                }
            }
        }

        /// <summary>
        /// Runs a custom action while a timer closes any message box it opens, so that no test can hang;
        /// boxCaption keeps the caption of the box, or null when none opened.
        /// </summary>
        private ActionResult Run(Func<Session, ActionResult> customAction)
        {
            using (var timer = new Timer { Interval = 200 })
            {
                // The timer only ticks while a message loop runs, such as the modal loop of a box
                // the action shows. Each tick closes at most one form.
                timer.Tick += (sender, e) =>
                {
                    foreach (Form form in Application.OpenForms)
                    {
                        boxCaption = form.Text;
                        form.Close();
                        return;
                    }
                };
                timer.Start();
                // Returning inside the using block stops and disposes the timer once the action
                // ends.
                return customAction(session);
            }
        }

        [Fact]
        public void SearchGenetecSdkSetsPropertiesFromGscSdk()
        {
            var sdk = Folder("sdk");
            Environment.SetEnvironmentVariable("GSC_SDK", sdk);

            Assert.Equal(ActionResult.Success, Run(CustomActions.SearchGenetecSdk));
            Assert.Equal("1", session["GENETEC_SDK_FOUND"]);
            Assert.Equal(sdk, session["GENETEC_SDK_DIRECTORY"]);
        }

        [Fact]
        public void CopyPrivilegesFileOverwritesTheCopyInCustomActionData()
        {
            var sdk = Folder("sdk");
            var destination = Folder("destination");
            File.WriteAllText(Path.Combine(sdk, "privileges.xml"), "<privileges />");
            File.WriteAllText(Path.Combine(destination, "privileges.xml"), "old");
            Environment.SetEnvironmentVariable("GSC_SDK", sdk);
            session["CustomActionData"] = destination;

            Assert.Equal(ActionResult.Success, Run(CustomActions.CopyPrivilegesFile));
            Assert.Equal("<privileges />", File.ReadAllText(Path.Combine(destination, "privileges.xml")));
        }

        [Fact]
        public void RegistryGivesTheHighestVersionWithAnExistingFolder()
        {
            AddVersion("5.9", Folder("5.9"));
            AddVersion("5.10", Folder("5.10"));
            AddVersion("6.0", Path.Combine(root, "missing"));
            AddVersion("7.0", null);
            AddVersion("latest", Folder("latest"));

            // The result is "5.10" rather than "5.9", so versions compare as numbers, not text.
            // The "6.0" entry has no existing folder, "7.0" has no path, and "latest" is not a
            // version, so all three are skipped.
            Assert.Equal(Path.Combine(root, "5.10"), GenetecSdkSearcher.WhereIsSdkInstalled(session));
        }

        [Fact]
        public void GscSdkWinsOverTheRegistryUnlessItsFolderIsMissing()
        {
            var registered = Folder("registered");
            AddVersion("5.0", registered);

            var sdk = Folder("sdk");
            Environment.SetEnvironmentVariable("GSC_SDK", sdk);
            Assert.Equal(sdk, GenetecSdkSearcher.WhereIsSdkInstalled(session));

            Environment.SetEnvironmentVariable("GSC_SDK", Path.Combine(root, "missing"));
            // Once GSC_SDK names a folder that does not exist, the registered version is used
            // instead.
            Assert.Equal(registered, GenetecSdkSearcher.WhereIsSdkInstalled(session));
        }

        [Fact]
        public void SearchGenetecSdkWithoutSdkShowsTheBoxAndExits()
        {
            // These stale values show that a failed search overwrites both properties.
            session["GENETEC_SDK_FOUND"] = "1";
            session["GENETEC_SDK_DIRECTORY"] = "stale";

            Assert.Equal(ActionResult.UserExit, Run(CustomActions.SearchGenetecSdk));
            Assert.Equal("Missing Genetec SDK", boxCaption);
            Assert.Equal("0", session["GENETEC_SDK_FOUND"]);
            Assert.Equal("", session["GENETEC_SDK_DIRECTORY"]);
        }

        [Fact]
        public void CopyPrivilegesFileFailsWithoutSdkFileOrDestination()
        {
            Assert.Throws<ArgumentNullException>(() => GenetecSdkSearcher.CopyPrivilegesFileFromSdk(null));
            // With GSC_SDK cleared and no destination set, the copy fails instead of throwing.
            Assert.Equal(ActionResult.Failure, Run(CustomActions.CopyPrivilegesFile));

            var sdk = Folder("sdk");
            Environment.SetEnvironmentVariable("GSC_SDK", sdk);
            session["CustomActionData"] = Folder("destination");
            // The SDK folder exists but holds no privileges.xml, so the copy fails.
            Assert.Equal(ActionResult.Failure, Run(CustomActions.CopyPrivilegesFile));

            File.WriteAllText(Path.Combine(sdk, "privileges.xml"), "<privileges />");
            session["CustomActionData"] = Path.Combine(root, "missing");
            Assert.Equal(ActionResult.Failure, Run(CustomActions.CopyPrivilegesFile));
            // At least one of these failures showed a box.
            Assert.NotNull(boxCaption);
        }
    }
}
