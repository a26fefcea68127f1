/*
 * Links a TargetLink installation set into a classic installation by writing files under its
 * "Matlab\Local" folder. The files are two MATLAB config scripts, built from resource templates
 * with "§§§" replaced by the TargetLink root, plus a text file holding that root. Integrate and
 * Disintegrate first call CanModifyTornetecClassicAccordingly and stop with a message if it
 * returns false. That check fails in four cases: the classic set contains TargetLink products, old
 * unversioned config files are present, the folder is missing, or the versioned files cannot be
 * written or created. IsIntegrated reports true only when all three files exist and the root file
 * matches the current root.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;

using torneTec.SessionManagerGUI.UserMessages;
using torneTec.SessionManagerInterfaces;
using torneTec.SessionManagerGUI.Properties;

namespace torneTec.SessionManagerGUI.SessionManagerView
{
    /// <summary>
    /// Integrator that links the TargetLink installation set into the classic installation.
    /// </summary>
    public class TlTornetecClassicIntegrator : ITornetecClassicIntegrator
    {
        #region Constructors
        /// <summary>
        /// The TargetLink root is read once, here, from currentInstSet. Later changes to that
        /// object are not seen.
        /// </summary>
        public TlTornetecClassicIntegrator(IInstallationSet tornetec, InstallationSetInfo currentInstSet)
        {
            InstSetTornetec = tornetec;
            TargetLinkRoot = currentInstSet.RootDirectory;
        }
        #endregion

        #region Properties
        private IInstallationSet InstSetTornetec { get; set; }
        private string TargetLinkRoot { get; set; }
        #endregion

        #region Methods
        /// <summary>
        /// File errors inside the try are logged and shown instead of being thrown to the caller.
        /// If the folder does not exist nothing is written, but CanModify already reports that case
        /// as false.
        /// </summary>
        public void Integrate()
        {
            if (!CanModifyTornetecClassicAccordingly())
            {
                MessageHandler.GetInstance().WriteToLogAndDisplay(Resources.Info_CannotModifyTornetecClassic, Resources.IM_CaptionInstallationManager, MessageBoxButton.OK, MessageBoxImage.Asterisk, false);
                return;
            }
            try
            {
                string configPath;
                DirectoryInfo di;
                GetConfigPath(out configPath, out di);
                if (di.Exists)
                {
                    CreateConfigFile(Resources.tl_3_2_config, TargetLinkRoot, configPath + "\\tl_3_2_config.m");
                    CreateConfigFile(Resources.dsdd_3_2_config, TargetLinkRoot, configPath + "\\dsdd_3_2_config.m");
                    WriteInstallationSetRoot(configPath + "\\tl_3_2_InstallationSetRoot.txt", TargetLinkRoot);
                }
            }
            catch (Exception exc)
            {
                // This catch is required, since sometimes the license installation fails, due to locked .m files.
                MessageHandler.GetInstance().WriteToLogAndDisplay(Resources.Msg_UnknownReason + " " + exc.Message, Resources.IM_CaptionInstallationManager, MessageBoxButton.OK, MessageBoxImage.Error, true);
            }
        }

        /// <summary>
        /// Deleting first and then appending creates a file holding only the root, with no trailing
        /// newline. IsIntegrated compares the whole file content with Equals, so any extra text
        /// would make it report false.
        /// </summary>
        private void WriteInstallationSetRoot(string path, string instSetRoot)
        {
            FileInfo fi = new FileInfo(path);
            if (fi.Exists)
            {
                fi.Delete();
            }
            using (StreamWriter stream = fi.AppendText())
            {
                stream.Write(instSetRoot);
            }
        }

        /// <summary>
        /// Every "§§§" in the template becomes rootDir. Any old file is deleted first, so the
        /// result is not appended to earlier content.
        /// </summary>
        private void CreateConfigFile(string fileContent, string rootDir, string configPath)
        {
            FileInfo fi = new FileInfo(configPath);
            // if file already exists then delete it
            if (fi.Exists)
            {
                fi.Delete();
            }

            using (StreamWriter stream = fi.AppendText())
            {
                stream.Write(fileContent.Replace("§§§", rootDir));
            }
        }

        /// <summary>
        /// Determines if Tornetec(Classic) has been integrated by torneTec Installation Manager.
        /// </summary>
        /// <returns> True if Tornetec has been integrated</returns>
        public bool IsIntegrated()
        {
            // conditions for an integration:
            // 1. Config-folder of TornetecClassic exists
            // 2. Configuration *.m-file created by torneTec Installation Manager exist
            // 3. Path integration file exist and contains exactly the current installation set that Classic should use
            // If these conditions are fulfilled the Classic has been integrated correctly.
            bool retVal = false;
            // Any exception, such as a locked or unreadable file, leaves the result false.
            try
            {
                string sConfigPath;
                DirectoryInfo di;
                GetConfigPath(out sConfigPath, out di);

                if (di.Exists)
                {
                    FileInfo fi32 = new FileInfo(sConfigPath + "\\tl_3_2_config.m");
                    FileInfo fi33dsdd = new FileInfo(sConfigPath + "\\dsdd_3_2_config.m");
                    FileInfo fiInstSet = new FileInfo(sConfigPath + "\\tl_3_2_InstallationSetRoot.txt");

                    if (fiInstSet.Exists)
                    {
                        // check content under BUG 27133
                        var sr = fiInstSet.OpenText();
                        string content = sr.ReadToEnd();
                        sr.Close();
                        // The comparison ignores case, so "C:\TL" and "c:\tl" count as the same
                        // root.
                        if (content.Equals(TargetLinkRoot, StringComparison.InvariantCultureIgnoreCase))
                        {
                            retVal = (fi32.Exists && fiInstSet.Exists && fi33dsdd.Exists);
                        }
                    }
                }
            }
            catch
            {
                // This catch is required, since sometimes the license installation fails, due to locked .m files.
            }
            return retVal;
        }

        /// <summary>
        /// Removes the configuration files for the desired tool
        /// </summary>
        public void Disintegrate()
        {
            if (!CanModifyTornetecClassicAccordingly())
            {
                MessageHandler.GetInstance().WriteToLogAndDisplay(Resources.Info_CannotModifyTornetecClassic, Resources.IM_CaptionInstallationManager, MessageBoxButton.OK, MessageBoxImage.Asterisk, false);
                return;
            }
            try
            {
                string configPath;
                DirectoryInfo di;
                GetConfigPath(out configPath, out di);
                if (di.Exists)
                {
                    FileInfo fi = new FileInfo(configPath + "\\tl_3_2_config.m");
                    FileInfo fi33dsdd = new FileInfo(configPath + "\\dsdd_3_2_config.m");
                    FileInfo fiInstSet = new FileInfo(configPath + "\\tl_3_2_InstallationSetRoot.txt");
                    // FileInfo.Delete does not throw for a file that is absent, so a partly
                    // integrated set is still cleaned up.
                    fi.Delete();
                    fi33dsdd.Delete();
                    fiInstSet.Delete();
                }
            }
            catch (Exception exc)
            {
                // This catch is required, since sometimes the license installation fails, due to locked .m files.
                MessageHandler.GetInstance().WriteToLogAndDisplay(Resources.Msg_UnknownReason + " " + exc.Message, Resources.IM_CaptionInstallationManager, MessageBoxButton.OK, MessageBoxImage.Error, true);
            }
        }

        /// <summary>
        /// Trailing slashes are trimmed before the subpath is added, so both "C:\Classic\" and
        /// "C:\Classic" give "C:\Classic\Matlab\Local". The DirectoryInfo is returned only so
        /// callers can test Exists.
        /// </summary>
        private void GetConfigPath(out string configPath, out DirectoryInfo di)
        {
            string tornetecRoot = InstSetTornetec.RootDirectory.TrimEnd(new char[] { '\\', '/' });
            configPath = tornetecRoot + "\\Matlab\\Local";
            di = new DirectoryInfo(configPath);
        }

        /// <summary>
        /// Collects every reason for refusal in sb and logs the text only when the result is false.
        /// The product loop stops at the first TargetLink product found, so at most one product
        /// message is added.
        /// </summary>
        public bool CanModifyTornetecClassicAccordingly()
        {
            bool retVal = true;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(Resources.Msg_Base);

            foreach (IProduct p in InstSetTornetec.Products)
            {
                if (p.UniqueName.ToLower() == "tl_base")
                {
                    retVal = false;
                    sb.AppendLine(string.Format(Resources.Msg_ClassicContainsInstSet, "TargetLink"));
                    break;
                }
                if (p.UniqueName.ToLower() == "tl_blockset")
                {
                    retVal = false;
                    sb.AppendLine(string.Format(Resources.Msg_ClassicContainsInstSet, "TargetLink BlockSet"));
                    break;
                }
            }
            try
            {
                // check if existence of 2.0 files like tl_config.m
                string configPath;
                DirectoryInfo di;
                GetConfigPath(out configPath, out di);
                if (di.Exists)
                {
                    FileInfo fi20tl = new FileInfo(configPath + "\\tl_config.m");
                    FileInfo fi20dsdd = new FileInfo(configPath + "\\dsdd_config.m");
                    if (fi20tl.Exists)
                    {
                        retVal = false;
                        sb.AppendLine(string.Format(Resources.Msg_ClassicContainsConfigFile, di.FullName, "tl_config.m"));
                    }
                    if (fi20dsdd.Exists)
                    {
                        retVal = false;
                        sb.AppendLine(string.Format(Resources.Msg_ClassicContainsConfigFile, di.FullName, "dsdd_config.m"));
                    }
                    FileInfo tlConfig = new FileInfo(configPath + "\\tl_3_2_config.m");
                    FileInfo dsddConfig = new FileInfo(configPath + "\\dsdd_3_2_config.m");
                    // CheckFile returns false on failure or passes retVal through, and &= keeps
                    // any earlier false. CheckFile still runs and adds its message even when
                    // retVal is already false.
                    retVal &= CheckFile(retVal, sb, di, tlConfig);
                    retVal &= CheckFile(retVal, sb, di, dsddConfig);
                }
                else
                {
                    retVal = false;
                    sb.AppendLine(string.Format(Resources.Msg_FolderDoesNotExist, di.FullName));
                }
            }
            catch
            {
                sb.AppendLine(Resources.Msg_UnknownReason);
                retVal = false;
            }

            if (!retVal)
            {
                MessageHandler.GetInstance().WriteToLog(sb.ToString(), true);
            }

            return retVal;
        }

        /// <summary>
        /// Tests access without leaving a change behind. An existing file is opened for append and
        /// closed, which adds nothing. A missing file is created, closed and deleted. The retVal
        /// argument is returned unchanged unless the test fails.
        /// </summary>
        private bool CheckFile(bool retVal, StringBuilder sb, DirectoryInfo di, FileInfo fi)
        {
            if (fi.Exists)
            {
                try
                {
                    StreamWriter sw = fi.AppendText();
                    sw.Close();
                } 
                catch
                {
                    retVal = false;
                    sb.AppendLine(string.Format(Resources.Msg_CannotRemoveFiles, fi.Name, di.FullName));
                }
            }
            else
            {
                try
                {
                    StreamWriter sw = fi.AppendText();
                    sw.Close();
                    fi.Delete();
                }
                catch
                {
                    retVal = false;
                    sb.AppendLine(string.Format(Resources.Msg_CannotCreateFiles, fi.Name, di.FullName));
                }
            }
            return retVal;
        }
        #endregion
    }
}
