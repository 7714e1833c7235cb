using System;
using System.Reflection;

using Microsoft.Win32;

namespace FileAssociations
{
   
    /// <summary>
    /// Registers handlers under HKCU\Software\Classes only, so every change here affects just the
    /// current user and needs no admin rights.
    /// </summary>
    internal class ProtocolRegistrar
    {
        /*******************************************************************\
         * 
         *                          REGISTRIES   
         * 
        \*******************************************************************/

        #region registries

        /// <summary>
        /// Check if the url protocol magnet is associated to the application
        /// </summary>
        /// <returns></returns>
        public static bool IsMagnetRegistered()
        {
            // Both keys start null so the close calls further down can test them before closing.
            RegistryKey subkey = null;
            RegistryKey subkey2 = null;

            try
            {
                subkey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Classes",true);
                subkey2 = subkey.OpenSubKey(@"magnet\shell\open\command", false);

                // A missing command key means no handler.
                if (subkey2 == null)
                {
                    subkey.Close();
                    return false;
                }

                // The default value is read as "", which stands for the key's unnamed value.
                string val = (string)subkey2.GetValue("");

                if (subkey2 != null)
                    subkey2.Close();
                if (subkey != null)
                    subkey.Close();

                // This is an exact string match against the quoted exe path plus "%1". Any extra
                // space, other quoting or a different install path counts as not registered.
                if (val != "\"" + Assembly.GetExecutingAssembly().Location + "\" \"%1\"")
                    return false;
                return true;
            }
            catch
            {
                // Any registry failure, including a missing Software\Classes key (which gives a
                // null dereference), counts as not registered.
                return false;
            }
        }

        /// <summary>
        /// Check if the torrent extension is assigned to the application
        /// </summary>
        /// <returns></returns>
        public static bool IsTorrentRegistered()
        {
            RegistryKey hkcu = null;
            RegistryKey subkey;

            try
            {
                // First check if Windows Explorer has an app assigned to the extension
                // this code must be the first to be executed
                hkcu = Microsoft.Win32.Registry.CurrentUser;
                // Explorer's per-user choice under FileExts overrides the Classes mapping. So any
                // "Application" value there means another program wins, and the result is false.
                subkey = hkcu.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.torrent");
                if (subkey != null)
                {

                    object o = subkey.GetValue("Application");

                    if (o != null)
                    {
                        subkey.Close();
                        return false;

                    }

                    subkey.Close();
                }
                
                RegistryKey subkey2 = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Classes", true);

                // .torrent maps to a ProgID, and the command lives under that ProgID, so there are
                // two lookups.
                RegistryKey subkey1 = subkey2.OpenSubKey(@".torrent");

                if (subkey1 == null)
                {
                    subkey2.Close();
                    return false;
                }


                string t = (string)subkey1.GetValue("");
                subkey1.Close();

                // If the .torrent default value is null, this path becomes @"\shell\open\command".
                RegistryKey subkey3 = subkey2.OpenSubKey(t + @"\shell\open\command");
                subkey2.Close();

                if (subkey3 == null)
                {
                    return false;
                }

                string res = (string)subkey3.GetValue("");

                subkey3.Close();


                // Uses the same exact-string rule as the magnet check: quoted path, one space,
                // quoted "%1".
                if (res != "\"" + Assembly.GetExecutingAssembly().Location + "\" \"%1\"")
                    return false;
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                // Close the registry
                if (hkcu != null)
                    hkcu.Close();
            }
        }

        /// <summary>
        /// Unlike IsMagnetRegistered, this accepts any non-empty magnet command, including another
        /// program's.
        /// </summary>
        public static bool HasMagnetCommand()
        {
            // Something asociated with magnet
            RegistryKey subkey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Classes", true);
            RegistryKey subkey2 = null;

            try
            {
                subkey2 = subkey.OpenSubKey(@"magnet\shell\open\command");
            }
            catch
            {
                // Only OpenSubKey is guarded. A missing Software\Classes key throws before the try
                // block.
                return false;  
            }

            subkey.Close();

            if (subkey2 == null)
                return false;

        
            string r = (string)subkey2.GetValue("");
            subkey2.Close();

            // Both a null and an empty default command count as no handler.
            if (r != null && r != "")
                return true;
            return false;
        }

        /// <summary>
        /// True when any program owns the .torrent ProgID's open command, not just this one.
        /// </summary>
        public static bool IsTorrentAssociated()
        {
            // Something asociated with torrent
            try
            {
                RegistryKey subkey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Classes", true);

                RegistryKey subkey1 = subkey.OpenSubKey(@".torrent");

                if (subkey1 == null)
                {
                    subkey.Close();
                    return false;
                }


                string t = (string)subkey1.GetValue("");
                subkey1.Close();

                RegistryKey subkey2 = subkey.OpenSubKey(t + @"\shell\open\command");
                subkey.Close();

                if (subkey2 == null)
                {
                    return false;
                }


                string r = (string)subkey2.GetValue("");

                subkey2.Close();

                if (r != null && r != "")
                    return true;
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes the URL-protocol marker, the icon and the open command. The command is rewritten
        /// only when it differs from the expected value.
        /// </summary>
        public static bool RegisterMagnetHandler()
        {
            try
            {
                RegistryKey subkey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Classes", true);

                RegistryKey subkey1;
                // The url
                subkey1 = subkey.CreateSubKey(@"magnet");
                subkey1.SetValue("", "URL: magnet Protocol");
                // An empty "URL Protocol" value is what makes the shell treat "magnet" as a URL
                // scheme.
                subkey1.SetValue("URL Protocol", "");
                subkey1.Close();
                // The icon
                subkey1 = subkey.CreateSubKey(@"magnet\DefaultIcon");
                subkey1.SetValue("", Assembly.GetExecutingAssembly().Location);
                subkey1.Close();
                // The command
                subkey1 = subkey.OpenSubKey(@"magnet\shell\open\command",true);

                // Create the key if not exist
                if (subkey1 == null)
                    subkey1 = subkey.CreateSubKey(@"magnet\shell\open\command"); 

                // Close parent
                subkey.Close();

                string r = (string)subkey1.GetValue("");

                if (r != "\"" + Assembly.GetExecutingAssembly().Location + "\" \"%1\"")
                {
                    r = "\"" + Assembly.GetExecutingAssembly().Location + "\" \"%1\"";
                    subkey1.SetValue("", r);
                }
                
                subkey1.Close();
            }
            catch
            {
                return false;
            }

            // Return False in cases of error
            return true;
        }

        /// <summary>
        /// Points .torrent at the fixed ProgID "bittorrent" and overwrites that ProgID's open
        /// command without a backup. Call BackupTorrentHandler first if restoring must be possible.
        /// </summary>
        public static bool RegisterTorrentHandler()
        {
            try
            {
                // Something asociated with
                RegistryKey subkey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Classes", true);

                RegistryKey subkey1;
                // The url
                subkey1 = subkey.CreateSubKey(@".torrent");
                subkey1.SetValue("", "bittorrent");
                subkey1.SetValue("Content Type", "application/x-bittorrent");
                subkey1.Close();
                // Bittorent open command
                subkey1 = subkey.CreateSubKey(@"bittorrent");
                // EditFlags 0x00010000 is the flag the extension handler notes as showing the type
                // in "Open With".
                subkey1.SetValue("EditFlags", 0x00010000);
                subkey1.SetValue("", "Torrent file");
                subkey1.Close();
                subkey1 = subkey.CreateSubKey(@"bittorrent\DefaultIcon");
                subkey1.SetValue("", Assembly.GetExecutingAssembly().Location);
                subkey1.Close();
                // The command
                subkey1 = subkey.CreateSubKey(@"bittorrent\shell\open\command");
                subkey1.SetValue("", "\"" + Assembly.GetExecutingAssembly().Location + "\" \"%1\"");

                subkey1.Close();

                // Test to see if theres any command asociated.. otherwise the trick its not going work
                subkey1 = subkey.OpenSubKey(@"bittorrent\shell\open\ddeexec");

                if (subkey1 != null)
                {
                    // A leftover ddeexec subkey would make the shell try DDE instead of running
                    // the command line, so it is removed.
                    subkey.DeleteSubKeyTree(@"bittorrent\shell\open\ddeexec");
                    subkey1.Close();
                }

                // Close upper directory
                subkey.Close();

                // Remove the Windows Explorer .torrent application.. its a little trick to force association changes
                // Get windows explorer association for torrents
                RegistryKey HKCU = Microsoft.Win32.Registry.CurrentUser;
                // CreateSubKey so the key exists. Deleting "Application" with throwOnMissing false
                // removes Explorer's user override, letting the Classes entry take effect.
                subkey1 = HKCU.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.torrent");
                HKCU.Close();

                // remove application asociation
                if (subkey1 != null)
                {
                    subkey1.DeleteValue("Application", false);
                    subkey1.Close();
                }
            }
            catch
            {
                Console.WriteLine("Error assigning torrents");
                return false;
            }  
            // Return False in cases of error
            return true;
        }

        /// <summary>
        /// Besides saving the current command under "OldDefault", this also rewrites the protocol
        /// name and icon to point at this exe.
        /// </summary>
        public static void BackupMagnetHandler()
        {
            try
            {
                RegistryKey subkey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Classes", true);

                // The url
                RegistryKey subkey1 = subkey.CreateSubKey(@"magnet");
                subkey1.SetValue("", "URL: magnet Protocol");
                subkey1.SetValue("URL Protocol", "");
                subkey1.Close();
                // The icon
                subkey1 = subkey.CreateSubKey(@"magnet\DefaultIcon");
                subkey1.SetValue("", Assembly.GetExecutingAssembly().Location);
                subkey1.Close();
                // The command
                subkey1 = subkey.OpenSubKey(@"magnet\shell\open\command", true);

                // Create the key if not exist
                if (subkey1 == null)
                    subkey1 = subkey.CreateSubKey(@"magnet\shell\open\command");

                // Close parent
                subkey.Close();

                string r = (string)subkey1.GetValue("");

                // A null command writes a null value, which may throw. The empty catch below
                // swallows that.
                subkey1.SetValue("OldDefault", r);
                subkey1.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Saves the "bittorrent" ProgID's current command under "OldDefault" before it is
        /// overwritten. A second backup after registration will save this exe's own command.
        /// </summary>
        public static void BackupTorrentHandler()
        {
            try
            {
                // Something asociated with registered torrentlinks
                RegistryKey subkey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Classes", true);

                // The command
                RegistryKey subkey1 = subkey.CreateSubKey(@"bittorrent\shell\open\command");

                string r = (string)subkey1.GetValue("");
                subkey1.SetValue("OldDefault", r);
                subkey1.Close();

                subkey.Close();
            }
            catch
            {
                System.Console.WriteLine("Error backup torrents");
            }
        }

        public static void RestoreMagnetHandler()
        {
            try
            {
                RegistryKey subkey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Classes", true);

                RegistryKey subkey1;
                // The url
                subkey1 = subkey.CreateSubKey(@"magnet");
                subkey1.SetValue("", "URL: magnet Protocol");
                subkey1.SetValue("URL Protocol", "");
                subkey1.Close();
                // The icon
                subkey1 = subkey.CreateSubKey(@"magnet\DefaultIcon");
                subkey1.SetValue("", Assembly.GetExecutingAssembly().Location);
                subkey1.Close();
                // The command
                subkey1 = subkey.OpenSubKey(@"magnet\shell\open\command", true);

                // Create the key if not exist
                if (subkey1 == null)
                    subkey1 = subkey.CreateSubKey(@"magnet\shell\open\command");

                // Without a saved "OldDefault" there is nothing to restore, and the current
                // command stays as it is.
                string o = (string)subkey1.GetValue("OldDefault");

                if (o == null)
                {
                    subkey.Close();
                    subkey1.Close();
                    return;
                }

                subkey1.SetValue("", o);
                // Deleting the backup makes a second restore a no-op.
                subkey1.DeleteValue("OldDefault");
                subkey1.Close();

                subkey.Close();
            }
            catch
            {
            }
        }

        public static void RestoreTorrentHandler()
        {
            try
            {
                // Something asociated with registered torrentlinks
                RegistryKey subkey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Classes", true);

                // The command
                RegistryKey subkey1 = subkey.CreateSubKey(@"bittorrent\shell\open\command");

                subkey.Close();

                if (subkey1 == null)
                    return;

                string o = (string)subkey1.GetValue("OldDefault");

                // Unlike the magnet restore, an empty backup is skipped here and left in place.
                if (o != null && o.Length>0)
                {
                    subkey1.SetValue("", o);
                    subkey1.DeleteValue("OldDefault");
                }
                    

                subkey1.Close();
            }
            catch
            {
                System.Console.WriteLine("Error restore torrents");
            }
        }

        #endregion

        /*******************************************************************\
         * 
         *                          AUTORUN   
         * 
        \*******************************************************************/

        #region autorun

        /// <summary>
        /// Set the application to autorun for the current user
        /// </summary>
        /// <returns></returns>
        public static bool EnableAutoRun()
        {
            try
            {
                // Remove the previous autorun entry
                DisableAutoRun();

                // Write in registry
                RegistryKey subkey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
                // The Run value name is the app name plus "AutoRun", which must match
                // DisableAutoRun and IsAutoRunEnabled.
                subkey.SetValue(AppIdentity.GetAppName() + "AutoRun", Assembly.GetExecutingAssembly().Location);
                subkey.Close();
            }
            catch
            {
                return false;
            }

            return true;
        }
        
        /// <summary>
        /// Remove autorun reg key for application
        /// </summary>
        /// <returns></returns>
        public static bool DisableAutoRun()
        {
            try
            {
                // Remove from registry
                RegistryKey subkey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
                // throwOnMissing false means disabling when it is already off still returns true.
                subkey.DeleteValue(AppIdentity.GetAppName() + "AutoRun",false);
                subkey.Close();
            }
            catch
            {
                return false;
            }

            return true;
        }


        /// <summary>
        /// Check if the application is set to autorun for the current user
        /// </summary>
        /// <returns></returns>
        public static bool IsAutoRunEnabled()
        {
            try
            {
                // Read from registry
                RegistryKey subkey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
                string val = (string)subkey.GetValue(AppIdentity.GetAppName() + "AutoRun");
                subkey.Close();

                // Autorun counts as enabled only if the stored path equals the current exe
                // location, so a moved install reads as disabled.
                if (val != null && val == Assembly.GetExecutingAssembly().Location)
                {
                    return true;   
                }

                return false;   
            }
            catch
            {
                return false;
            }
        }

        #endregion

        #region urlopen

        /// <summary>
        /// Check if the class is linked to the shell
        /// </summary>
        /// <param name="container"></param>
        /// <returns></returns>
        internal static bool IsDlcHandlerRegistered(string container)
        {
            RegistryKey subkey = null;

            try
            {
                RegistryKey Root = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Classes", true);

                // A missing command key means no handler.
                subkey = Root.OpenSubKey(container + @"\shell\open\command", false);

                if (subkey == null)
                {
                    Root.Close();
                    return false;
                }

                string val = (string)subkey.GetValue("");

                if (subkey != null)
                    subkey.Close();
                Root.Close();

                // The expected command passes "/url:%1" as a single quoted argument, which
                // separates container links from plain file opens.
                if (val != "\"" + Assembly.GetExecutingAssembly().Location + "\" \"/url:%1\"")
                    return false;
                return true;
            }
            catch
            {
                if (subkey != null)
                    subkey.Close();
                return false;
            }
        }


        /// <summary>
        /// Register or configure a url protocol for class container (only for current user)
        /// Returns true if success, otherwise false
        /// </summary>
        /// <param name="container"></param>
        /// <returns></returns>
        internal static bool RegisterDlcHandler(string container)
        {
            // Create registry HKCR for current user
            RegistryKey subkey = null;
            RegistryKey subkey1;

            try
            {
                RegistryKey Root = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Classes", true);

                // Register url protocol
                subkey1 = Root.CreateSubKey(container);
                subkey1.SetValue("", "URL: Direct download container link");
                subkey1.SetValue("URL Protocol", "");
                subkey1.Close();
                // Register the icon
                subkey = Root.CreateSubKey(container + @"\DefaultIcon");
                subkey.SetValue("", Assembly.GetExecutingAssembly().Location);
                subkey.Close();

                //create (if not primitive) and assigns the shell\opent\command
                subkey = Root.OpenSubKey(container + @"\shell\open\command", true);

                if (subkey == null)
                    subkey = Root.CreateSubKey(container + @"\shell\open\command");

                // Close the parent dir
                Root.Close();

                // Read the current config of openrgument 
                string val = (string)subkey.GetValue("");

                // if the config its not like "exeapp "/url:%1" set it
                if (val != "\"" + Assembly.GetExecutingAssembly().Location+ "\" \"/url:%1\"")
                {
                    val = "\"" + Assembly.GetExecutingAssembly().Location + "\" \"/url:%1\"";
                    subkey.SetValue("", val);
                }

                subkey.Close();
                // in case of any error.. enter to catch and close the key
            }
            catch
            {
                if (subkey != null)
                    subkey.Close();
                return false;
            }


            // Return False in cases of error
            return true;
        }

        #endregion

        #region extension

        /// <summary>
        /// Check if the given extension is assigned to the application
        /// </summary>
        /// <returns></returns>
        internal static bool IsExtensionRegistered(string assocExtension)
        {
            RegistryKey Hkcu = null;
            RegistryKey subkey;

            try
            {
                // First check if Windows Explorer has an app assigned to the extension
                // this code must be the first to be executed
                Hkcu = Microsoft.Win32.Registry.CurrentUser;
                subkey = Hkcu.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\." + assocExtension);

                if (subkey != null)
                {
                    object o = subkey.GetValue("Application");

                    if (o != null)
                    {
                        subkey.Close();
                        return false;
                    }

                    subkey.Close();
                }

                // continue normal

                // Then open classes
                RegistryKey subkey2 = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Classes", true);

                RegistryKey subkey1 = subkey2.OpenSubKey(@"." + assocExtension);

                if (subkey1 == null)
                {
                    subkey2.Close();
                    return false;
                }

                string t = (string)subkey1.GetValue("");

                subkey1.Close();

                RegistryKey subkey3 = subkey2.OpenSubKey(t + @"\shell\open\command");

                subkey2.Close();

                if (subkey3 == null)
                {
                    return false;
                }

                string res = (string)subkey3.GetValue("");
                subkey3.Close();

                // Expects no space between the quoted exe path and "%1", the same form
                // RegisterExtension writes. The torrent and magnet forms use a space.
                if (res != "\"" + Assembly.GetExecutingAssembly().Location + "\"\"%1\"")
                    return false;
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                // Close the registry
                if (Hkcu != null)
                    Hkcu.Close();
            }
        }



        /// <summary>
        /// Register or configure the given extension to assign to the application. Only for current user
        /// Returns true if success, otherwise false
        /// </summary>
        /// <returns></returns>
        public static bool RegisterExtension(string assocExtension)
        {

            // Create registry HKCR for current user
            RegistryKey subkey = null;
            RegistryKey subkey1, subkey2, subkey3;

            try
            {
                // Register extension handler
                RegistryKey Root = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Classes", true);

                // First the extension container handler
                subkey1 = Root.CreateSubKey(@"." + assocExtension);
                // All container extensions share one ProgID, "ddownload-ext", so the last
                // registration sets the command for every one of them.
                subkey1.SetValue("", "ddownload-ext");
                // The MIME type is built from the lower-cased app name, for example
                // "application/x-" plus the name.
                subkey1.SetValue("Content Type", "application/x-" + AppIdentity.GetAppName().ToLower());
                subkey1.Close();

                // Now the ddownload handler
                subkey2 = Root.CreateSubKey("ddownload-ext");
                // Set editflags which make it is visible on opening "Open With" selection
                subkey2.SetValue("EditFlags", 0x00010000);

                subkey2.SetValue("", "Direct Download container");
                subkey2.Close();
                // Register the icon (it was hard to find!) 
                subkey2 = Root.CreateSubKey("ddownload-ext" + @"\DefaultIcon");
                subkey2.SetValue("", Assembly.GetExecutingAssembly().Location);
                subkey2.Close();
                // Assign the open command.
                subkey = Root.CreateSubKey("ddownload-ext" + @"\shell\open\command");
                subkey.SetValue("", "\"" + Assembly.GetExecutingAssembly().Location + "\"\"%1\"");

                subkey.Close();

                // Test to see if theres any command asociated.. otherwise the trick its not going work
                subkey = Root.OpenSubKey("ddownload-ext" + @"\shell\open\ddeexec");

                if (subkey != null)
                {
                    Root.DeleteSubKeyTree("ddownload-ext" + @"\shell\open\ddeexec");
                    subkey.Close();
                }

                // Close upper directory
                Root.Close();

                // Remove the Windows Explorer application for the extension.. its a little trick to force file association
                // Get windows explorer association
                RegistryKey HKCU = Microsoft.Win32.Registry.CurrentUser;
                // As with .torrent, removing Explorer's "Application" override lets the Classes
                // mapping apply.
                subkey3 = HKCU.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\." + assocExtension);
                
                HKCU.Close();

                // remove application asociation
                if (subkey3 != null)
                {
                    subkey3.DeleteValue("Application",false);
                    subkey3.Close();
                }
            }
            catch
            {
                if (subkey != null)
                    subkey.Close();
                System.Console.WriteLine("Error assigning extension");
                return false;
            }
          
            // Return False in cases of error
            return true;
        }

        #endregion


        public static void RegisterContainerHandlers()
        {
            try
            {
                // The config flag is set before registration and stays set even if any step below
                // fails.
                Torvobex.TheConfig.Instance.Config.SetProperty("TakeDLC", true);

                // Each extension is only rewritten when the check fails. Return values are
                // ignored, so a failure is silent.
                if (!IsExtensionRegistered("dlc"))                   // Register extension if its not already registered
                    RegisterExtension("dlc");

                if (!IsExtensionRegistered("rsdf"))                   // Register extension if its not already registered
                    RegisterExtension("rsdf");

                if (!IsExtensionRegistered("ccf"))                   // Register extension if its not already registered
                    RegisterExtension("ccf");

                // check url open
                if (!IsDlcHandlerRegistered("dlc"))
                    RegisterDlcHandler("dlc");
                if (!IsDlcHandlerRegistered("jd"))
                    RegisterDlcHandler("jd");
                if (!IsDlcHandlerRegistered("jdlist"))
                    RegisterDlcHandler("jdlist");


            }
            catch
            {
            }
        }


        public static void RegisterTorrentHandlers()
        {
            try
            {
                // The result of each register call is discarded, and the flag is recorded
                // regardless.
                Torvobex.TheConfig.Instance.Config.SetProperty("TakeTorrents", true);

                // Register magnet link
                RegisterMagnetHandler();

                // Register torrent file type
                RegisterTorrentHandler();
            }
            catch
            {
            }
        }
    }
}
