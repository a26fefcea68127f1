/*
 * Creates and restores timestamped copies of the license files listed by the session manager's
 * installation sets, and keeps the timestamps in a user setting. CreateBaseline records a
 * timestamp, then copies each license file into a timestamp folder inside a LicBackup folder next
 * to it, and drops the timestamp again if any file fails. Restore rebuilds that folder name and
 * copies the backup back over each file. LoadBaselines and SaveBaseLines convert between the
 * setting's semicolon list and ApplicationState's LicenseBaselines collection, which every method
 * shares.
 */
namespace torneTec.SessionManagerGUI.Utils
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Globalization;
    using System.IO;
    using torneTec.SessionManagerGUI.UserMessages;
    using Properties = torneTec.SessionManagerGUI.Properties;
    using System.Text;
    using torneTec.SessionManagerInterfaces;

    class LicenseBackupManager
    {
        /// <summary>
        /// Each copy is stored under licenseFileName, whatever the original file was called.
        /// </summary>
        private const string backupFolderName = "LicBackup";
        private const string licenseFileName = "license.dsp";

        /// <summary>
        /// Returns the new baseline's timeStamp.ToString(), or an empty string if any file failed;
        /// a failure does not stop the loop, so the other files are still copied before the
        /// baseline is withdrawn.
        /// </summary>
        public static string CreateBaseline()
        {
            ISessionManager sm = ApplicationState.GetInstance().SessionManager;
            DateTime timeStamp = DateTime.Now;
            string subFolderPrefix;
            // The timestamp is added and saved before any copy; the failure branch below relies on
            // this to remove it.
            string returnValue = CreateAndAddBaseLineName(timeStamp, out subFolderPrefix);
            bool result = true;

            FileInfo licFile;
            DirectoryInfo licFileDir;
            DirectoryInfo licFileBackupDir;
            DirectoryInfo prefixDirectory;
            FileInfo copiedFile;

            foreach (IInstallationSet currentInstSet in sm.InstallationSets)
            {
                foreach (string fileName in currentInstSet.LicenseFilePaths)
                {
                    try
                    {
                        licFile = new FileInfo(fileName);
                        licFileDir = licFile.Directory;
                        licFileBackupDir = licFileDir.CreateSubdirectory(backupFolderName);

                        SystemService.AddModifyRightForEveryone(licFileBackupDir);

                        // If the timestamp folder already exists, nothing is copied for this path;
                        // with two license paths in one directory, the second is skipped because
                        // the first created the folder.
                        if (!Directory.Exists(Path.Combine(licFileBackupDir.FullName, subFolderPrefix)))
                        {
                            prefixDirectory = licFileBackupDir.CreateSubdirectory(subFolderPrefix);
                            SystemService.AddModifyRightForEveryone(prefixDirectory);

                            // A listed path with no file still gets an empty timestamp folder and
                            // counts as a success.
                            if (licFile.Exists)
                            {
                                copiedFile = licFile.CopyTo(Path.Combine(prefixDirectory.FullName, licenseFileName), true);
                                SystemService.AddModifyRightForEveryone(copiedFile);
                            }
                        }

                    }
                    catch (Exception exc)
                    {
                        MessageHandler.GetInstance().WriteExceptionToLog(string.Format("Failed to create backup for file: '{0}'", fileName), exc, true);
                        result = false;
                    }
                }
            }
            if (!result)
            {
                returnValue = string.Empty;
                // Removes the exact DateTime added above, which still carries its fractions of a
                // second, then saves the shorter list.
                ApplicationState.GetInstance().LicenseBaselines.Remove(timeStamp);
                SaveBaseLines();
            }
            return returnValue;
        }

        private static string CreateAndAddBaseLineName(DateTime timeStamp, out string backupFolderName)
        {
            // A 12-hour hour plus AM/PM designator, so a morning and an afternoon time with the
            // same digits differ only in the designator.
            backupFolderName = string.Format("{0:yyyy-MM-dd hh-mm-ss-tt}", timeStamp);
            ApplicationState.GetInstance().LicenseBaselines.Add(timeStamp);
            SaveBaseLines();

            return timeStamp.ToString();
        }

        /// <summary>
        /// True only if every listed file was restored; each file is tried on its own, and a
        /// missing backup folder, timestamp folder or license.dsp is logged and counts as failure.
        /// </summary>
        public static bool Restore(DateTime timeStamp)
        {
            ISessionManager sm = ApplicationState.GetInstance().SessionManager;
            bool result = true;

            // Must match the folder name CreateAndAddBaseLineName produced, or the lookup below
            // finds nothing.
            string timeString = string.Format("{0:yyyy-MM-dd hh-mm-ss-tt}", timeStamp);

            FileInfo licFile;
            DirectoryInfo licFileDir;

            foreach (IInstallationSet currentInstSet in sm.InstallationSets)
            {
                foreach (string fileName in currentInstSet.LicenseFilePaths)
                {
                    try
                    {
                        licFile = new FileInfo(fileName);
                        SystemService.AddModifyRightForEveryone(licFile);
                        licFileDir = licFile.Directory;

                        DirectoryInfo[] dirInfos = licFileDir.GetDirectories(backupFolderName);
                        // A name without wildcards used as a search pattern yields at most this
                        // one folder; zero means no backup was ever made here.
                        if (dirInfos.Length == 1)
                        {
                            DirectoryInfo backupFolder = dirInfos[0];

                            dirInfos = backupFolder.GetDirectories(timeString);

                            if (dirInfos.Length == 1)
                            {
                                DirectoryInfo foundDirInfo = dirInfos[0];
                                FileInfo[] fileinfos = foundDirInfo.GetFiles(licenseFileName);

                                if (fileinfos.Length == 1)
                                {
                                    fileinfos[0].CopyTo(licFile.FullName, true);
                                    SystemService.AddModifyRightForEveryone(licFile);
                                }
                                else
                                {
                                    MessageHandler.GetInstance().WriteToLog(String.Format("Could not restore ({2}): '{0}''{1}'", currentInstSet.DisplayName, fileName, licenseFileName), true);
                                    result = false;
                                }
                            }
                            else
                            {
                                MessageHandler.GetInstance().WriteToLog(String.Format("Could not restore: '{0}''{1}''{2}'", currentInstSet.DisplayName, fileName, timeString), true);
                                result = false;
                            }
                        }
                        else
                        {
                            MessageHandler.GetInstance().WriteToLog(String.Format("Could not restore ({2}): '{0}''{1}'", currentInstSet.DisplayName, fileName, backupFolderName), true);
                            result = false;
                        }
                    }
                    catch (Exception exc)
                    {
                        MessageHandler.GetInstance().WriteExceptionToLog(string.Format("Failed to restore file: '{0}'", fileName), exc, true);
                        result = false;
                    }
                }
            }
            return result;
        }

        internal static DateTime? TimeStampToDateTime(string timeStamp)
        {
            CultureInfo provider = CultureInfo.InvariantCulture;
            DateTime? returnValue = null;
            try
            {
                // Only the exact pattern written by SaveBaseLines is accepted, read with invariant
                // culture; any other text is logged and yields null instead of throwing.
                returnValue = DateTime.ParseExact(timeStamp, @"yyyy-MM-dd hh-mm-ss-tt", provider);
            }
            catch (Exception exc)
            {
                MessageHandler.GetInstance().WriteExceptionToLog(string.Format("Failed to translate timestamp: '{0}'", timeStamp), exc, true);
            }
            return returnValue;
        }

        internal static void Initialize()
        {
            try
            {
                ObservableCollection<DateTime> knownBaselines = LoadBaselines();

                // With no stored baselines, this tries to create a first one; errors are logged,
                // not thrown.
                if (knownBaselines.Count < 1)
                {
                    /* CreateBaseline adds a new element to the LicenseBaselines list and updates the user setting LicRestorePoints, see CreateAndAddBaseLineName */
                    CreateBaseline();
                }
            }
            catch (Exception exc)
            {
                MessageHandler.GetInstance().WriteExceptionToLog("Failed to initialize baseline manager.", exc, true);
            }
        }

        /// <summary>
        /// Load known license baselines from user setting. Ignore faulty entries.
        /// </summary>
        internal static ObservableCollection<DateTime> LoadBaselines()
        {
            // Parsed stamps are appended to the shared collection without clearing it first.
            ObservableCollection<DateTime> returnValue = ApplicationState.GetInstance().LicenseBaselines;
            string knownLicBaselines = Properties.Settings.Default.LicRestorePoints;

            // An empty or whitespace setting means no baselines; unparsable entries are skipped
            // one by one.
            if (!string.IsNullOrWhiteSpace(knownLicBaselines))
            {
                string[] knownBaselineStrings = knownLicBaselines.Split(';');

                foreach (string timeStampAsString in knownBaselineStrings)
                {
                    DateTime? timestamp = TimeStampToDateTime(timeStampAsString);
                    if (timestamp.HasValue)
                    {
                        returnValue.Add(timestamp.Value);
                    }
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Store restore points in user settings and save them to disk.
        /// </summary>
        internal static void SaveBaseLines()
        {
            StringBuilder backupString = new StringBuilder();

            ObservableCollection<DateTime> lb = ApplicationState.GetInstance().LicenseBaselines;
            bool first = true;

            /* create semicolon separated list of ts strings in format yyyy-MM-dd hh-mm-ss-tt */
            foreach (DateTime timeStamp in lb)
            {
                // Precision is seconds, so milliseconds are lost between saving and reloading.
                string dtAsString = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd hh-mm-ss-tt}", timeStamp);
                // Separators go only between entries: two stamps give "A;B", and an empty
                // collection gives an empty string.
                if (first)
                {
                    backupString.Append(dtAsString);
                    first = false;
                }
                else
                {
                    backupString.Append(string.Format(";{0}", dtAsString));
                }
            }
            Properties.Settings.Default.LicRestorePoints = backupString.ToString();
            Properties.Settings.Default.Save();
        }
    }
}
