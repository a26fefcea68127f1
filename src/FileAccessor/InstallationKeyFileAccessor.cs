/*
 * Loads one or several key files into the single key list held by a KeyFileWrapper, saves that
 * list back and exposes its entries as KeyFileItem objects. TryLoad and Load clear the list before
 * loading, set Valid on success and clear it on failure. TryLoad records the path that Save writes
 * to, while Load empties it, so after Load only SaveAs writes. Failures are logged through
 * MessageHandler and reported as false instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Windows;

using torneTec.Common._torneTecManagedWrapper;
using torneTec.SessionManagerGUI.UserMessages;
namespace torneTec.SessionManagerGUI.FileAccessor
{
  public class InstallationKeyFileAccessor
  {
    /// <summary>
    /// Holds the key list shared by every load, save and read of KeyFileItems.
    /// </summary>
    KeyFileWrapper wrapper;
    /// <summary>
    /// Target file for Save: set by TryLoad, emptied by Load.
    /// </summary>
    string path;
    public InstallationKeyFileAccessor()
    {
      wrapper = new KeyFileWrapper();
      Valid = false;
    }
    public bool TryLoad(string file)
    {
      bool retval = true;
      // The path is stored before loading, so it stays set even when the load fails.
      path = file;
      try
      {
        // Clearing first leaves only this file's keys in the list.
        wrapper.MWClearKeyList();
        wrapper.MWLoadKeyFile(file);
        Valid = true;
      }
      catch (Exception e)
      {
        retval = false;
        Valid = false;
        MessageHandler.GetInstance().WriteExceptionToLog(String.Format("Failed loading file as keys.dsp file: {0}", file), e, false);
      }
      return retval;
    }

    public bool Load(IList<string> files)
    {
      bool retval = true;
      path = "";
      string file = "";
      try
      {
        // Keys from all files accumulate in one list; if the third of three files throws, keys
        // from the first two stay loaded but Valid becomes false.
        wrapper.MWClearKeyList();
        foreach (string theFile in files)
        {
          // Remembers the current file so the log names the one that failed.
          file = theFile;
          wrapper.MWLoadKeyFile(theFile);
        }

        Valid = true;
      }
      catch (Exception e)
      {
        retval = false;
        Valid = false;
        MessageHandler.GetInstance().WriteExceptionToLog(String.Format("Failed loading file (one of many) as keys.dsp file: {0}", file), e, false);
      }
      return retval;
    }
    public bool Save()
    {
      bool retval = true;
      try
      {
        // With an empty path, after Load or before any load, Save logs and returns false without
        // writing.
        if (!String.IsNullOrEmpty(path))
        {
          wrapper.MWSaveKeyFileEx(path);
        }
        else
        {
          retval = false;
          MessageHandler.GetInstance().WriteToLog(String.Format("Failed saving file as keys.dsp file: {0}", path), true);
        }
      }
      catch (Exception e)
      {
        retval = false;
        MessageHandler.GetInstance().WriteExceptionToLog(String.Format("Failed saving file as keys.dsp file: {0}", path), e, false);
      }
      return retval;
    }
    public bool SaveAs(string file)
    {
      bool retval = true;
      try
      {
        // SaveAs leaves path unchanged, so a later Save still writes to the file given to TryLoad.
        wrapper.MWSaveKeyFileEx(file);
      }
      catch (Exception e)
      {
        retval = false;
        MessageHandler.GetInstance().WriteExceptionToLog(String.Format("Failed saving file as keys.dsp file: {0}", path), e, false);
      }
      return retval;
    }
    public IList<KeyFileItem> KeyFileItems
    {
      get 
      {
        List<KeyFileItem> retval = new List<KeyFileItem>();
        try
        {
          // Each access builds a fresh list from the wrapper's current keys; a getter's nonzero
          // return code gives a fallback value instead of skipping the item.
          int count = wrapper.MWGetKeyCount();
          for (int i = 0; i < count; ++i)
          {
            KeyFileItem item = new KeyFileItem();

            int rc = 0;
            int buildno = 0;
            // A return code of 0 means the build number was read; any other code stores -1.
            rc = wrapper.MWGetKeyCDBuildNo(i, ref buildno);
            if (rc == 0)
            {
              item.CdBuildNumber = buildno;
            }
            else
            {
                // If the build number(s) used for a part are unknown, 
                // but the between release build number is known a value 
                // of between release build number -1 (-1 in this case) 
                // should be used for the saved build number. 
                // This will ensure the part meets the needs for advisors.

                item.CdBuildNumber = -1;
            }

            String tmp;
            rc = wrapper.MWGetKeyCDVersion(i, out tmp);
            if (rc == 0)
            {
              item.CdVersion = tmp;
            }
            else
            {
              // "###" marks a field the wrapper could not supply.
              item.CdVersion = "###";
            }
            rc = wrapper.MWGetKeyProduct(i, out tmp);
            if (rc == 0)
            {
              item.KeyName = tmp;
            }
            else
            {
              item.KeyName = "###";
            }
            rc = wrapper.MWGetKeyVersion(i, out tmp);
            if (rc == 0)
            {
              item.Version = tmp;
            }
            else
            {
              item.Version = "###";
            }
            retval.Add(item);

          }
        }
        catch (Exception e)
        {
          // After an exception, the items built so far are still returned.
          MessageHandler.GetInstance().WriteExceptionToLog("Failed to create a list of key file items.", e, true);
        }
        return retval;
      }
    }

    /// <summary>
    /// Reflects only the outcome of the last TryLoad or Load; saving does not change it.
    /// </summary>
    public bool Valid
    {
      get;
      set;
    }
  }
}
