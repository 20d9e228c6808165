/*
 * Prepares and starts a Remote Desktop session for one of four application editions. Under
 * ClickOnce deployment, the first run infers the edition from product codes found in the machine's
 * Uninstall registry keys and saves it to settings. Resources are then written out to the data
 * directory, and a separate thread silently uninstalls any of those legacy MSI products.
 * RegisterNativeCom registers the extracted COM DLL that matches the process bitness, and
 * LaunchApplication hands the edition's .rdp file to mstsc. Edition inference and MSI removal both
 * check against one cached set of uninstall keys.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Deployment.Application;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

using ZalneVel.GarneVio.Properties;

#endregion

namespace ZalneVel.GarneVio
{
    internal static class Common
    {
        #region Constants

        internal const string RootNamespace = "ZalneVel.GarneVio";

        #endregion



        #region Fields

        private static Assembly _thisAssembly;
        /// <summary>
        /// Built lazily by UninstallKeys and never refreshed, so a product removed later in this
        /// process still appears present.
        /// </summary>
        private static ICollection<string> _uninstallKeys;        

        #endregion



        #region External members

        internal enum VirtualKey
        {
            VirtualKey_Shift = 0x10
        }

        [DllImport("User32.dll", EntryPoint = "GetAsyncKeyState")]
        private static extern short GetAsyncKeyState(int virtualKeyCode);

        #endregion



        #region Internal properties

        /// <summary>
        /// Reflects the bitness of the running process, not of the OS, so a 32-bit process on
        /// 64-bit Windows reports false. That selects the 32-bit COM DLL and skips reading the
        /// Wow6432Node Uninstall path explicitly.
        /// </summary>
        internal static bool IsPlatform64Bit
        { get { return IntPtr.Size == 8; } }

        internal static bool IsClickOnce
        { get { return ApplicationDeployment.IsNetworkDeployed; } }

        internal static string DataDirectory
        { get {
            // Under ClickOnce this is the per-deployment data directory, otherwise the folder
            // holding this assembly; extracted files, .rdp files and the .firstRun marker all live
            // here.
            return IsClickOnce
                ? ApplicationDeployment.CurrentDeployment.DataDirectory
                : Path.GetDirectoryName(typeof(Common).Assembly.Location);
        } }

        internal static ApplicationEdition ApplicationEdition
        {
            // A missing or unparsable setting falls back to ZalneVelWeb instead of throwing.
            get
            {
                try
                {
                    return (ApplicationEdition) Enum.Parse(typeof(ApplicationEdition), Settings.Default["ApplicationEdition"] as string);
                }
                catch
                {
                    return ApplicationEdition.ZalneVelWeb;
                }
            }

            set
            {
                // Saved immediately, so an edition inferred on first run persists across launches.
                Settings.Default["ApplicationEdition"] = value.ToString();
                Settings.Default.Save();
            }
        }

        private static Assembly ThisAssembly
        { get { return _thisAssembly ?? (_thisAssembly = typeof(Common).Assembly); } }

        #endregion



        internal static void ExtractEmbeddedResources()
        {
            Assembly assembly = typeof(Common).Assembly;

            // Both COM DLL variants are written regardless of bitness; RegisterNativeCom chooses
            // one later.
            ExtractEmbeddedResource(assembly, "ZalneVel.GarneVio.NativeCOM.dll");
            ExtractEmbeddedResource(assembly, "ZalneVel.GarneVio.NativeCOM64.dll");
            
            ExtractEmbeddedResource(assembly, "ZalneVel Web SP.rdp");
            ExtractEmbeddedResource(assembly, "ZalneVel Web SR1.rdp");
            ExtractEmbeddedResource(assembly, "ZalneVel Web SR2.rdp");
            ExtractEmbeddedResource(assembly, "ZalneVel Web.rdp");

            ExtractEmbeddedResource(assembly, "AdvancedGateway.dll");
            ExtractEmbeddedResource(assembly, "CHDT.Core.dll");
            ExtractEmbeddedResource(assembly, "CHDTool.exe");
            ExtractEmbeddedResource(assembly, "CHDTool.exe.config");
        }

        /// <summary>
        /// Manifest resource names are the root namespace plus the file name, for example
        /// "ZalneVel.GarneVio.CHDTool.exe". Any failure, including a missing resource and its null
        /// stream, is swallowed, so that file is skipped and the rest are still extracted.
        /// </summary>
        internal static void ExtractEmbeddedResource(Assembly assembly, string fileName)
        {
            try
            {
                string resourceName = string.Format("{0}.{1}", RootNamespace, fileName);
                // FileMode.Create overwrites any existing copy, so each ClickOnce launch rewrites
                // every extracted file.
                string outputFilePath = string.Format("{0}\\{1}", DataDirectory, fileName);

                using (Stream resourceData = assembly.GetManifestResourceStream(resourceName))
                {
                    long length = resourceData.Length;
                    byte[] data = new byte[length];
                    resourceData.Read(data, 0, (int) length);

                    using (FileStream file = new FileStream(outputFilePath, FileMode.Create))
                    {
                        using (BinaryWriter writer = new BinaryWriter(file))
                        {
                            writer.Write(data);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        internal static void RegisterNativeCom()
        {
            string platformExtension = IsPlatform64Bit ? "64" : String.Empty;
            // On a 64-bit process with DataDirectory C:\d this yields /s
            // "C:\d\ZalneVel.GarneVio.NativeCOM64.dll", where /s suppresses regsvr32's message
            // boxes.
            string arguments = string.Format("/s \"{0}\\ZalneVel.GarneVio.NativeCOM{1}.dll\"", DataDirectory, platformExtension);

            Process regsvr32 = Process.Start("regsvr32.exe", arguments);
            // Waiting means the COM server is registered before mstsc is started.
            if (regsvr32 != null) regsvr32.WaitForExit();
        }

        internal static void LaunchApplication(ApplicationEdition applicationEdition)
        {
            switch (applicationEdition)
            {
            case ApplicationEdition.ZalneVelWeb:
                LaunchRemoteDesktopFile("ZalneVel Web.rdp");
                break;

            case ApplicationEdition.ZalneVelWebSR1:
                LaunchRemoteDesktopFile("ZalneVel Web SR1.rdp");
                break;

            case ApplicationEdition.ZalneVelWebSR2:
                LaunchRemoteDesktopFile("ZalneVel Web SR2.rdp");
                break;

            case ApplicationEdition.ZalneVelWebSP:
                LaunchRemoteDesktopFile("ZalneVel Web SP.rdp");
                break;

            default:
                // Only reachable for a value outside the four named editions, such as one cast
                // from an integer.
                throw new ArgumentOutOfRangeException("applicationEdition");
            }
        }

        internal static void LaunchRemoteDesktopFile(string fileName)
        {
            // The path is quoted because the .rdp file names contain spaces; mstsc is started
            // without waiting for it.
            Process.Start("mstsc.exe", string.Format("\"{0}\\{1}\"", DataDirectory, fileName));
        }

        internal static bool GetAsyncKeyState(VirtualKey virtualKey)
        { return (GetAsyncKeyState((int) virtualKey) & 0x8000) != 0; }

        internal static void DoFirstRunIfNecessary()
        {
            string firstRunFilePath = string.Format("{0}\\.firstRun", DataDirectory);

            if (File.Exists(firstRunFilePath))
                return;

            // The marker is created only after DoFirstRun returns, so if inference throws, it is
            // attempted again on the next launch.
            DoFirstRun();

            using (FileStream file = File.Create(firstRunFilePath))
            {
                file.Close();
            }
        }

        internal static void DoFirstRun()
        {
            InferEdition();
        }

        private static void InferEdition()
        {
            // SortedDictionary orders keys by enum value (Web 0, SR2 1, SR1 2, SP 3), so the
            // reverse checks SP, SR1, SR2, then Web. For example, with both SR2 and SR1 installed,
            // SR1 wins. If none is found, the saved setting is left unchanged.
            foreach (ApplicationEdition applicationEdition in _installerCodes.Keys.Reverse())
            {
                if (IsLegacyMsiInstalled(applicationEdition))
                {
                    ApplicationEdition = applicationEdition;
                    break;
                }
            }
        }

        private static ICollection<string> UninstallKeys
        {
            get
            {
                if (_uninstallKeys == null)
                {
                    // Product codes are matched case-insensitively, since registry key names are
                    // case-insensitive.
                    _uninstallKeys = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
                    foreach (string uninstallRegistryPath in GetUninstallRegistryPaths())
                    {
                        // A path that cannot be opened or enumerated is skipped, leaving only the
                        // keys collected from the other path.
                        try
                        {
                            using (Microsoft.Win32.RegistryKey uninstallKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(uninstallRegistryPath))
                            {
                                if (uninstallKey != null)
                                {
                                    try
                                    {
                                        foreach (string identifyingNumber in uninstallKey.GetSubKeyNames())
                                        {
                                            _uninstallKeys.Add(identifyingNumber);
                                        }
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }

                return _uninstallKeys;
            }
        }

        private static IEnumerable<string> GetUninstallRegistryPaths()
        {
            // Only a 64-bit process needs the Wow6432Node path to see 32-bit installs; the native
            // path is read in every case.
            if (IsPlatform64Bit)
                yield return @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

            yield return @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        }

        private static readonly SortedDictionary<ApplicationEdition, string> _installerCodes = new SortedDictionary<ApplicationEdition, string>
        {
            { ApplicationEdition.ZalneVelWeb, "{029E62AB-18E4-4973-8D28-A24957B8BC60}" },
            { ApplicationEdition.ZalneVelWebSR1, "{6646EE35-AAA2-45C3-A3B4-E2C3E170D379}" },
            { ApplicationEdition.ZalneVelWebSR2, "{15F94108-5E19-4553-8A5E-B6327D90CF83}" },
            { ApplicationEdition.ZalneVelWebSP, "{496E6E56-0FD4-4DE9-A9DE-433491F266FB}" }
        };

        private static bool IsLegacyMsiInstalled(ApplicationEdition applicationEdition)
        { return UninstallKeys.Contains(_installerCodes[applicationEdition]); }

        public static void RemoveLegacyMsis()
        {
            // A new Thread is a foreground thread by default, so the process stays alive after
            // Main returns until every uninstall finishes, while mstsc is launched in parallel.
            new Thread(RemoveLegacyMsisThread).Start();
        }

        public static void RemoveLegacyMsisThread()
        {
            foreach (ApplicationEdition applicationEdition in _installerCodes.Keys.Where(IsLegacyMsiInstalled))
            {
                try
                {
                    // /x uninstalls by product code, /qn runs with no UI, and
                    // REBOOT=ReallySuppress prevents a restart.
                    string arguments = string.Format("/x {0} REBOOT=ReallySuppress /qn", _installerCodes[applicationEdition]);

                    Process msiexec = Process.Start("msiexec", arguments);
                    if (msiexec != null) msiexec.WaitForExit();
                }
                catch (Exception)
                {
                    // A failure to start msiexec ends the whole loop, so later editions are not
                    // attempted.
                    return;
                }
            }
        }
    }
}
