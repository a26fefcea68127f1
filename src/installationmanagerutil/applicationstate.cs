#region Using directives
using System;
using torneTec.SessionManagerInterfaces;
using torneTec.SupportManager.Interfaces;
using torneTec.SessionManagerGUI.UserMessages;
using torneTec.SessionManagerGUI.Utils;
using torneTec.SessionManager.Implementation;
using torneTec.Common.Tools.Success;
using System.Windows;
using torneTec.SessionManagerGUI.FileAccessor;
#endregion

namespace torneTec.SessionManagerGUI.FileAccessor
{
    public class ReleaseItem
    {
        public String Name { get; set; }
        public String CDBuildNumber { get; set; }
        public String CDVersion { get; set; }
        public String RfS { get; set; }
    }
}
