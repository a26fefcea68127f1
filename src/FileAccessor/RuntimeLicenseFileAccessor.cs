/*
 * Loads a runtime license file into a list of parsed items and writes that list back to disk.
 * Callers can also remove, deduplicate, update and add entries. TryLoad records the path, then
 * parses each nonblank line. A valid line has six comma-separated fields: the first is name:kind,
 * and the fifth starts with a marker and a type letter. Lines starting with '#' are kept as
 * inactive items. Save and SaveAs sort the items by text before writing, so a load-then-save can
 * reorder lines and drops any line that failed to parse. The item list is never cleared, so
 * loading twice into one object appends.
 */
#region Using directives
using System;
using System.IO;
using System.Collections;
using System.Security;
using System.Windows;
using torneTec.SessionManagerInterfaces;
using torneTec.SessionManagerGUI.UserMessages;
using torneTec.SessionManagerGUI.Utils;
using torneTec.SessionManagerGUI.HelpGUI;
using System.Collections.Generic;
#endregion

namespace torneTec.SessionManagerGUI.FileAccessor
{
   internal class RuntimeLicenseFileAccessor
   {
       /// <summary>
       /// Set by TryLoad even when loading fails; Save uses it as its target.
       /// </summary>
       public String Path { get; set; }

      #region Methods

      public bool TryLoad(String file) 
       {
           Path = file;
           try
           {
               // Any exception, such as an unreadable file, becomes false. Items parsed before the
               // failure stay in the list.
               return AssembleInformationByParsingLicenseDspFile(file); 
           }
           catch (Exception)
           {
               return false;
           }
       }

       public bool Save()
       {
           return SaveAs(Path);
       }

      public bool SaveAs(String file) 
       {
           bool result = true;
           // A null or blank name is refused before touching the disk. This also covers Save when
           // TryLoad never ran.
           if (String.IsNullOrWhiteSpace(file))
           {
               return false;
           }

           try
           {
        
               // CreateText overwrites an existing file, so the whole list is written each time.
               // Inactive items lose their original '#' spacing and are written with a single '#
               // '.
               using (StreamWriter sw = File.CreateText(file))
               {
                   // Sorting reorders the stored list itself, not just the output, so
                   // RuntimeLicenseItems afterwards returns the sorted order. The comparison is
                   // culture-sensitive.
                   items.Sort(CompareByLine);

                   foreach (var item in items)
                   {
                       if (!item.IsActive)
                       {
                           // Example: an inactive item whose line is "A:FULL,e,x,i,#N1,v" is
                           // written as "# A:FULL,e,x,i,#N1,v". TokenizeLine reads that back as
                           // inactive with the same stored text.
                           sw.Write("# ");
                       }

                       sw.WriteLine(item.LicenseFileLine); 
                   }
                   sw.Close();
               }
           }
           catch (Exception e)
           {
               result = false;
               MessageHandler.GetInstance().WriteExceptionToLog(String.Format("Failed to write runtime license file: {0}", file), e, true); 
           }

         
           return result;
       }

       private static int CompareByLine(RuntimeLicenseItem x, RuntimeLicenseItem y)
       {
           // Compares the stored text, which excludes the '#' marker, so active and inactive items
           // are ordered together by content.
           return String.Compare(x.LicenseFileLine, y.LicenseFileLine); 
       }


       // remove item if it is in the list
       public bool RemoveItem(RuntimeLicenseItem item)
       {
           bool result = false;
           // Contains and Remove use the item type's equality. When nothing matches, the method
           // returns false and the list is unchanged.
           if (items.Contains(item))
           {
               result = true; 
               items.Remove(item); 
           }

           return result;
       }


       // returns a copy of the list of rt licenses
       public IList<RuntimeLicenseItem> RuntimeLicenseItems
       {
           get
           {
               // Returns a new list on each call, so callers cannot change the stored list through
               // it. The item objects themselves are shared.
               return new List<RuntimeLicenseItem>(items);
           }
       }


       public void RemoveDuplicates()
       {
           // Keeps the first item for each LicenseFileLineNoWhiteSpace key and removes the later
           // ones. The duplicates are collected first because the list cannot change while it is
           // being enumerated. Example: for keys k1, k2, k1, only the third item is removed.
           Dictionary<string, RuntimeLicenseItem> uniqueLicenses = new Dictionary<string, RuntimeLicenseItem>();
           List<RuntimeLicenseItem> duplicateLicenses = new List<RuntimeLicenseItem>();

           foreach (var item in items)
           {
               if (!uniqueLicenses.ContainsKey(item.LicenseFileLineNoWhiteSpace))
               {
                   uniqueLicenses.Add(item.LicenseFileLineNoWhiteSpace, item); 
               }

               else
               {
                   duplicateLicenses.Add(item); 
               }
           }

           foreach(var duplicate in duplicateLicenses)
           {
               items.Remove(duplicate); 
            }
       }

       public List<String> GetDongles()
       {
           // Returns each distinct DongleNumber once, in the order first seen; the dictionary only
           // serves as a set. Every stored item passed TokenizeLine, so its DongleNumber has been
           // set.
           Dictionary<string, RuntimeLicenseItem> uniqueDongles = new Dictionary<string, RuntimeLicenseItem>();
           List<string> retList = new List<string>();

           foreach (var item in items)
           {
               if (!uniqueDongles.ContainsKey(item.DongleNumber))
               {
                   uniqueDongles.Add(item.DongleNumber, item); 
                   retList.Add(item.DongleNumber); 
               }
           }

           return retList; 
       }


       /// <summary>
       /// Method parses all tool license information that are provided in the license.dsp file
       /// </summary>
       private bool AssembleInformationByParsingLicenseDspFile(string licenseFile)
       {
           // Combined with &=, so one bad line makes the result false while parsing goes on and
           // every good line is still added.
           bool isValid = true;

           var info = new FileInfo(licenseFile);
           // A missing file returns false without throwing and leaves the list unchanged.
           if (info.Exists)
           {
               using (StreamReader sr = File.OpenText(licenseFile))
               {
                   // While we did not reach the EOF
                   while (!sr.EndOfStream)
                   {
                       // read next line
                       var tool = sr.ReadLine();
                       // Trimming here lets SkipLine drop whitespace-only lines. No other lines
                       // are skipped, so any text without six fields counts as a failure.
                       tool = tool.Trim();
                       if (!SkipLine(tool))
                       {
                           isValid &= (null!=ParseLicenseLine(licenseFile, tool)); 
                       }
                   }
               }
           }
           else
           {
               isValid = false;
           }

           return isValid;
       }

       private RuntimeLicenseItem ParseLicenseLine(string licenseFile, string line)
       {
           // Returns the new item once it has been added, or null when the line is rejected or
           // throws; callers test for null.
           RuntimeLicenseItem license = new RuntimeLicenseItem();

           try
           {
               if (TokenizeLine(line, license))
               {
                   // only add valid licenses
                   items.Add(license);
               }
               else
               {
                   license = null; 
               }
           }
           catch (Exception e)
           {
               // A null file name means the line came from AddContent, and the log message says so
               // instead.
               string licFile = licenseFile; 
               if (string.IsNullOrWhiteSpace(licFile))
               {
                   licFile = "Adding content from different license file."; 
               }

               MessageHandler.GetInstance().WriteExceptionToLog(String.Format("Reading license information failed: '{0}' '{1}'", line, licFile), e, true);
               license = null; 
            }

           return license; 
       }

       /// <summary>
       /// parses a single line of the license.dsp 
       /// </summary>
       private static bool TokenizeLine(string line, RuntimeLicenseItem license)
       {
           // We start with a valid license
           license.Valid = true;

           // Trimmed again because AddContent passes text that has not been through the reader's
           // trim.
           line = line.Trim();
           // A leading '#' marks a commented-out license. It is still parsed and kept, with the
           // marker and the spaces after it removed from the stored text.
           license.IsActive = !line.StartsWith("#"); 

           if(!license.IsActive)
           {
               line = line.Substring(1); 
               line = line.Trim(); 
           }

           // Example: "Tool:FULL,exp,x,info,#N123,1.0" gives name Tool, kind Full, expiry exp,
           // info info, type FlexNet, dongle 123 and version 1.0. The third field is read but not
           // stored.
           license.LicenseFileLine = line; 

           // Tokenize the string by using comma as delimiter
           char[] separators = { ',' };
           // Exactly six fields are required. Empty fields still count, so a trailing comma adds
           // one.
           string[] licenseTokens = line.Split(separators);

           // check number of token is 6
           if (licenseTokens.GetLength(0)!=6)
           {
               license.Valid = false;
               MessageHandler.GetInstance().WriteToLog(String.Format("Reading license information failed. {0}", "Invalid number of token."), true);
               return false;
           }

           // tokenize preselection first part
           char[] preselParts = { ':' };
           // The first field must contain exactly one ':', which splits it into name and kind.
           string[] preselTokens = licenseTokens[0].Split(preselParts);

           // check number of presel token is 2
           if (preselTokens.GetLength(0) != 2)
           {
               license.Valid = false;
               MessageHandler.GetInstance().WriteToLog(String.Format("Reading license information failed. {0}", "Invalid number of subtoken."), true);
               return false;
           }

           // set name
           license.Name = preselTokens[0].Trim();

           // set license kind
           switch(preselTokens[1].Trim())
           { 
               // The kind is matched case-sensitively. Any other text, such as "full", gives
               // Undefined but does not reject the line.
               case "FULL":
                   license.Kind = RuntimeLicenseItem.LicenseKind.Full; 
                   break;
               
               case "DEMO":
                   license.Kind = RuntimeLicenseItem.LicenseKind.Evaluation; 
                   break;
               
               default:
                   license.Kind = RuntimeLicenseItem.LicenseKind.Undefined;
                   break;
           }
         
           // set expiration date
           license.ExpirationDate = licenseTokens[1].Trim();

           // skip undefined information
           string undefinedInfo = licenseTokens[2].Trim();

           // set info string
           license.Info = licenseTokens[3].Trim();

           // get dongle number first
           licenseTokens[4] = licenseTokens[4].Trim();
           
           // first two characters #N or #F or #W
           if (licenseTokens[4].Length < 3)
           {
               license.Valid = false;
               MessageHandler.GetInstance().WriteToLog(String.Format("Reading license information failed. {0}", "Invalid licenseidentification format."), true);
               return false;
           }
           // The length check above ensures a marker, a type letter and at least one more
           // character. Index 1 is the type letter; index 0 is not checked. Trim strips every
           // leading and trailing '#' and type letter, so "#N123" gives 123 and "#NN12N" gives 12.
           switch (licenseTokens[4][1])
           {
               case 'N':
                   license.Type = RuntimeLicenseItem.LicenseType.FlexNet; 
                   license.DongleNumber = licenseTokens[4].Trim(new char[] { '#', 'N' });
                   break; 

               case 'F':
                   license.Type = RuntimeLicenseItem.LicenseType.Free; 
                   license.DongleNumber = licenseTokens[4].Trim(new char[] { '#', 'F' });
                   break;

               case 'W':
                   license.Type = RuntimeLicenseItem.LicenseType.Wibu; 
                   license.DongleNumber = licenseTokens[4].Trim(new char[] { '#', 'W' });
                   break;
               
               default:
                   license.Type = RuntimeLicenseItem.LicenseType.Undefined;
                   // Any other letter rejects the line, and the dongle number is set to -1.
                   license.DongleNumber = "-1"; 
                   license.Valid = false;
                   MessageHandler.GetInstance().WriteToLog(String.Format("Reading license information failed. {0}", "Invalid licenseidentification format."), true);
                   return false; 
           }
         
           // set version string
           license.Version = licenseTokens[5].Trim();
           
           return true;
       }

       private static bool SkipLine(string line)
       {
           // Only null or empty lines are skipped.
           bool skip = false;

           // Set of conditions we do not want to check in our analysis
           skip |= (String.IsNullOrEmpty(line));

           return (skip);
       }


      #endregion

      #region Private fields
      #endregion

       /// <summary>
       /// The single list every method reads or changes; items enter it only through
       /// ParseLicenseLine.
       /// </summary>
       List<RuntimeLicenseItem> items = new List<RuntimeLicenseItem>();


       // check if there are any network licenses in the file
       internal bool ContainsNetworkLicenses()
       {
           // Iterates a copy through RuntimeLicenseItems and returns at the first network license.
           foreach (var item in RuntimeLicenseItems)
           {
               if (item.IsNetworkLicense)
               {
                   return true;
               }
           }

           return false;
       }


       internal RuntimeLicenseItem UpdateContent(RuntimeLicenseItem existingItem, RuntimeLicenseItem newItem)
       {
           // Changes the existing item through its own UpdateContent, then rewrites the whole
           // file. The Save result is not returned, so a write failure shows only in the log.
           var retVal = existingItem.UpdateContent(newItem);
           Save();
           return retVal; 
       }

       internal RuntimeLicenseItem AddContent(RuntimeLicenseItem newItem)
       {
           // Re-parses the new item's text instead of storing that object, so the list gets a
           // fresh item and the return value is null for invalid text. The file is saved either
           // way.
           var retVal = ParseLicenseLine(null, newItem.LicenseFileLine);
           Save();
           return retVal; 
       }
   }
}
