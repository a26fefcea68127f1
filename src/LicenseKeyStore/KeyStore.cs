/*
 * Keeps a process-wide cache of key files copied into a folder under the common application data
 * directory. Each item gets its own subfolder named by a GUID, holding the copied file and a
 * KeyStoreData.xml record. GetInstance returns the single instance, and Initialize must run first
 * because it sets KeyStoreRoot, which Add, Export, import and reading all use. Two static
 * dictionaries, one by id and one by checksum, are filled and emptied together by Add,
 * ReadKeystoreToCache and Clear, so a file whose checksum is already stored is not added a second
 * time. Initialize starts background workers that read the store and the license files.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using ICSharpCode.SharpZipLib.Zip;

using torneTec.SessionManagerGUI.Properties;
using torneTec.SessionManagerGUI.LicenseInfoView;
using torneTec.SessionManagerGUI.UserMessages;

namespace torneTec.SessionManagerGUI.LicenseKeyStore
{
	public class KeyStore
	{
		/// <summary>
		/// Record file written into each item folder. ReadKeystoreToCache deletes any subfolder
		/// that does not hold exactly one of these.
		/// </summary>
		private const string keyStoreDataFile = "KeyStoreData.xml";

		/// <summary>
		/// Created lazily by GetInstance.
		/// </summary>
		private static KeyStore theKeyStore = null;

		/// <summary>
		/// Items keyed by Uuid. In Add, the Uuid is also the name of the item's folder.
		/// </summary>
		private static Dictionary<string, KeyStoreItem> KeyStoreItems = new Dictionary<string, KeyStoreItem>();
		/// <summary>
		/// Items keyed by the Checksum set by ComputeMD5, used to detect duplicates.
		/// Clear(KeyStoreItem) only removes an item that is found in both dictionaries.
		/// </summary>
		private static Dictionary<string, KeyStoreItem> UniqueKeyStoreFiles = new Dictionary<string, KeyStoreItem>();


		// private ctor for singleton
		private KeyStore()
		{
			KeyStoreRoot = null;
			Initialized = false;
		}

		#region "Singleton"

		public static KeyStore GetInstance()
		{
			if (theKeyStore == null)
			{
				theKeyStore = new KeyStore();
			}
			return theKeyStore;
		}

		#endregion

		public DirectoryInfo KeyStoreRoot { get; private set; }

		/// <summary>
		/// Returns a new list each time, so changes to the returned list do not affect the store.
		/// </summary>
		public IList<KeyStoreItem> Items
		{
			get { return new List<KeyStoreItem>(KeyStoreItems.Values); }
		}

		/// <summary>
		/// Set only in the completion handler of the background keystore read. It therefore stays
		/// false for a while after Initialize returns true, and stays false if that read fails.
		/// </summary>
		public bool Initialized { get; private set; }



		public bool Initialize()
		{
			bool result = true;
			try
			{
				// Builds
				// CommonApplicationData\torneTec\InstallationManager\LicenseKeyStore\Current.
				// CreateSubdirectory returns folders that already exist rather than failing.
				string appData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
				DirectoryInfo appDataDir = new DirectoryInfo(appData);
				DirectoryInfo torneTecDir = appDataDir.CreateSubdirectory("torneTec");
				DirectoryInfo instManDir = torneTecDir.CreateSubdirectory("InstallationManager");
				DirectoryInfo keyStoreDir = instManDir.CreateSubdirectory("LicenseKeyStore");
				DirectoryInfo currentDir = keyStoreDir.CreateSubdirectory("Current");
				KeyStoreRoot = currentDir;
			}
			catch (Exception ex)
			{
				MessageHandler.GetInstance().WriteExceptionToLog("Failed to create keystore folder.", ex, true);
				result = false;
			}


			// The MAC address cache is read synchronously, and a failure is only logged without
			// changing the result.
			if (!MacAddressViewModel.ReadToCache())
			{
				MessageHandler.GetInstance().WriteToLog(String.Format("Reading MAC Addresses to cache failed."), true);
			}

			// read keystore
			if (result)
			{
				try
				{
					bool success = true;
					// Each read runs on its own BackgroundWorker, so the reads may overlap and
					// Initialize returns before any of them finishes. The try only catches
					// failures in starting the worker. Exceptions thrown inside the work arrive in
					// the completion handler as Error, and the captured success flag carries a
					// false return across.
					DoWorkAsyncronously(
						(a, b) =>
						{
							// Refills the dictionaries, then passes each cached item to
							// KeyDiskViewModel.Add from the worker thread.
							if (ReadKeystoreToCache())
							{
								IList<KeyStoreItem> items = GetInstance().Items;
								foreach (var item in items)
								{
									KeyDiskViewModel.Add(item);
								}
							}
							else
							{
								success = false;
							}
						},
						(a, b) =>
						{
							if (b.Error != null)
							{
								MessageHandler.GetInstance().WriteExceptionToLog("Failed reading keystore to cache.", b.Error, true);
								success = false;
							}
							this.Initialized = success;
							if (success)
							{
								MessageHandler.GetInstance().WriteToLog(String.Format("Finished reading keystore to cache."), false);
							}
							else
							{
								MessageHandler.GetInstance().WriteToLog(String.Format("Failed reading keystore to cache."), false);
							}
						});
				}
				catch (Exception ex)
				{
					string msg = "Failed reading keystore to cache.";
					MessageHandler.GetInstance().WriteExceptionToLog(msg, ex, false);
				}
			}

			// read rtp files
			if (result)
			{
				try
				{
					bool success = true;
					DoWorkAsyncronously(
						(a, b) =>
						{
							if (!ReadRuntimeLicensesToCache())
							{
								success = false;
							}
						},
						(a, b) =>
						{
							if (b.Error != null)
							{
								MessageHandler.GetInstance().WriteExceptionToLog("Failed reading license files to cache.", b.Error, true);
								success = false;
							}
							if (success)
							{
								MessageHandler.GetInstance().WriteToLog(String.Format("Finished reading license files to cache."), false);
							}
							else
							{
								MessageHandler.GetInstance().WriteToLog(String.Format("Failed reading license files to cache."), false);
							}
						});
				}
				catch (Exception ex)
				{
					string msg = "Failed reading license files to cache.";
					MessageHandler.GetInstance().WriteExceptionToLog(msg, ex, false);
				}

				// read ntp files
				if (result)
				{
					try
					{
						bool success = true;
						DoWorkAsyncronously(
							(a, b) =>
							{
								if (!ReadNetworkLicensesToCache())
								{
									success = false;
								}
							},
							(a, b) =>
							{
								if (b.Error != null)
								{
									MessageHandler.GetInstance().WriteExceptionToLog("Failed reading license files to cache.", b.Error, true);
									success = false;
								}
								if (success)
								{
									MessageHandler.GetInstance().WriteToLog(String.Format("Finished reading license files to cache."), false);
								}
								else
								{
									MessageHandler.GetInstance().WriteToLog(String.Format("Failed reading license files to cache."), false);
								}
							});
					}
					catch (Exception ex)
					{
						string msg = "Failed reading license files to cache.";
						MessageHandler.GetInstance().WriteExceptionToLog(msg, ex, false);
					}
				}
			}

			return result;
		}

		private bool ReadNetworkLicensesToCache()
		{
			return NetLicenseViewModel.ReadToCache(ApplicationState.GetInstance().SessionManager);
		}

		private bool ReadRuntimeLicensesToCache()
		{
			return RuntimeLicenseViewModel.ReadToCache(ApplicationState.GetInstance().SessionManager);
		}

		/// <summary>
		/// The worker is not kept after being started. RunWorkerCompleted runs on the starting
		/// thread's synchronization context if there is one, otherwise on a pool thread.
		/// </summary>
		private void DoWorkAsyncronously(DoWorkEventHandler doWork, RunWorkerCompletedEventHandler runWorkerCompleted)
		{
			var backgroundWorker = new BackgroundWorker();
			backgroundWorker.WorkerReportsProgress = true;
			backgroundWorker.DoWork += doWork;
			backgroundWorker.RunWorkerCompleted += runWorkerCompleted;
			backgroundWorker.RunWorkerAsync();
		}

		/// <summary>
		/// Returns null for a blank or unknown id.
		/// </summary>
		public KeyStoreItem GetById(string id)
		{
			if (!string.IsNullOrWhiteSpace(id) && KeyStoreItems.ContainsKey(id))
			{
				return KeyStoreItems[id];
			}
			return null;
		}

		public string Add(string path, out bool foundDuplicate)
		{
			foundDuplicate = false;
			// A collision is practically impossible, but the loop keeps drawing new GUIDs until it
			// finds one not used as a key.
			string guid = CreateGuid();
			if (KeyStoreItems.ContainsKey(guid))
			{
				// negligible, but really try to generate a unused guid
				string alternativId = CreateGuid();
				while (KeyStoreItems.ContainsKey(alternativId))
				{
					alternativId = CreateGuid();
				}
				guid = alternativId;
			}

			bool ok = true;
			KeyStoreItem newItem = null;
			DirectoryInfo localKeyStoreRoot = null;
			try
			{
				// Needs KeyStoreRoot from Initialize. If it is null, the exception is caught below
				// and Add returns null.
				localKeyStoreRoot = KeyStoreRoot.CreateSubdirectory(guid);

				// copy file to local keystore folder
				var fromFile = new FileInfo(path);
				string localPath = Path.Combine(localKeyStoreRoot.FullName, fromFile.Name);
				// Overwrites any existing copy. Attributes are then cleared, so a read-only source
				// still yields a writable stored file.
				fromFile.CopyTo(localPath, true);
				var localFile = new FileInfo(localPath);
				localFile.Attributes = FileAttributes.Normal;

				newItem = new KeyStoreItem(fromFile.Name, fromFile.DirectoryName, localKeyStoreRoot.FullName);
				newItem.Uuid = guid;
			}
			catch (Exception ex)
			{
				MessageHandler.GetInstance().WriteExceptionToLog("Failed to create KeyStoreItem storage structure: " + guid, ex, true);
				ok = false;
			}

			if (ok)
			{
				try
				{
					newItem.ComputeMD5();

					// On a checksum match, the existing item's id is returned instead,
					// foundDuplicate is set, and the just-created folder with its copy is deleted.
					// For example, adding the same file twice returns the first call's GUID both
					// times.
					if (UniqueKeyStoreFiles.ContainsKey(newItem.Checksum))
					{
						MessageHandler.GetInstance().WriteToLog("Found duplicate KeyStoreItem - Checksum: " + newItem.Checksum, false);
						// duplicate found
						KeyStoreItem duplicateItem = UniqueKeyStoreFiles[newItem.Checksum];
						guid = duplicateItem.Uuid;

						foundDuplicate = true;

						// remove newly created folder, since we don't need it
						if (localKeyStoreRoot != null)
						{
							localKeyStoreRoot.Delete(true);
						}
					}
				}
				catch (Exception ex)
				{
					MessageHandler.GetInstance().WriteExceptionToLog("Failed to create checksum for KeyStoreItem : " + guid, ex, true);
					// newItem is not null here, because ok is only still true after it was built.
					newItem.Valid = false;
					ok = false;
				}
			}

			if (ok && !foundDuplicate)
			{
				// only analyse unique files
				try
				{
					newItem.Analyse();
				}
				catch (Exception ex)
				{
					MessageHandler.GetInstance().WriteExceptionToLog("Failed to analyse KeyStoreItem: " + guid, ex, true);
					newItem.Valid = false;
					ok = false;
				}
			}

			// save new content to in memory cache
			if (ok && !foundDuplicate)
			{
				// The record is written before the dictionaries are updated. Exceptions from
				// SaveToFile are not caught in Add.
				SaveToFile(newItem);
				// update in memory cache
				KeyStoreItems.Add(guid, newItem);
				// Dictionary.Add throws on an existing key. The checks above keep both the guid
				// and the checksum new here.
				UniqueKeyStoreFiles.Add(newItem.Checksum, newItem);
			}
			// Returns the new id, the existing id for a duplicate, or null after any failure.
			return ok ? guid : null;
		}

		internal void SaveToFile(KeyStoreItem item)
		{
			item.SaveToFile(Path.Combine(item.LocalPath, keyStoreDataFile));
		}

		

		private static string CreateGuid()
		{
			return Guid.NewGuid().ToString();
		}



		public bool Export(string path)
		{
			// The zip is built in a temporary file and moved onto path only once it is complete,
			// so a failed zip leaves an existing target untouched.
			string tempPath = Path.GetTempFileName();
			bool ok = true;
			try
			{
				var zipFile = new FastZip();
				zipFile.CreateEmptyDirectories = true;
				zipFile.RestoreAttributesOnExtract = true;
				zipFile.RestoreDateTimeOnExtract = true;
				bool recurse = true;
				string filter = null;
				// Zips the whole KeyStoreRoot folder recursively with no filter, so every item
				// folder and its record are included.
				zipFile.CreateZip(tempPath, KeyStoreRoot.FullName, recurse, filter);

				// delete possible existing target
				if (File.Exists(path))
				{
					File.Delete(path);
				}
				File.Move(tempPath, path);
			}
			catch (Exception ex)
			{
				MessageHandler.GetInstance().WriteExceptionToLog("Failed to export the keystore.", ex, true);
				MessageHandler.GetInstance().WriteToLogAndDisplay(
					String.Format("Exporting the keystore to '{0}' failed. Possible reasons are e.g. insufficient user rights, read only media, existing file that cannot be overwritten.", path),
					Resources.IM_CaptionInstallationManager,
					MessageBoxButton.OK,
					MessageBoxImage.Error,
					true);

				ok = false;
			}

			return ok;
		}

		public bool ImportReplaceKeyStore(string path)
		{
			// Clear already deletes and recreates the folder, and DeleteKeystoreFolder does so
			// again; only the second result decides whether extraction runs. Extraction errors are
			// not caught here. The dictionaries are left empty until ReadKeystoreToCache is
			// called.
			Clear();

			// delete all files etc from current keystore root
			bool ok = DeleteKeystoreFolder();

			if (ok)
			{
				var zipFile = new FastZip();
				zipFile.CreateEmptyDirectories = true;
				zipFile.RestoreAttributesOnExtract = true;
				zipFile.RestoreDateTimeOnExtract = true;
				string filter = null;
				zipFile.ExtractZip(path, KeyStoreRoot.FullName, filter);
			}

			return ok;
		}

		/// <summary>
		/// Deletes folder for import and creates fresh structure, but not the cached files
		/// </summary>
		private bool DeleteKeystoreFolder()
		{
			DirectoryInfo toDelete = KeyStoreRoot;
			bool ok = true;
			try
			{
				// Removes the folder and everything in it. Create then restores an empty root for
				// later Add and extract calls.
				toDelete.Delete(true);
				toDelete.Create();
			}
			catch (Exception ex)
			{
				MessageHandler.GetInstance().WriteExceptionToLog("Failed to import the keystore because the current keystore could not be deleted.", ex, true);
				ok = false;
			}
			return ok;
		}

		public bool ReadKeystoreToCache()
		{
			bool result = true;
			try
			{
				// The dictionaries are emptied first, so a failure part-way leaves only the items
				// read up to that point.
				KeyStoreItems.Clear();
				UniqueKeyStoreFiles.Clear();

				DirectoryInfo keystoreRoot = KeyStoreRoot;

				// delete unknown folders
				DirectoryInfo[] allSubDirs = keystoreRoot.GetDirectories();
				foreach (var dir in allSubDirs)
				{
					var ks = dir.GetFiles(keyStoreDataFile);
					if (ks.Count() != 1)
					{
						dir.Delete(true);
					}
				}


				// Searches all depths. A repeated Uuid or checksum makes Dictionary.Add throw,
				// which ends the loop in the outer catch with a false result.
				var allFiles = keystoreRoot.EnumerateFiles(keyStoreDataFile, SearchOption.AllDirectories);
				foreach (FileInfo f in allFiles)
				{
					KeyStoreItem item = null;
					Exception exc = null;
					if (KeyStoreItem.LoadFromFile(f.FullName, out item, out exc))
					{
						KeyStoreItems.Add(item.Uuid, item);
						// LocalPath and each child's LocalPath are reset to the folder where the
						// record was found, replacing any path stored with it.
						UpdateLocalPath(f, item);
						UniqueKeyStoreFiles.Add(item.Checksum, item);
					}
					else
					{
						MessageHandler.GetInstance().WriteExceptionToLog("Failed to deserialize KeystoreItem.", exc, true);
						result = false;
					}
				}
			}
			catch (Exception ex)
			{
				MessageHandler.GetInstance().WriteExceptionToLog("Failed to deserialize Keystore.", ex, true);
				result = false;
			}
			return result;
		}

		private static void UpdateLocalPath(FileInfo file, KeyStoreItem item)
		{
			string dir = file.DirectoryName;
			item.LocalPath = dir;
			foreach (KeyStoreItem child in item.Children)
			{
				child.LocalPath = dir;
			}
		}

		/// <summary>
		/// Empties both dictionaries and deletes and recreates the folder. Deletion failures are
		/// only logged.
		/// </summary>
		internal void Clear()
		{
			KeyStoreItems.Clear();
			UniqueKeyStoreFiles.Clear();
			DeleteKeystoreFolder();
		}

		/// <summary>
		/// If in memory keystore contains item, it is deleted, including the local folder.
		/// </summary>
		internal void Clear(KeyStoreItem keyStoreItem)
		{
			// ContainsValue scans all values, and both dictionaries must hold the item before
			// anything is removed.
			if (keyStoreItem != null && KeyStoreItems.ContainsValue(keyStoreItem) && UniqueKeyStoreFiles.ContainsValue(keyStoreItem))
			{
				KeyStoreItems.Remove(keyStoreItem.Uuid);
				UniqueKeyStoreFiles.Remove(keyStoreItem.Checksum);
				DeleteKeystoreItemFolder(keyStoreItem);
			}
		}

		private void DeleteKeystoreItemFolder(KeyStoreItem keyStoreItem)
		{
			try
			{
				// Deletes the item's whole folder, including the copied key file and its record.
				// Failures are logged and not thrown, after the item has already left the
				// dictionaries.
				var dir = new DirectoryInfo(keyStoreItem.LocalPath);
				dir.Delete(true);
			}
			catch (Exception ex)
			{
				MessageHandler.GetInstance().WriteExceptionToLog("Failed to delete keystore item folder: " + keyStoreItem.LocalPath, ex, true);
			}
		}
	}
}
