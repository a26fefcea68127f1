namespace torneTec.SessionManagerGUI.SessionManagerView
{
using System;
using System.IO;
    using System.Text;
using torneTec.SessionManagerGUI.Properties;
using torneTec.SessionManagerGUI.UserMessages;
using torneTec.SessionManagerInterfaces;

/// <summary>
    /// Class is responsible for the integration of ModelCompare to the torneTec Classic.
    /// </summary>
    public class MocTornetecClassicIntegrator : ITornetecClassicIntegrator
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MocTornetecClassicIntegrator"/> class.
        /// </summary>
        /// <param name="tornetec">The torneTec Classic installation set.</param>
        /// <param name="currentInstSet">The current installation set.</param>
        public MocTornetecClassicIntegrator(IInstallationSet tornetec, InstallationSetInfo currentInstSet)
        {
            // The Model Compare root is read once here. Later changes to currentInstSet are not
            // seen.
            this.InstSetTornetec = tornetec;
            this.MocRoot = currentInstSet.RootDirectory;
        }

        /// <summary>
        /// Gets or sets the torneTec Classic installation set.
        /// </summary>
        /// <value>The torneTec Classic installation set.</value>
        private IInstallationSet InstSetTornetec { get; set; }

        /// <summary>
        /// Gets or sets the Model Compare root directory.
        /// </summary>
        /// <value>The Model Compare root directory.</value>
        private string MocRoot { get; set; }

        /// <summary>
        /// Integrates Model Compare to torneTec Classic.
        /// </summary>
        public void Integrate()
        {
            // The check logs its detailed reasons itself. The user only sees the general
            // information message below.
            if (this.CanModifyTornetecClassicAccordingly())
            {
                try
                {
                    string configPath;
                    DirectoryInfo di;

                    this.GetConfigPath(out configPath, out di);
                    // CanModifyTornetecClassicAccordingly already fails when this folder is
                    // missing. This check covers a folder removed in between, in which case
                    // nothing is written.
                    if (di.Exists)
                    {
                        // Create the configuration files.
                        this.CreateConfigFile(Resources.mdlcomp_2_1_config, this.MocRoot, configPath + @"\mdlcomp_2_1_config.m");
                        // The second file is named ml_2_2_config.m but is filled from
                        // mlcon_2_2_config. IsIntegrated and Disintegrate look for the same two
                        // names, so all three places must stay in sync.
                        this.CreateConfigFile(Resources.mlcon_2_2_config, this.MocRoot, configPath + @"\ml_2_2_config.m");
                    }
                }
                catch (Exception exc)
                {
                    MessageHandler.GetInstance().WriteToLogAndDisplay(Resources.Msg_UnknownReason + " " + exc.Message, Resources.IM_CaptionInstallationManager, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error, true);
                }
            }
            else
            {
                MessageHandler.GetInstance().WriteToLogAndDisplay(Resources.Info_CannotModifyTornetecClassic, Resources.IM_CaptionInstallationManager, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information, false);
            }
        }

        /// <summary>
        /// Creates the configuration file.
        /// </summary>
        /// <param name="fileContent">Content of the file.</param>
        /// <param name="rootDir">The Model Compare root directory.</param>
        /// <param name="configPath">The configuration path.</param>
        private void CreateConfigFile(string fileContent, string rootDir, string configPath)
        {
            // An existing file is deleted first, so AppendText starts a new file instead of
            // appending to old content. Every "§§§" in the template becomes the Model Compare
            // root.
            FileInfo fi = new FileInfo(configPath);
            if (fi.Exists)
            {
                // If it exists, delete the existing configuration file.
                fi.Delete();
            }

            // Obtain and fill the configuration file, and close it.
            using (StreamWriter sw = fi.AppendText())
            {
                sw.Write(fileContent.Replace("§§§", rootDir));
            }
        }

        /// <summary>
        /// Determines whether the Model Compare is integrated in torneTec Classic.
        /// </summary>
        /// <returns>
        ///   <c>true</c> if this Model Compare is integrated in torneTec Classic; otherwise, <c>false</c>.
        /// </returns>
        public bool IsIntegrated()
        {
            // Integrated only when both files exist. Any exception, for example from a bad root
            // path, gives false.
            bool retVal = false;
            try
            {
                string configPath;
                DirectoryInfo di;

                this.GetConfigPath(out configPath, out di);

                if (di.Exists)
                {
                    FileInfo fiIntegCfg = new FileInfo(configPath + @"\mdlcomp_2_1_config.m");
                    FileInfo fiIntegCmp = new FileInfo(configPath + @"\ml_2_2_config.m");

                    retVal = fiIntegCfg.Exists && fiIntegCmp.Exists;
                }
            }
            catch
            {
            }

            return retVal;
        }

        /// <summary>
        /// Disintegrates the Model Compare from torneTec Classic.
        /// </summary>
        public void Disintegrate()
        {
            if (this.CanModifyTornetecClassicAccordingly())
            {
                try
                {
                    string configPath;
                    DirectoryInfo di;

                    this.GetConfigPath(out configPath, out di);

                    if (di.Exists)
                    {
                        // FileInfo.Delete does not throw for a missing file, so a state where only
                        // one file exists can still be cleared.
                        FileInfo fiIntegCfg = new FileInfo(configPath + @"\mdlcomp_2_1_config.m");
                        FileInfo fiIntegCmp = new FileInfo(configPath + @"\ml_2_2_config.m");

                        // Delete the configuration files.
                        fiIntegCfg.Delete();
                        fiIntegCmp.Delete();
                    }
                }
                catch (Exception exc)
                {
                    MessageHandler.GetInstance().WriteToLogAndDisplay(Resources.Msg_UnknownReason + " " + exc.Message, Resources.IM_CaptionInstallationManager, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error, true);
                }
            }
            else
            {
                MessageHandler.GetInstance().WriteToLogAndDisplay(Resources.Info_CannotModifyTornetecClassic, Resources.IM_CaptionInstallationManager, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information, false);
            }
        }

        /// <summary>
        /// Gets the configuration path.
        /// </summary>
        /// <param name="configPath">The configuration path.</param>
        /// <param name="di">The directory info object.</param>
        private void GetConfigPath(out string configPath, out DirectoryInfo di)
        {
            // Trailing separators are trimmed so the join has a single backslash: a root of
            // @"C:\Tornetec\" gives @"C:\Tornetec\Matlab\Local".
            string tornetecRoot = this.InstSetTornetec.RootDirectory.TrimEnd('\\', '/');
            configPath = tornetecRoot + @"\Matlab\Local";

            di = new DirectoryInfo(configPath);
        }

        /// <summary>
        /// Determines whether torneTec Classic can be modified to integrate Model Compare.
        /// </summary>
        /// <returns>
        ///   <c>true</c> if torneTec Classic can be modified; otherwise, <c>false</c>.
        /// </returns>
        public bool CanModifyTornetecClassicAccordingly()
        {
            // All reasons are gathered in sb but only logged, and only when the result is false.
            // Any exception gives false with the generic reason.
            bool retVal = true;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(Resources.Msg_Base);

            // torneTec Classic must not have an ModelCompare product in its current installation set
            foreach (IProduct prod in this.InstSetTornetec.Products)
            {
                // The name comparison ignores case through ToLower, and the loop stops at the
                // first match.
                if (prod.UniqueName.ToLower() == "modelcompare")
                {
                    retVal = false;
                    sb.AppendLine(string.Format(Resources.Msg_ClassicContainsInstSet, "Model Compare"));
                    break;
                }
            }

            // torneTec Classic must not have a mdlcomp_config.m and
            // the new format mdlcomp_2_1_config.m must be writable
            try
            {
                string configPath;
                DirectoryInfo di;

                this.GetConfigPath(out configPath, out di);

                if (di.Exists)
                {
                    FileInfo fiOld = new FileInfo(configPath + @"\mdlcomp_config.m");

                    if (fiOld.Exists)
                    {
                        retVal = false;
                        sb.AppendLine(string.Format(Resources.Msg_ClassicContainsConfigFile, di.FullName, "mdlcomp_config.m"));
                    }

                    FileInfo fiIntegCfg = new FileInfo(configPath + @"\mdlcomp_2_1_config.m");

                    // CheckFile returns the retVal it was given unless the write test fails, so &=
                    // keeps any earlier failure.
                    retVal &= this.CheckFile(retVal, sb, di, fiIntegCfg);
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
        /// Checks the file.
        /// </summary>
        /// <param name="retVal">if set to <c>true</c> [ret val].</param>
        /// <param name="sb">The string builder object.</param>
        /// <param name="di">The directory object.</param>
        /// <param name="fi">The file object.</param>
        /// <returns>Returns <c>true</c> if successful, <c>false</c> otherwise.</returns>
        private bool CheckFile(bool retVal, StringBuilder sb, DirectoryInfo di, FileInfo fi)
        {
            // An existing file is opened for append and closed without writing, which tests write
            // access without changing its content. A missing file is created and deleted again to
            // test that it can be created. A failure in that delete is also reported as "cannot
            // create".
            if (fi.Exists)
            {
                try
                {
                    // Try to write to the file.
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
                    // Create and write to the file.
                    StreamWriter sw = fi.AppendText();
                    sw.Close();

                    // Directly delete the file.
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
    }
}
