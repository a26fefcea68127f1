/*
 * Parses an embedded releases XML resource and answers which release name belongs to a CD build
 * number and CD version. GetInstance lazily creates the one instance; Initialize must run before
 * lookups, or the map stays empty and every lookup returns an empty string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using torneTec.SessionManagerGUI.UserMessages;
using torneTec.SessionManagerGUI.Properties;

namespace torneTec.SessionManagerGUI.FileAccessor
{
  public class ReleasesAccessor
  {
    XDocument doc;
    static ReleasesAccessor theInstance;
    static public ReleasesAccessor GetInstance()
    {
      if (theInstance == null)
      {
        theInstance = new ReleasesAccessor();
      }
      return theInstance;
    }
    private ReleasesAccessor()
    {
    }

    internal bool Initialize()
    {
      try
      {
        doc = XDocument.Parse(torneTec.SessionManagerGUI.Properties.Resources.torneTecReleases);
      }
      catch (Exception ex)
      {
        MessageHandler.GetInstance().WriteExceptionToLog("Failed parsing torneTec Releases file.", ex, true);
        return false;
      }
      // The query runs lazily inside the foreach, outside the try, so a Release element missing
      // any of the four attributes throws there.
      var queryRelease = from c in doc.Descendants("Release")
                         select new ReleaseItem()
                         {
                           CDBuildNumber = c.Attribute("CDBuildNo").Value,
                           CDVersion = c.Attribute("CDVersion").Value,
                           Name = c.Attribute("CDName").Value,
                           RfS = c.Attribute("RfS").Value,
                         };
      foreach (ReleaseItem releaseItem in queryRelease)
      {
        Add(releaseItem);
      }
      return true;
    }
    private Dictionary<string, List<ReleaseItem>> map = new Dictionary<string, List<ReleaseItem>>();

    /// <summary>
    /// Groups items by build number, so several CD versions can share one build number.
    /// </summary>
    private void Add(ReleaseItem item)
    {
      if (!map.ContainsKey(item.CDBuildNumber))
      {
        map[item.CDBuildNumber] = new List<ReleaseItem>();
      }
      map[item.CDBuildNumber].Add(item);
    }

    internal string GetReleaseByCDBuildNumberAndVersion(string cdBuildVersion, string cdVersion)
    {
      string name = string.Empty;
      if (!string.IsNullOrWhiteSpace(cdBuildVersion))
      {
        if (map.ContainsKey(cdBuildVersion))
        {
          List<ReleaseItem> release = map[cdBuildVersion];
          // The loop does not stop at a match, so when several items share the version, the last
          // one in document order wins.
          foreach (var item in release)
          {
            if (item.CDVersion == cdVersion)
            {
              name = item.Name;
            }
          }
        }
      }
      // Build number "0" or version "no CD" always yields an empty name, even if the map holds a
      // match.
      if(cdBuildVersion == "0" || cdVersion == "no CD")
      {
        name = string.Empty;
      }
      return name;
    }
  }
}
