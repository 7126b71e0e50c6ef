/*
 * Locates an installed SDK folder from two sources and can copy privileges.xml out of it.
 * GetSdkLocations collects candidates in a fixed order: the GSC_SDK environment variable first,
 * then the newest versioned registry entry under HKLM. ValidateAndTraceSdkLocation returns the
 * first candidate that exists on disk, or an empty string. CopyPrivilegesFileFromSdk runs that
 * search again and copies the file to the folder given by the custom action data. Elsewhere the
 * session is used only for logging and may be null, but the copy also reads its destination from
 * it and rejects null.
 */
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace SdkSearchCustomActionForInstaller
{
    public static class GenetecSdkSearcher
    {
        private const string InstallationRegistryKey = @"SOFTWARE\Genetec\Security Center\";
        /// <summary>
        /// GetSdkLocations uses this path only when the process is not 64-bit, and the one above
        /// otherwise.
        /// </summary>
        private const string InstallationRegistryKeyX32Bit = @"SOFTWARE\Wow6432Node\Genetec\Security Center\";
        private const string SdkEnvironmentalVariable = "GSC_SDK";
        /// <summary>
        /// Name of the registry value read from each version subkey to get the folder.
        /// </summary>
        private const string SdkInstallPathName = "Installation Path";
        
        /// <summary>
        /// Search Sdk installed folder.
        /// </summary>
        /// <param name="session">Trace logger</param>
        /// <returns>Sdk installation folder, or an empty string if not found</returns>
        public static string WhereIsSdkInstalled(Session session)
        {
            var sdkLocations = GetSdkLocations(session);
            
            return ValidateAndTraceSdkLocation(sdkLocations, session);
        }

        /// <summary>
        /// Copy Privileges.xml default file to custom folder from Sdk
        /// </summary>
        /// <param name="session">Trace logger</param>
        /// <returns>If it succeed</returns>
        public static bool CopyPrivilegesFileFromSdk(Session session)
        {
            // The other methods accept a null session because they only log with it, but here the
            // session also supplies CustomActionData, so a null session fails at once.
            if (session == null)
            {
                throw new ArgumentNullException(nameof(session));
            }
            var sdkLocation = WhereIsSdkInstalled(session);
            if (string.IsNullOrEmpty(sdkLocation))
            {
                session.Log("Genetec SDK is not installed or not found. Impossible to find the privileges.xml file.");
                return false;
            }

            var sourcePath = Path.Combine(sdkLocation, "privileges.xml");

            if (System.IO.File.Exists(sourcePath) == false)
            {
                session.Log($"File {sourcePath} not found. Impossible to copy it.");
                return false;
            }

            try
            {
                // The text of CustomActionData is used as the destination folder, and
                // privileges.xml is joined onto it.
                var destinationPath = session.CustomActionData.ToString();
                
                session.Log($"Trying to copy file {sourcePath} to directory {destinationPath}");
                // The overwrite flag is true, so an existing privileges.xml at the destination is
                // replaced instead of causing an IOException.
                System.IO.File.Copy(sourcePath, Path.Combine(destinationPath, "privileges.xml"), true);
                session.Log("File successfully copied");
                return true;
            }
            catch (Exception e)
            {
                session.Log($"An error occurred while copying file: {e.Message}");
                // The box blocks until it is dismissed; false is then returned, so the custom
                // action reports Failure.
                MessageBox.Show($"Exception: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// Get Installation Path of latest SDK version from Registry
        /// </summary>
        /// <param name="registryKeyName">Registry string value</param>
        /// <param name="session">Trace logger</param>
        /// <returns>Registry value content</returns>
        private static string GetLatestSdkLocationFromRegistry(string registryKeyName, Session session)
        {
            // OpenSubKey returns null when the key is missing. The finally block disposes the key
            // on every path, including the early null return.
            var registryKey = Registry.LocalMachine.OpenSubKey(registryKeyName);
            try
            {
                if (registryKey == null)
                {
                    return null;
                }
                session?.Log($"Looking inside the registry: {registryKey.Name}");

                // Each subkey whose name parses as a Version, such as "5.9" or "5.10", becomes a
                // candidate. Names that don't parse map to null and are removed by the Where
                // below.
                var versionPaths = registryKey.GetSubKeyNames().Select(s =>
                {
                    if (!Version.TryParse(s, out var version))
                        return null;

                    using (var subkey = registryKey.OpenSubKey(s))
                    {
                        if (subkey == null)
                        {
                            session?.Log($"ERROR: An error occurred while opening subkey '{s}' of registry key '{registryKey}'");
                            return null;
                        }

                        if (subkey.GetValue(SdkInstallPathName) == null)
                        {
                            session?.Log($"Key '{subkey}' does not contain value '{SdkInstallPathName}', skipping...");
                            return null;
                        }

                        var installationPath = subkey.GetValue(SdkInstallPathName).ToString();
                        // Only paths that exist on disk become candidates, so a newer version
                        // whose folder is gone loses to an older valid one.
                        if (!string.IsNullOrEmpty(installationPath) && Directory.Exists(installationPath))
                        {
                            session?.Log($"The InstallationPath is found and the directory exists at: {installationPath} version: {version}");
                            return new
                            {
                                Version = version,
                                InstallationPath = installationPath
                            };
                        }

                        session?.Log("The Installation path is invalid at: " + installationPath);

                        return null;
                    }

                }).Where(v => v != null).ToList();

                // The sort compares Version objects, not strings: 5.10 has minor 10, so it ranks
                // above 5.9, whereas a string sort would pick 5.9. An empty list gives null.
                return !versionPaths.Any() ? null : versionPaths.OrderByDescending(v => v.Version).FirstOrDefault()?.InstallationPath;
            }
            finally
            {
                registryKey?.Dispose();
            }
        }

        /// <summary>
        /// Look in the registry/environment for the Sdk installation paths that need to be analyzed next.
        /// </summary>
        /// <param name="session">Logging service</param>
        /// <returns>Sdk installation paths</returns>
        private static IEnumerable<string> GetSdkLocations(Session session)
        {
            // The order of insertion sets the priority. The environment value goes in before the
            // registry result, and the validator returns the first candidate that exists.
            var sdkLocations = new List<string>();

            // Retrieve environment variables
            var sdkEnvVariable = Environment.GetEnvironmentVariable(SdkEnvironmentalVariable);
            // A value that is present is added without any check; it is validated only later in
            // ValidateAndTraceSdkLocation.
            if (sdkEnvVariable != null)
            {
                session?.Log(
                    $"The Sdk folder location was found using the Environmental Variable {SdkEnvironmentalVariable} = {sdkEnvVariable}");
                sdkLocations.Add(sdkEnvVariable);
            }
            else
            {
                session?.Log($"{SdkEnvironmentalVariable} environment variable not found");
            }

            // Retrieve registry entry for SDK Location
            var registryEntryName =
                Environment.Is64BitProcess ? InstallationRegistryKey : InstallationRegistryKeyX32Bit;
            // The helper already keeps only existing directories, so this candidate is checked on
            // disk a second time during validation.
            var latestSdkLocation = GetLatestSdkLocationFromRegistry(registryEntryName, session);
            if (!string.IsNullOrEmpty(latestSdkLocation))
            {
                session?.Log(
                    $"The Sdk folder location \"{latestSdkLocation}\" was found using the registry location \"{registryEntryName}\"");
                sdkLocations.Add(latestSdkLocation);
            }
            else
            {
                session?.Log("Sdk folder location not found in the registry");
            }

            // Did we found something aware potential locations for the SDK
            session?.Log(
                !sdkLocations.Any()
                    ? "ERROR: Security Center SDK not found."
                    : $"{sdkLocations.Count} potential locations found for the SDK. Verifying them...");
            return sdkLocations;
        }

        /// <summary>
        /// Iterates through the list of potential SDK locations and check whether SDK is installed in any of them. This method still
        /// stops on the first found SDK location.
        /// </summary>
        /// <param name="sdkLocations">Potentials locations</param>
        /// <param name="session">Logging service</param>
        private static string ValidateAndTraceSdkLocation(IEnumerable<string> sdkLocations, Session session)
        {
            // Example: if GSC_SDK points to a deleted folder and the registry gives an existing
            // one, the first is logged and skipped and the second is returned.
            foreach (var sdkLocation in sdkLocations)
            {
                session?.Log("Checking SDK Location " + sdkLocation);
                if (string.IsNullOrEmpty(sdkLocation))
                {
                    session?.Log("ERROR: the Sdk location found is empty.");
                    continue;
                }

                if (Directory.Exists(sdkLocation))
                {
                    session?.Log("Sdk location exists. Assuming that the SDK is correctly installed there.");
                    return sdkLocation;
                }

                session?.Log("Sdk locations does not exist on this host. Skipping this location.");
            }
            session?.Log("Any of the potential SDK locations exists. SDK does not seem to be installed on this host");
            // The not-found value is an empty string, not null; callers test for it with
            // IsNullOrEmpty.
            return "";
        }
    }
}
