// Stand-in for the ClickOnce runtime's ApplicationDeployment, which Mono's System.Deployment lacks.
// The program counts as network-deployed when CLICKONCE_DATA_DIRECTORY names the deployment's data
// folder; unset, it is a plain copy.

#region Using Directives

using System;

#endregion

namespace System.Deployment.Application
{
    /// <summary>
    /// The current ClickOnce deployment, as far as the launcher asks about it.
    /// </summary>
    public sealed class ApplicationDeployment
    {
        private const string DataDirectoryVariable = "CLICKONCE_DATA_DIRECTORY";

        public static bool IsNetworkDeployed
        { get { return !string.IsNullOrEmpty(Environment.GetEnvironmentVariable(DataDirectoryVariable)); } }

        public static ApplicationDeployment CurrentDeployment
        { get { return new ApplicationDeployment(); } }

        public string DataDirectory
        { get { return Environment.GetEnvironmentVariable(DataDirectoryVariable); } }
    }
}
