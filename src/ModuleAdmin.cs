/*
 * Asks the user to confirm, then writes a browser-emulation DWORD for each of four fixed
 * executable names under the machine-wide Internet Explorer FEATURE_BROWSER_EMULATION registry
 * key. Main shows a Yes/No box and, unless No is chosen, calls SetIE8KeyforWebBrowserControl. That
 * method picks the 64-bit (Wow6432Node) or 32-bit key path, reads each name's current value,
 * writes the target number when it differs, and reads it back. Two strings built during the loop
 * decide the final success or failure box: setting logs what was seen and done, and msg collects
 * names whose read-back was empty. fnDebug sends progress text to the debug output.
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.Win32;
using System;
using System.Diagnostics;


namespace QBORegistryFixAdmin
{
    internal static class ModuleAdmin
    {
        /// <summary>
        /// Holds the MsgBox result as an int so it can be compared with MsgBoxResult.No.
        /// </summary>
        private static int RetB;
        private const string NIL = "";
        private const string NL = "\r\n";
        /// <summary>
        /// The command-line arguments as one string from Interaction.Command, read when the class
        /// is initialized.
        /// </summary>
        private static string myCommand = Interaction.Command();

        [STAThread]
        public static void Main()
        {
            // Only an explicit No ends the app; Yes falls through to the registry update.
            RetB = (int)Interaction.MsgBox("Change registry for QBO Authentication fix (As admin), Continue?", MsgBoxStyle.YesNo);
            if (RetB == (int)MsgBoxResult.No)
                ProjectData.EndApp();
            SetIE8KeyforWebBrowserControl();
        }

        /// <summary>
        /// The default pMSIEVer "11000" is both the text compared against existing values and the
        /// source of the DWORD that is written.
        /// </summary>
        public static void SetIE8KeyforWebBrowserControl(string appName = "", string pMSIEVer = "11000")
        {
            fnDebug("Set IE Key for Web Browser Control Entered App=" + appName + " Ver=" + pMSIEVer);
            string msg;
            // The value names are built by appending ".exe" to each entry, for example
            // "IIFImporter.exe".
            string[] ListApp = Strings.Split("IIFImporter,TransImporterQBO,eIntegratorQBO,MeterBillingMgrByPage", ",");

            string setting = "";


            // An empty appName defaults to the current process name plus ".exe", which is only
            // logged, because the loop below replaces appName with each ListApp entry.
            if (Operators.CompareString(appName, NIL, false) == 0)
            {
                appName = Process.GetCurrentProcess().ProcessName + ".exe";
                fnDebug("Set IE Key for Web Browser Control New Name=" + appName + " Ver=" + pMSIEVer);
            }

            msg = "";


            RegistryKey registryKey = null;
            try
            {
                if (System.Environment.Is64BitOperatingSystem)
                {
                    fnDebug("Set IE Key for Web Browser Control 64 bit ");
#pragma warning disable CA1416 // Validate platform compatibility
                    // The key is opened writable under HKLM. OpenSubKey returns null when the key
                    // is absent, which is handled below, and a permission failure throws into the
                    // catch block.
                    registryKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Wow6432Node\\Microsoft\\Internet Explorer\\MAIN\\FeatureControl\\FEATURE_BROWSER_EMULATION", true);
#pragma warning restore CA1416 // Validate platform compatibility
                    // Only the 64-bit path adds this line to the summary log.
                    setting += "64 Bit Windows" + NL;
                }
                else
                {
                    fnDebug("Set IE Key for Web Browser Control 32 bit ");
#pragma warning disable CA1416 // Validate platform compatibility
                    registryKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Internet Explorer\\Main\\FeatureControl\\FEATURE_BROWSER_EMULATION", true);
#pragma warning restore CA1416 // Validate platform compatibility
                }
                fnDebug("Set IE Key for Web Browser Control Key Openned " + (registryKey == null ? NIL : registryKey.ToString()));

                // If the key is missing, the failure is reported and no value is written.
                if (registryKey == null)
                {
                    msg = "Set IE Key for Web Browser Control Application Admin Settings Failed - Address Not found";
                    Interaction.MsgBox(msg, MsgBoxStyle.OkOnly);
                    fnDebug("Set IE Key for Web Browser Control Application Admin Settings Failed - Address Not found");
                }
                else
                {
                    foreach (string fName in ListApp)
                    {
                        appName = fName + ".exe";
                        // GetValue returns null for a missing name and Convert.ToString turns that
                        // into "", so absent entries take the IsNullOrEmpty branch. A stored DWORD
                        // 11000 reads as "11000", so it compares equal as text.
                        string value = Convert.ToString(registryKey.GetValue(appName));
                        setting += "Program Key=" + appName + "/" + value + NL;

                        // CompareString with false does a case-sensitive text comparison, where 0
                        // means equal.
                        if (Operators.CompareString(value, pMSIEVer, false) == 0)
                        {
                            setting += "Already Set for " + pMSIEVer + NL;
                            fnDebug("Set IE Key for Web Browser Control Application Admin key already set ");
                        }
                        else
                        {
                            if (string.IsNullOrEmpty(value))
                            {
                                fnDebug("Set IE Key for Web Browser Control Application Admin key being set ");
                                setting += "Setting new  " + appName + " to " + pMSIEVer + NL;
#pragma warning disable CA1416 // Validate platform compatibility
                                // Conversion.Val("11000") gives 11000.0, which is rounded to 11000
                                // and cast with overflow checking, so a number beyond int range
                                // throws into the catch block.
                                registryKey.SetValue(appName, checked((int)Math.Round(Conversion.Val(pMSIEVer))), RegistryValueKind.DWord);
#pragma warning restore CA1416 // Validate platform compatibility
                            }
                            else if (Operators.CompareString(value, pMSIEVer, false) != 0)
                            {
                                fnDebug("Set IE Key for Web Browser Control Application Admin key being set since not the same " + value + "<>" + pMSIEVer);
                                setting += "Setting " + appName + " to " + pMSIEVer + NL;
#pragma warning disable CA1416 // Validate platform compatibility
                                registryKey.SetValue(appName, checked((int)Math.Round(Conversion.Val(pMSIEVer))), RegistryValueKind.DWord);
#pragma warning restore CA1416 // Validate platform compatibility
                            }
                            // Reading the value back confirms the write: an equal value means
                            // success, an empty one is added to msg, and any other text triggers
                            // one more write.
                            value = Convert.ToString(registryKey.GetValue(appName));
                            if (Operators.CompareString(value, pMSIEVer, false) == 0)
                                fnDebug("Set IE Key for Web Browser Control Application Admin Settings Applied Successfully");
                            else if (Operators.CompareString(value, NIL, false) == 0)
                            {
                                fnDebug("Set IE Key for Web Browser Control Application Admin Settings Failed, Ref: " + value);
                                msg = msg + appName + " " + value + NL;
                                Interaction.MsgBox("QBO Registry Fix Set IE Key for Web Browser Control Application Settings Failed, Ref: " + value, MsgBoxStyle.OkOnly);
                            }
                            else
                            {
                                fnDebug("Set IE Key for Web Browser Control Application Admin key being set 2 ");
                                setting += "Setting (2) " + appName + " to " + pMSIEVer + NL;
#pragma warning disable CA1416 // Validate platform compatibility
                                // This third write is not read back.
                                registryKey.SetValue(appName, checked((int)Math.Round(Conversion.Val(pMSIEVer))), RegistryValueKind.DWord);
#pragma warning restore CA1416 // Validate platform compatibility
                            }

                        }
                    }

                    // Any entry in msg makes the final box a failure report that lists those names
                    // plus the setting log; otherwise the box reports success with the log.
                    if (Operators.CompareString(msg, NIL, false) != 0)
                        Interaction.MsgBox("Failed" + NL + msg + NL + setting, MsgBoxStyle.OkOnly);
                    else
                        Interaction.MsgBox("Applied Successfully" + setting, MsgBoxStyle.OkOnly);

                }
            }
            catch (Exception ex)
            {
                // SetProjectError and ClearProjectError keep the VB Err object in step with the
                // exception handled here.
                ProjectData.SetProjectError(ex);
                fnDebug("Set IE Key for Web Browser Control Application Admin Settings Failed " + ex.Message);
                Interaction.MsgBox("QBO Registry Fix Set IE Key for Web Browser Control Application Settings Failed " + ex.Message, MsgBoxStyle.OkOnly);
                ProjectData.ClearProjectError();
            }
            finally
            {
                // Closing here releases the key handle whether the update succeeded, found no key
                // or threw.
                if (registryKey != null)
                {
                    registryKey.Close();
                }
            }
        }

        /// <summary>
        /// Starts pName, or "QBORegistryFix.exe" when pName is empty, through the shell with the
        /// "runas" verb, which asks Windows to run it elevated.
        /// </summary>
        private static void LaunchAs(string pName)
        {
            if (Operators.CompareString(pName, NIL, false) == 0)
            {
                pName = "QBORegistryFix.exe";
            }
            ProcessStartInfo processStartInfo = new ProcessStartInfo();
            processStartInfo.UseShellExecute = true;
            processStartInfo.FileName = pName;
            processStartInfo.WindowStyle = ProcessWindowStyle.Normal;
            processStartInfo.Verb = "runas";
            Process.Start(processStartInfo);
        }

        /// <summary>
        /// Debug.WriteLine only emits output when DEBUG is defined, so release builds log nothing.
        /// </summary>
        public static void fnDebug(string pId)
        {
            Debug.WriteLine(pId);
        }
    }
}
