/*
 * Exposes two installer custom actions that call GenetecSdkSearcher. One looks for the SDK folder
 * and writes the result into two session properties; when nothing is found it shows an error box
 * and returns UserExit. The other copies a file from that folder and turns the searcher's boolean
 * into Success or Failure.
 */
using System.Windows.Forms;
using Microsoft.Deployment.WindowsInstaller;

namespace SdkSearchCustomActionForInstaller
{
    public class CustomActions
    {
        /// <summary>
        /// Main method call by Wix3 installer to configure the GENETEC_SDK_FOUND and GENETEC_SDK_DIRECTORY MSI properties with the directory found if it's installed 
        /// </summary>
        [CustomAction]
        public static ActionResult SearchGenetecSdk(Session session)
        {
            session?.Log("Start of SearchGenetecSdk Custom Action");

            ActionResult result;
            // Holds the SDK folder path, or "" when none is found.
            var sdkLocation = GenetecSdkSearcher.WhereIsSdkInstalled(session);
            // Both properties are set on either branch, so FOUND is always "1" or "0" and
            // DIRECTORY is empty when nothing is found. With a null session the writes are skipped
            // and only the return value reports the outcome.
            if(!string.IsNullOrEmpty(sdkLocation))
            {
                if (session != null)
                {
                    session["GENETEC_SDK_FOUND"] = "1";
                    session["GENETEC_SDK_DIRECTORY"] = sdkLocation;
                }
                
                result = ActionResult.Success;
            }
            else
            {
                if (session != null)
                {
                    session["GENETEC_SDK_FOUND"] = "0";
                    session["GENETEC_SDK_DIRECTORY"] = "";
                }
                
                // DefaultDesktopOnly shows the box on the active desktop even though the action
                // has no owner window, and the call blocks until OK is pressed.
                MessageBox.Show(
                    "The Genetec SDK is not installed on this host. You must install the Genetec SDK (same version as your Security Center installation) before installing this package. The installation will be aborted.", 
                    "Missing Genetec SDK",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error,
                    MessageBoxDefaultButton.Button1,
                    MessageBoxOptions.DefaultDesktopOnly
                );
                
                // UserExit, not Failure, ends the installation as a user cancellation once the
                // message has been dismissed.
                result = ActionResult.UserExit;
            }
            session?.Log("End of SearchGenetecSdk Custom Action");

            return result;
        }

        [CustomAction]
        public static ActionResult CopyPrivilegesFile(Session session)
        {
            session?.Log("Start of CopyPrivilegesFile Custom Action");

            // A missing SDK, a missing source file and a copy exception all come back as false and
            // become Failure. An ArgumentNullException for a null session is not caught here.
            var result = GenetecSdkSearcher.CopyPrivilegesFileFromSdk(session) ? ActionResult.Success : ActionResult.Failure;
            
            session?.Log("End of CopyPrivilegesFile Custom Action");
			
            return result;
        }
    }
}
