/*
 * Entry point that, when ClickOnce-deployed, runs first-run inference, extraction and legacy
 * uninstall, then registers the COM DLL and launches the saved edition. Holding Shift at startup
 * opens a dialog first, and any result but OK exits without launching. Any exception is shown in a
 * message box.
 */
#region Using Directives

using System;
using System.Windows.Forms;

#endregion

namespace ZalneVel.GarneVio
{
    /// <summary>
    /// Declaration order sets the values that Common's SortedDictionary sorts on, so SR2 sorts
    /// before SR1.
    /// </summary>
    internal enum ApplicationEdition
    {
        ZalneVelWeb = 0,
        ZalneVelWebSR2,
        ZalneVelWebSR1,
        ZalneVelWebSP
    }

    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            try
            {
                if (Common.IsClickOnce)
                {
                    Common.DoFirstRunIfNecessary();
                    Common.ExtractEmbeddedResources();
                    Common.RemoveLegacyMsis();
                }

                // Shift is checked after the ClickOnce setup, so extraction and uninstall still
                // happen even if the dialog is cancelled.
                if (Common.GetAsyncKeyState(Common.VirtualKey.VirtualKey_Shift) && !ShowUserInterface()) return;

                Common.RegisterNativeCom();
                Common.LaunchApplication(Common.ApplicationEdition);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Unexpected");
            }
        }

        private static bool ShowUserInterface()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(true);

            using (UserInterface userInterface = new UserInterface())
            {
                return userInterface.ShowDialog() == DialogResult.OK;
            }
        }
    }
}
