// Stand-in for Windows Installer's session API (the WiX 3 SDK's Microsoft.Deployment.WindowsInstaller),
// whose real assembly calls msi.dll and so runs only inside Windows Installer. It holds only what
// src/ calls: the log goes to standard output and the properties live in memory.
using System;
using System.Collections.Generic;

namespace Microsoft.Deployment.WindowsInstaller
{
    /// <summary>
    /// What a custom action tells the installer.
    /// </summary>
    public enum ActionResult
    {
        Success,
        UserExit,
        Failure
    }

    /// <summary>
    /// Marks a method that the installer may call as a custom action.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomActionAttribute : Attribute
    {
    }

    /// <summary>
    /// The data that the installer hands to a deferred custom action.
    /// </summary>
    public sealed class CustomActionData
    {
        private readonly string data;

        public CustomActionData(string data)
        {
            this.data = data;
        }

        public override string ToString()
        {
            return data;
        }
    }

    /// <summary>
    /// The installer session that a custom action runs in.
    /// </summary>
    public sealed class Session
    {
        private readonly Dictionary<string, string> properties = new Dictionary<string, string>();

        /// <summary>
        /// A property of the session; one never set reads "".
        /// </summary>
        public string this[string property]
        {
            get
            {
                return properties.TryGetValue(property, out var value) ? value : "";
            }
            set
            {
                properties[property] = value;
            }
        }

        /// <summary>
        /// The value of the "CustomActionData" property, as the installer hands it to a deferred action.
        /// </summary>
        public CustomActionData CustomActionData => new CustomActionData(this["CustomActionData"]);

        /// <summary>
        /// Writes a line to the installer's log, here standard output.
        /// </summary>
        public void Log(string msg)
        {
            Console.WriteLine(msg);
        }
    }
}
