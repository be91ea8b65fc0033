/*
 * Runs post-install setup for a signing component from command-line arguments. ConfigureComponent
 * first stores the installer folder, the target folder and the language in static fields. It then
 * adds an embedded root certificate to the machine store, offers to run driver installers found in
 * the installer folder, optionally puts a browser shortcut on the desktop, and hands each .pfx
 * file in that folder to a helper program in the target folder. Each step has its own try block,
 * so a failing step shows an error box and the next step still runs. The final message box is in
 * English or, for language MKI, in the MKI text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;

namespace JalraRix
{
    public static class Configuration
    {
        /// <summary>
        /// Folder holding the installer files. It stays null when args has fewer than two entries,
        /// which makes the driver and PFX steps return at once and ExistsInSourceDirectory report
        /// false.
        /// </summary>
        private static string sInstallerPath=null;
        /// <summary>
        /// Folder where the helper program and the shortcut icon are looked up. It is null unless
        /// args has at least three entries.
        /// </summary>
        private static string sTargetPath=null;
        /// <summary>
        /// Language code, compared case-insensitively with MKI. Any other value, including the
        /// default EN, selects the English texts.
        /// </summary>
        private static string sLng="EN";
        public static void ConfigureComponent(string[] args) 
        {
            bool ieShortcut=false;
            // args[0] is never read. Positions 1 to 4 are optional and each needs all the ones
            // before it; for example, args of length 3 sets both paths but keeps language EN and
            // no shortcut.
            if (args.Length>1) {
                sInstallerPath=args[1];
            }
            if (args.Length > 2)
            {
                sTargetPath = args[2];
            }            
            if (args.Length > 3)
            {
                sLng = args[3];
            }
            
            if (args.Length>4) {
                // This is an exact, case-sensitive match, so only the string ieshortcut turns the
                // shortcut step on.
                ieShortcut=(args[4] == "ieshortcut");
            }

            // Install trusted certificate for HTTPS communication with local web server
            try {
                // InstallTrustedCertificateForHTTPS catches and shows its own errors inside its
                // body, so a store failure is reported there rather than by this handler.
                InstallTrustedCertificateForHTTPS();
            } catch (Exception ex) {
                System.Windows.Forms.MessageBox.Show("Error installing trusted root certificate for local HTTPS: $" + ex.Message, "Digital signature component configuration",System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
            // Install drivers
            try {
                DriverInstall();
            } catch (Exception ex) {
                System.Windows.Forms.MessageBox.Show("Error installing drivers': $" + ex.Message, "Digital signature component configuration",System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }


            // Create IE shortcut                        
            try {
                // The shortcut step reads the registry and writes a COM shell link. Any exception
                // from it lands in this handler, so the PFX step still runs.
                if (ieShortcut) {
                    CreateInternetExplorerShortcut();                
                }
            } catch (Exception ex) {
                System.Windows.Forms.MessageBox.Show("Error creating IE shortcut': $" + ex.Message, "Digital signature component configuration",System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
            
            // Install PFX certificates
            try {
                // This step is reached even when earlier steps failed, since each step is caught
                // on its own.
                CertificateInstall();                
            } catch (Exception ex) {
                System.Windows.Forms.MessageBox.Show("Error installing PFX certificates': $" + ex.Message, "Digital signature component configuration",System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }

            // Finish message
            string message = "Thank you for completing the installation. All settings on your computer required " +
                             "for reading the installed certificate have been done. To assure that the installation "+
                             "has been done successfully, please close all windows of your default browser and log in to "+
                             "the e-banking service through the icon installed on your desktop.";
            // ToUpper makes the check case-insensitive, so mki and Mki both pick the MKI text.
            if (sLng.ToUpper() == "MKI")
            {
                message = "Ви благодариме за инсталацијата. Направени се и подесувањата на Вашиот компјутер кои се неопходни за користење на " +
                          "инсталираниот сертификат. За да се уверите дека инсталацијата е успешна Ве молиме затворете ги сите прозорци " +
                          "на прелистувачот и најавете се на сервисот за електронско банкарство преку иконата која е поставена на Вашиот desktop.";
            }
            System.Windows.Forms.MessageBox.Show(message,"Digital signature component. Configuration completed.",System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information  );
            
        }

        /// <summary>
        /// Returns false without touching the file system when no installer folder was given.
        /// Otherwise it checks for file f directly inside that folder.
        /// </summary>
        private static bool ExistsInSourceDirectory(string f) {
            if (String.IsNullOrEmpty(sInstallerPath)) {
                return false;
            }
            return (File.Exists( Path.Combine(sInstallerPath,f) ));
        }

        private static void InstallTrustedCertificateForHTTPS() {
            
            try {
                
                // The certificate comes from the embedded resources, not from the installer
                // folder, so this step runs even when no arguments were passed.
                X509Certificate2 Cert = new X509Certificate2(Properties.Resources.RalnevanEbankLocalRootCA);
                // The LocalMachine Root store applies to every user of the machine. Opening it
                // ReadWrite needs the rights to change it, and a failure is caught below.
                X509Store Store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
                Store.Open(OpenFlags.ReadWrite);
                Store.Add(Cert);
                Store.Close();
            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show("Error installing Trusted Certificate for local HTTPS communication': $" + e.Message, "Digital signature component configuration",System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        private static void DriverInstall() {

            // With no installer folder there is nowhere to look, so no prompt appears.
            if (String.IsNullOrEmpty(sInstallerPath)) {
                return;
            }
             // Ask for driver installation            
            bool x64Os = System.Environment.Is64BitOperatingSystem;
            // Candidates are tried in list order: first the fixed setup file name, then one client
            // package chosen by OS version and bitness.
            List<string> installers= new List<string>();

            string installerFile="ePass2003-Setup.exe";            
            installers.Add(installerFile);
            
            // XP = 5.1, Vista = 6.0
            if (System.Environment.OSVersion.Version.Major +  System.Environment.OSVersion.Version.Minor/10.0 < 6.1 ) {
                // For example, a 64-bit OS yields PKIClient-x64-4.55.msi here.
                installerFile= "PKIClient" + (x64Os ? "-x64-":"-x32-") + "4.55.msi";
            } else {
                installerFile="PKIClient" + (x64Os ? "-x64-":"-x32-") + "5.1-SP1.msi";
            }
            installers.Add(installerFile);

            string message;
            foreach (string f in installers) {
                // Files missing from the installer folder are skipped without a prompt.
                if (ExistsInSourceDirectory(f))  {

                    if (sLng.ToUpper() == "MKI")
                    {
                        message = "Доколку вашиот сертификат е издаден на USB токен, морате да ги инсталирате соодветните драјвери доколку досега го немате сторено тоа. " +
                                  "Дали сакате сега да го инсталирате драјверот '" + f + "'?";
                    }
                    else
                    {
                        message = "If your certificate is stored on an USB token you must install USB token device drivers. " +
                                  "Do you want to install '" + f + "' driver now?";                    
                    }

                    // Each file gets its own Yes/No prompt, and No skips only that file.
                    if (System.Windows.Forms.MessageBox.Show(message, "Digital signature component configuration", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes){

                        try
                        {
                            // WaitForExit holds the loop until the installer ends, so installers
                            // never run at the same time. A start failure is shown and the loop
                            // goes on.
                            System.Diagnostics.Process.Start(Path.Combine(sInstallerPath, f)).WaitForExit();
                        }
                        catch (Exception e)
                        {
                            System.Windows.Forms.MessageBox.Show("Error installing token driver '" + f +"': $" + e.Message, "Digital signature component configuration",System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                        }
                    }
                }
            }
        }
        // Install PFX certificates found in the installer directory
        public static void CertificateInstall() {


            // Returns before any search when no installer folder was given.
            if ( String.IsNullOrEmpty(sInstallerPath)) {                
                return;
            }
            // Only .pfx files directly in the installer folder are found; subfolders are not
            // searched.
            string[] pfxFiles = Directory.GetFiles(sInstallerPath,"*.pfx", SearchOption.TopDirectoryOnly);

            // When no PFX file exists, the user is not asked anything.
            if (pfxFiles == null || pfxFiles.Length == 0) {
                return;
            }

            // Ask for certificate installation


            string message;
             if (sLng.ToUpper() == "MKI")
            {
                message = "За да можете да реализирате плаќања преку овој компјутер потребно е да го инсталирате сертификатот кој е на CD-то доделено од Example Finance и да ги" +
                          " следите чекорите од упатството за инсталација. Дали сте согласни?";
            }
            else
            {
                message = "In order to execute e-banking payments using this computer, the system requires the CD certificate provided to you from Example Finance to be installed. If you agree please " +
                          "follow the steps from the instructions for installation. Do you agree?";
            }

            // A single consent covers all files, and any answer other than Yes ends the step.
            if (System.Windows.Forms.MessageBox.Show(message, "Digital signature component configuration", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) != System.Windows.Forms.DialogResult.Yes) {                                
                return;
            }

         
            // Each file gets its own helper run. A failure on one file shows an error and the loop
            // moves on to the next.
            foreach (string pfxFile in pfxFiles) {
                try
                {
                    // The helper is started from sTargetPath with the language code and the quoted
                    // full file path, so for language MKI and a.pfx the arguments are MKI followed
                    // by the quoted path of a.pfx. The quotes keep a path with spaces as one
                    // argument.
                    System.Diagnostics.Process.Start(Path.Combine(sTargetPath, "SbInstallCertificate.exe"), sLng + " \"" + pfxFile + "\"").WaitForExit();
                }
                catch (Exception e)
                {
                    System.Windows.Forms.MessageBox.Show("Error installing pfx certificate': $" + e.Message, "Digital signature component configuration",System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Writes a .lnk file to the current user's desktop that starts the browser with the
        /// e-banking address and the icon from the target folder.
        /// </summary>
        public static void CreateInternetExplorerShortcut() {
            // Create IE shortcut
            
            string desktopPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory);
            // Reads the Path value of the browser's App Paths key. If the key or value is absent,
            // GetValue returns null and the Replace call below throws, which ConfigureComponent
            // then reports.
            string iePath = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\IEXPLORE.EXE\", @"Path", null);            
            // All semicolons are removed so that the value can be combined as a single folder
            // path.
            iePath = iePath.Replace(";", "");
            string iexplorerFullName = Path.Combine(iePath, "iexplore.exe");
            string shortcutAddress = "Ebank.example - Internet Explorer.lnk";

            string linkPath = Path.Combine(desktopPath,shortcutAddress);
            string url = "https://ebank.example/e-banking/";
            string iconLocation = Path.Combine( sTargetPath,"e-ikona.ico");

            // The object is created as a ShellLink and set up through IShellLink. The same object
            // is cast to IPersistFile below to write the link to disk.
            IShellLink shortcut = (IShellLink)new ShellLink();
            shortcut.SetDescription("E-Banking - Example Finance using Internet Explorer");
            shortcut.SetPath(iexplorerFullName);
            shortcut.SetArguments(url);
            // Icon index 0 takes the first icon in the .ico file.
            shortcut.SetIconLocation(iconLocation, 0);
            shortcut.SetWorkingDirectory(iePath);

            ((IPersistFile)shortcut).Save(linkPath, false);
        }

    }
}
