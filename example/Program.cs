using System;
using Microsoft.Deployment.WindowsInstaller;

namespace SdkSearchCustomActionForInstaller.Example
{
    /// <summary>
    /// Plays the installer's part: runs SearchGenetecSdk, then, as a deferred action with the
    /// destination folder in CustomActionData, CopyPrivilegesFile.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("Usage: SdkSearchCustomActionForInstaller.Example.exe <destination folder>");
                return 1;
            }

            var session = new Session();
            session["CustomActionData"] = args[0];

            var searchResult = CustomActions.SearchGenetecSdk(session);
            Console.WriteLine($"SearchGenetecSdk: {searchResult}");
            Console.WriteLine($"GENETEC_SDK_FOUND: {session["GENETEC_SDK_FOUND"]}");
            Console.WriteLine($"GENETEC_SDK_DIRECTORY: {session["GENETEC_SDK_DIRECTORY"]}");
            // Setup stops when the search does not succeed.
            if (searchResult != ActionResult.Success)
            {
                return 1;
            }

            var copyResult = CustomActions.CopyPrivilegesFile(session);
            Console.WriteLine($"CopyPrivilegesFile: {copyResult}");
            return copyResult == ActionResult.Success ? 0 : 1;
        }
    }
}
