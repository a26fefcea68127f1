/*
 * View model for the license key tree: each instance wraps a KeyStoreItem, and the rows of one
 * tree are linked through Parent and Children. Every node built through Add is also placed in one
 * static flat Table. Selection flows from the UI into IsSelected and the select-all helpers.
 * MergeKeyDisk then reads the selected, valid rows of Table and writes keys.dsp and License.dsp
 * into a temporary folder. It zips that folder into the target file. Display text (Dongles,
 * Releases) is filled per node when it enters Table, and child values are copied up to the parent.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using torneTec.SessionManagerGUI;
using torneTec.SessionManagerGUI.FileAccessor;
using torneTec.SessionManagerGUI.LicenseKeyStore;
using torneTec.SessionManagerGUI.Properties;
using torneTec.SessionManagerGUI.UserMessages;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Windows;
using System.Windows.Media;

namespace torneTec.SessionManagerGUI.LicenseInfoView
{
  public class KeyDiskViewModel : System.ComponentModel.INotifyPropertyChanged
  {
    /// <summary>
    /// Flips IsSelected on this node and, recursively, on every descendant; a null selection stays
    /// null. Returns this node's new value, e.g. false becomes true and true is returned.
    /// </summary>
    public static Nullable<bool> InvertSelected(KeyDiskViewModel current)
    {
      if (current.Children.Count == 0)
      {
        if (current.IsSelected.HasValue)
          current.IsSelected = (current.IsSelected == null) ? null : !current.IsSelected;
      }
      else
      {
        if (current.IsSelected.HasValue)
          current.IsSelected = (current.IsSelected == null) ? null : !current.IsSelected;
        foreach (KeyDiskViewModel child in current.Children)
          InvertSelected(child);
      }

      return current.IsSelected;
    }

    /// <summary>
    /// Static counter read and incremented by the parameterless constructor, so the first node
    /// built gets Id 0, the next 1, and so on.
    /// </summary>
    private static int ID = 0;
    /// <summary>
    /// Maps a Path to the synthetic grouping node created for it in AddToFolderMap.
    /// </summary>
    private static Dictionary<string, KeyDiskViewModel> folderMap = new Dictionary<string, KeyDiskViewModel>();
    /// <summary>
    /// Flat list of every node added through AddToTable or AddToFolderMap, roots and children
    /// alike. The selection, merge and annotation helpers iterate it instead of walking the tree.
    /// </summary>
    private static System.Collections.ObjectModel.ObservableCollection<KeyDiskViewModel> table = new System.Collections.ObjectModel.ObservableCollection<KeyDiskViewModel>();
    public static System.Collections.ObjectModel.ObservableCollection<KeyDiskViewModel> Table
    {
      get { return KeyDiskViewModel.table;  }
    }

    public KeyStoreItem Item { get; set; }

    public string FileName { get { return Item.FileName; } }

    public string Path { get { return Item.Path; } }

    public FileKind Kind { get { return Item.Kind; } }

    /// <summary>
    /// Writes through to the underlying KeyStoreItem. It notifies only on a real change; persisting
    /// is left to SaveChangesToDisk.
    /// </summary>
    public string Annotation 
    { 
      get { return Item.Annotation; }
      set
      {
        if (Item.Annotation != value)
        {
          Item.Annotation = value;
          OnPropertyChanged("Annotation");
        }
      }
    }

    public DateTime Date { get { return Item.Date; } }

    public Guid UniqueID { get; set; }

    public bool Valid { get; set; }

    /// <summary>
    /// Chooses a packed resource icon by kind: PizFile and ZipFile share one image, and any other
    /// kind, such as Unknown, gets the error image.
    /// </summary>
    public ImageSource Image
    {
      get
      {
        switch (Item.Kind)
        {
          case FileKind.KeyFile: return CreateImageSource("Setup_Install");
          case FileKind.PizFile: 
          case FileKind.ZipFile: return CreateImageSource("SecurityLock");
          case FileKind.RuntimeFile: return CreateImageSource("Keys");
          default: return CreateImageSource("error");
        }
      }
    }

    /// <summary>
    /// Builds a pack URI into the InstallationManager assembly's Resources folder. A fresh
    /// converter is created on each call, so each Image read creates a new ImageSource.
    /// </summary>
    private static ImageSource CreateImageSource(string image)
    {
      return new System.Windows.Media.ImageSourceConverter().ConvertFromString("pack://application:,,,/InstallationManager;component/Resources/" + image + ".png") as ImageSource;
    }

    internal IList<RuntimeLicenseInfo> RuntimeInfo { get; private set; }

    internal IList<InstallationKeyInfo> KeyInfo { get; private set; }

    public int Id { get; private set; }

    /// <summary>
    /// Returns -1 for a root, since roots have no Parent.
    /// </summary>
    public int ParentId
    {
      get { return (Parent == null) ? -1 : Parent.Id; }
    }

    #region Hierarchical modelling
    
    /// <summary>
    /// Tri-state selection; PropertyChanged fires only when the value actually changes, including
    /// changes to or from null.
    /// </summary>
    public Nullable<bool> IsSelected
    {
      get { return this.isSelected; }
      set
      {
        if (value != this.isSelected)
        {
          this.isSelected = value;
          this.OnPropertyChanged("IsSelected");
        }
      }
    }

    private Nullable<bool> isSelected;
    public KeyDiskViewModel Parent
    {
      get { return this.parent; }
      set { this.parent = value; }
    }

    private KeyDiskViewModel parent;

    public bool HasParent
    {
      get { return this.Parent != null; }
    }
    public System.Collections.ObjectModel.ObservableCollection<KeyDiskViewModel> Children
    {
      get { return this.children; }
    }

    private System.Collections.ObjectModel.ObservableCollection<KeyDiskViewModel> children = new System.Collections.ObjectModel.ObservableCollection<KeyDiskViewModel>();

    public bool Removed
    {
      get { return Item.Removed; }
      set
      {
        if (value != Item.Removed)
        {
          Item.Removed = value;
          OnPropertyChanged("Removed");
        }
      }
    }

    public bool IsRoot
    {
      get { return (this.Parent == null); }
    }

    public bool IsSelectionEditable
    {
      get { return !HasParent; }
    }

    public bool CanBeRemoved
    {
      get { return this.Parent == null; }
    }
    #endregion

    #region INotifyPropertyChanged Members

    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

    protected virtual void OnPropertyChanged(string propertyName)
    {
      if (this.PropertyChanged != null) 
        this.PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
	  }

    /// <summary>
    /// Persists the root's item, not this node's, so an edit on a child is saved through the whole
    /// tree's root.
    /// </summary>
    internal void SaveChangesToDisk()
    {
      KeyStore.GetInstance().SaveToFile(GetRoot(this).Item);
    }

    /// <summary>
    /// Depth-first and post-order: a child's descendants are appended before the child itself, and
    /// kdvm itself is not added.
    /// </summary>
    internal static void CollectForClear(KeyDiskViewModel kdvm, List<KeyDiskViewModel> toRemove)
    {
      foreach (KeyDiskViewModel child in kdvm.children)
      {
        CollectForClear(child, toRemove);
        toRemove.Add(child);
      }
    }

    /// <summary>
    /// Works on the whole tree whatever node is passed. The root comes first, then its descendants,
    /// e.g. root R with child C and grandchild G gives R, G, C. A null argument gives an empty
    /// list.
    /// </summary>
    internal static List<KeyDiskViewModel> CollectTreeNodes(KeyDiskViewModel kdvm)
    {
      if (kdvm == null) return new List<KeyDiskViewModel>();

      KeyDiskViewModel root = GetRoot(kdvm);
      List<KeyDiskViewModel> toRemove = new List<KeyDiskViewModel>();
      toRemove.Add(root);
      CollectForClear(root, toRemove);

      return toRemove;
    }

    /// <summary>
    /// Only nodes still present in Table are cleared from the KeyStore and removed, so calling this
    /// twice on the same tree does nothing the second time.
    /// </summary>
    internal static void Clear(KeyDiskViewModel kdvm)
    {
      if (kdvm == null) return;

      List<KeyDiskViewModel> toRemove = CollectTreeNodes(kdvm);
      
      foreach (KeyDiskViewModel child in toRemove)
      {
        if (table.Contains(child))
        {
          KeyStore.GetInstance().Clear(child.Item);
          table.Remove(child);
        }
      }
    }

    private static KeyDiskViewModel GetRoot(KeyDiskViewModel kdvm)
    {
      KeyDiskViewModel root = kdvm;
      while(root.Parent != null) root = root.Parent;

      return root;
    }
    #endregion

    /// <summary>
    /// Looks only at root rows in Table and uses newValue in place of current's stored state. The
    /// result is true when every root counts as selected, false when none does, and null when they
    /// are mixed; a null selection counts as not selected. With roots A (true) and B (false), A
    /// clears allChecked and B clears nothingChecked, so null is returned. With no roots, true is
    /// returned.
    /// </summary>
    internal static Nullable<bool> UpdateSelectAllKeyDisks(KeyDiskViewModel current, Nullable<bool> oldValue, Nullable<bool> newValue)
    {
      bool nothingChecked = true, allChecked = true;
      
      foreach (KeyDiskViewModel kdvm in table)
      {
        if (kdvm.Parent == null)
        {
          if (current == kdvm)
          {
            if (newValue == true)
              allChecked = false;
            else
              nothingChecked = false;
          }
          else
          {
            if (kdvm.IsSelected == true)
              allChecked = false;
            else
              nothingChecked = false;
          }

          // Once both flags are cleared the answer is already null, so the rest of Table is
          // skipped.
          if ((!nothingChecked) && (!allChecked))
            break;
        }
      }

      if ((!nothingChecked) && (!allChecked))
        return null;
      if (nothingChecked)
        return true;
      if (allChecked)
        return false;

      return null;
    }

    /// <summary>
    /// A null checkAll changes nothing. Otherwise every row whose selection differs is set, and key
    /// and runtime rows are also registered with or removed from their info lists. Rows of any
    /// other kind, such as Unknown, are skipped.
    /// </summary>
    internal static void UpdateKeyDiskViewModel(Nullable<bool> checkAll)
    {
      if (checkAll.HasValue)
      {
        bool isChecked = checkAll.Value;

        foreach (KeyDiskViewModel kdvm in table)
        {
          if (kdvm.isSelected != isChecked)
          {
            switch (kdvm.Item.Kind)
            {
              case torneTec.SessionManagerGUI.LicenseKeyStore.FileKind.KeyFile:
                kdvm.IsSelected = isChecked;
                if (isChecked)
                  InstallationKeyInfo.Add(kdvm);
                else
                  InstallationKeyInfo.Remove(kdvm);
                break;
              case torneTec.SessionManagerGUI.LicenseKeyStore.FileKind.RuntimeFile:
                kdvm.IsSelected = isChecked;
                if (isChecked)
                  RuntimeLicenseInfo.Add(kdvm);
                else
                  RuntimeLicenseInfo.Remove(kdvm);
                break;
              case torneTec.SessionManagerGUI.LicenseKeyStore.FileKind.PizFile:
              case torneTec.SessionManagerGUI.LicenseKeyStore.FileKind.ZipFile:
                kdvm.IsSelected = isChecked;
                break;
            }
          }
        }
      }
    }

    /// <summary>
    /// Writes a new key disk archive at path from the selected rows in Table. It returns false if
    /// the old file can't be deleted, if writing either part fails, or if zipping fails. When
    /// nothing is selected, a message is shown, no archive is written, and true is still returned.
    /// </summary>
    public static bool MergeKeyDisk(string path)
    {
      FileInfo fi = new FileInfo(path);
      bool success = true;
      
      #region progress handle for bad usb devices
      //
      // This is a workaround to make the packaging process into a new keydisk work.
      // It seems like the avira antivirus has a problem. It blocks a just deleted file handle that has never been
      // written (empty).
      // So if you first try to delete an existing empty file and right away you try to create a file with the same
      // filename at the same path, you'll get an "System.IO.IOException - The process cannot access the file because 
      // it is being used by another process."
      //
      try
      {
        if (fi.Exists)
        {
          // Attributes are reset first so that a read-only existing file can still be deleted.
          fi.Attributes = FileAttributes.Normal;
          fi.Delete();
        }
      }
      catch (Exception x)
      {
        success = false;
        MessageHandler.GetInstance().WriteExceptionToLog(string.Format("Failed to delete already existing keydisk file. {0}", path), x, false);
        MessageHandler.GetInstance().WriteToLogAndDisplay(string.Format(Resources.LicView_MergeWriteFailed, path),
          Resources.IM_CaptionInstallationManager, MessageBoxButton.OK, MessageBoxImage.Error, true);
      }
      #endregion

      if (success)
      {
        try
        {
          DirectoryInfo diOrigin = fi.Directory;
          // A fresh GUID-named subfolder of the system temp path keeps the staged keys.dsp and
          // License.dsp apart from any other run.
          DirectoryInfo diTemp = new DirectoryInfo(System.IO.Path.GetTempPath());
          Guid guid = Guid.NewGuid();
          diTemp = diTemp.CreateSubdirectory(guid.ToString());

          bool isKeyEmpty;
          // The &= operator does not short-circuit, so MergeLicenseFile below still runs and
          // reports its empty state even when the key file step failed.
          success &= MergeKeyFile(diTemp, diOrigin, out isKeyEmpty);

          bool isLicenseEmpty;
          success &= MergeLicenseFile(diTemp, diOrigin, out isLicenseEmpty);

          // The empty-selection messages are shown before the success check, so they can appear
          // alongside an error message.
          if (isKeyEmpty && isLicenseEmpty)
          {
            MessageHandler.GetInstance().WriteToLogAndDisplay(Resources.LicView_NoneSelected,
              Resources.IM_CaptionInstallationManager, MessageBoxButton.OK, MessageBoxImage.Information, false);
          }
          else if (isLicenseEmpty)
          {
            MessageHandler.GetInstance().WriteToLogAndDisplay(Resources.LicView_NoRtLicSelected,
              Resources.IM_CaptionInstallationManager, MessageBoxButton.OK, MessageBoxImage.Information, false);
          }
          else if (isKeyEmpty)
          {
            MessageHandler.GetInstance().WriteToLogAndDisplay(Resources.LicView_NoInstKeyLicSelected,
              Resources.IM_CaptionInstallationManager, MessageBoxButton.OK, MessageBoxImage.Information, false);
          }

          if (success)
          {
            // The archive is packed only if at least one of the two files was written to the temp
            // folder.
            if (!isKeyEmpty || !isLicenseEmpty)
              success &= PackFile(path, diTemp, diOrigin);
            
            if (!success)
              MessageHandler.GetInstance().WriteToLogAndDisplay(Resources.LicView_MergeWriteFileFailed_1,
                Resources.IM_CaptionInstallationManager, MessageBoxButton.OK, MessageBoxImage.Error, true);
          }
          else
            MessageHandler.GetInstance().WriteToLogAndDisplay(Resources.LicView_MergeWriteFileFailed_2,
              Resources.IM_CaptionInstallationManager, MessageBoxButton.OK, MessageBoxImage.Error, true);

          // The temp folder is removed recursively here; if an exception is thrown earlier,
          // control jumps to the catch and this line is not reached.
          diTemp.Delete(true);
        }
        catch (Exception x)
        {
          MessageHandler.GetInstance().WriteExceptionToLog("Failed to create new KeyDisk.", x, true);
          MessageHandler.GetInstance().WriteToLogAndDisplay(Resources.LicView_MergeWriteFileFailed_3,
            Resources.IM_CaptionInstallationManager, MessageBoxButton.OK, MessageBoxImage.Error, true);
          success = false;
        }
      }

      return success;
    }

    /// <summary>
    /// Zips the top-level files of diTemp into keyFile; subfolders are not included because recurse
    /// is false, and the null filter takes every file. The Restore settings only affect extraction.
    /// </summary>
    private static bool PackFile(string keyFile, DirectoryInfo diTemp, DirectoryInfo diDest)
    {
      bool success = true;

      try
      {
        FastZip zip = new FastZip();
        zip.CreateEmptyDirectories = false;
        zip.RestoreAttributesOnExtract = true;
        zip.RestoreDateTimeOnExtract = true;
        string filter = null;
        zip.CreateZip(keyFile, diTemp.FullName, false, filter);
      }
      catch (Exception x)
      {
        MessageHandler.GetInstance().WriteExceptionToLog("Failed to zip keydisk files.", x, true);
        success = false;
      }

      return success;
    }

    /// <summary>
    /// Collects one line per selected, active, unexpired license from each selected, valid runtime
    /// row, in Table order. They are written one per line to License.dsp. No file is written and
    /// isEmpty is set when nothing qualifies.
    /// </summary>
    private static bool MergeLicenseFile(DirectoryInfo diTemp, DirectoryInfo diDest, out bool isEmpty)
    {
      bool success = true;

      isEmpty = false;
      try
      {
        List<string> licenses = new List<string>();

        foreach (KeyDiskViewModel kdvm in Table)
          if ((kdvm.Item.Kind == FileKind.RuntimeFile) && (kdvm.IsSelected == true) && kdvm.Item.Valid)
          {
            foreach (RuntimeLicenseInfo info in kdvm.RuntimeInfo)
              if ((info.IsSelected) && (info.Item.IsActive) && (!info.IsExpired))
                licenses.Add(info.Item.LicenseFileLine);
          }

        if (licenses.Count > 0)
        {
          FileInfo licFile = new FileInfo(System.IO.Path.Combine(diTemp.FullName, "License.dsp"));
          using (StreamWriter sw = licFile.CreateText())
          {
            foreach (string litem in licenses)
            {
              sw.WriteLine(litem);
            }
            sw.Close();
          }
        }
        else
        {
          isEmpty = true;
          MessageHandler.GetInstance().WriteToLog(string.Format("Omitted writing runtime licenses file as it is empty."), false);
        }
      }
      catch (Exception x)
      {
        MessageHandler.GetInstance().WriteExceptionToLog(string.Format("Failed writing runtime license file (license.dsp): '{0}'", diTemp.FullName), x, true);
        success = false;
      }

      return success;
    }

    /// <summary>
    /// Passes the local paths of the selected, valid key file rows to one
    /// InstallationKeyFileAccessor, which saves them as keys.dsp. If Load returns false the step
    /// fails, but isEmpty stays false.
    /// </summary>
    private static bool MergeKeyFile(DirectoryInfo diTemp, DirectoryInfo diDest, out bool isEmpty)
    {
      bool success = true;

      isEmpty = false;

      try
      {
        List<string> keys = new List<string>();

        foreach (KeyDiskViewModel kdvm in Table)
          if ((kdvm.Item.Kind == FileKind.KeyFile) && (kdvm.IsSelected == true) && kdvm.Item.Valid)
            keys.Add(kdvm.Item.LocalFullPath.FullName);

        if (keys.Count > 0)
        {
          InstallationKeyFileAccessor fa = new InstallationKeyFileAccessor();
          if (fa.Load(keys))
          {
            fa.SaveAs(System.IO.Path.Combine(diTemp.FullName, "keys.dsp"));
          }
          else
          {
            MessageHandler.GetInstance().WriteToLog(string.Format("Failed writing keydisk file: '{0}'", diTemp.FullName), true);
            success = false;
          }
        }
        else
        {
          isEmpty = true;
          MessageHandler.GetInstance().WriteToLog(string.Format("Omitted writing keydisk file as it is empty."), false);
        }
      }
      catch (Exception x)
      {
        MessageHandler.GetInstance().WriteExceptionToLog(string.Format("Failes writing keydisk file (keys.dsp): '{0}'", diTemp.FullName), x, true);
        success = false;
      }

      return success;
    }

    /// <summary>
    /// Every selected row gets the same annotation and saves its root. Several selected rows in one
    /// tree save that root once each.
    /// </summary>
    internal static void SetAnnotationForSelected(string annotation)
    {
      foreach (KeyDiskViewModel kdvm in Table)
        if (kdvm.IsSelected == true)
        {
          kdvm.Annotation = annotation;
          kdvm.SaveChangesToDisk();
        }
    }

    private string dongles = string.Empty;
    /// <summary>
    /// Notifies on change, unlike Releases, which is a plain auto-property.
    /// </summary>
    public string Dongles
    {
      get { return dongles; }
      set
      {
        if (dongles != value)
        {
          dongles = value;
          OnPropertyChanged("Dongles");
        }
      }
    }

    public string Releases { get; set; }

    /// <summary>
    /// Fills the display text from the file on disk. For runtime files the dongles are sorted and
    /// joined, e.g. B and A give "A, B"; a failed load gives "--". For key files, distinct
    /// non-blank release names are looked up from each item's CD build number and version, then
    /// sorted and joined. Piz and Zip rows get nothing here.
    /// </summary>
    internal static void AddDisplayInfo(KeyDiskViewModel kdvm)
    {
      if (kdvm.Kind == FileKind.RuntimeFile)
      {
        RuntimeLicenseFileAccessor fa = new RuntimeLicenseFileAccessor();
        if (!fa.TryLoad(kdvm.Item.LocalFullPath.FullName))
        {
          kdvm.Dongles = "--";
        }
        else
        {
          StringBuilder sb = new StringBuilder();

          List<string> dongles = fa.GetDongles();
          if (dongles.Count > 0)
          {
            dongles.Sort();
            for (int i = 0; i < dongles.Count; i++)
            {
              if (i != 0) sb.Append(", ");
              sb.Append(dongles[i]);
            }

            kdvm.Dongles = sb.ToString();

            // A child copies its value up to the parent, so when several children exist, the last
            // one processed sets the parent's text.
            if (kdvm.Parent == null)
        kdvm.Releases = "--";
            else
              kdvm.Parent.Dongles = kdvm.Dongles;
          }
          else
          {
            // An empty dongle list leaves the parent untouched.
            kdvm.Dongles = string.Empty;
          }
        }
      }
      else if (kdvm.Kind == FileKind.KeyFile)
      {
        InstallationKeyFileAccessor fa = new InstallationKeyFileAccessor();
        if (!fa.TryLoad(kdvm.Item.LocalFullPath.FullName))
        {
          kdvm.Releases = "--";
        }
        else
        {
          IList<KeyFileItem> items = fa.KeyFileItems;
          List<string> releases = new List<string>();
          string release;

          foreach (KeyFileItem item in items)
          {
            release = ReleasesAccessor.GetInstance().GetReleaseByCDBuildNumberAndVersion(item.CdBuildNumber.ToString(), item.CdVersion);
            if (!string.IsNullOrWhiteSpace(release) && (!releases.Contains(release)))
              releases.Add(release);
          }

          releases.Sort();
          {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < releases.Count; i++)
            {
              if (i != 0) sb.Append(", ");
              sb.Append(releases[i]);
            }
            kdvm.Releases = sb.ToString();
          }
        }

        // Runs whether or not the key file loaded, so on a failed load the parent receives "--" as
        // its Releases.
        if (kdvm.Parent == null)
          kdvm.Dongles = "--";
        else
          kdvm.Parent.Releases = kdvm.Releases;
      }
      else if (kdvm.Kind == FileKind.Unknown)
      {
        kdvm.Releases = string.Format("invalid file: '{0}'", kdvm.FileName);
      }
    }

    public bool HasChildren { get { return this.Children.Count > 0; } }

    /// <summary>
    /// Builds a root node and, through the private constructor, its whole subtree from
    /// item.Children.
    /// </summary>
    public KeyDiskViewModel (KeyStoreItem item) : this(item, null) { }
    
    /// <summary>
    /// IsSelected is set to false so new rows start unchecked; the property setter fires
    /// PropertyChanged only if a handler is already attached.
    /// </summary>
    private KeyDiskViewModel () : base()
    {
      RuntimeInfo = new List<RuntimeLicenseInfo>();
      KeyInfo = new List<InstallationKeyInfo>();
      IsSelected = false;
      Id = ID++;
    }

    /// <summary>
    /// Children are built recursively, and each is added to Table after its own subtree. For root R
    /// with child C and grandchild G, Table receives G, then C, and Add appends R last.
    /// </summary>
    private KeyDiskViewModel(KeyStoreItem item, KeyDiskViewModel parent): this()
    {
      this.Item = item;
      this.Parent = parent;
      this.children = new System.Collections.ObjectModel.ObservableCollection<KeyDiskViewModel>(item.Children.Select(child => new KeyDiskViewModel(child, this)).ToList());

      foreach (KeyDiskViewModel child in this.Children)
        AddToTable(child);
    }

    /// <summary>
    /// AddDisplayInfo runs as soon as the node is in Table. A child therefore copies its text to
    /// its parent before the parent's own AddDisplayInfo runs, and that later call can overwrite
    /// it.
    /// </summary>
    private static void AddToTable(KeyDiskViewModel kdvm)
    {
      table.Add(kdvm);
      AddDisplayInfo(kdvm);
    }

    /// <summary>
    /// Groups nodes by Path: the first node for a path creates a parameterless grouping node, adds
    /// it to Table and records it in folderMap. Later nodes with the same path join that same
    /// group.
    /// </summary>
    private static void AddToFolderMap(KeyDiskViewModel kdvm)
    {
      KeyDiskViewModel subparent = null;
      if (folderMap.ContainsKey(kdvm.Path))
      {
        subparent = folderMap[kdvm.Path];
        EstablishParenChildRelationship(subparent, kdvm);
      }
      else
      {
        subparent = new KeyDiskViewModel();
        table.Add(subparent);
        folderMap[kdvm.Path] = subparent;
        EstablishParenChildRelationship(subparent, kdvm);
      }
    }

    /// <summary>
    /// Sets both directions of the link so that Parent and Children stay consistent.
    /// </summary>
    private static void EstablishParenChildRelationship(KeyDiskViewModel parent, KeyDiskViewModel child)
    {
      child.Parent = parent;
      parent.Children.Add(child);
    }

    private static bool IsDefinedInFolderMap(KeyDiskViewModel kdvm)
    {
      return folderMap.ContainsKey(kdvm.Path);
    }

    private static bool IsPartOfContainer(KeyDiskViewModel kdvm)
    {
      return kdvm.HasParent || kdvm.HasChildren;
    }
    /// <summary>
    /// Empties both the whole KeyStore and Table.
    /// </summary>
    public static void Clear()
    {
      KeyStore.GetInstance().Clear();
      table.Clear();
    }

    /// <summary>
    /// The subtree is added to Table during construction, and the root is added last here.
    /// </summary>
    public static void Add(KeyStoreItem item)
    {
      AddToTable(new KeyDiskViewModel(item));
    }

    /// <summary>
    /// Uses the same filter as MergeKeyFile. CD names are deduplicated in first-seen order, and the
    /// release count is the number of distinct build numbers other than "0". Entries with a blank
    /// build number are skipped entirely.
    /// </summary>
    internal static void CollectInformationAboutMergedKeyDisk(out int numberOfReleases, out List<string> names)
    {
      numberOfReleases = 0;
      HashSet<string> usedCDBuildNumber = new HashSet<string>();
      HashSet<string> cds = new HashSet<string>();
      names = new List<string>();
      foreach (KeyDiskViewModel kdvm in Table)
      {
        if ((kdvm.Item.Kind == FileKind.KeyFile) && (kdvm.IsSelected == true) && kdvm.Item.Valid)
        {
          foreach (InstallationKeyInfo info in kdvm.KeyInfo)
          {
            if (!string.IsNullOrWhiteSpace(info.CDBuildNo))
            {
              if (!cds.Contains(info.CDName))
              {
                cds.Add(info.CDName);
                names.Add(info.CDName);
              }

              // Example: entries (A, "12"), (B, "12"), (A, "0") give names A, B and a count of 1.
              if (info.CDBuildNo != "0")
              {
                if (!usedCDBuildNumber.Contains(info.CDBuildNo))
                {
                  usedCDBuildNumber.Add(info.CDBuildNo);
                  numberOfReleases++;
                }
              }
            }
          }
        }
      }
    }
  }
}
