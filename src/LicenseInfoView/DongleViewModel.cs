/*
 * Wraps dongles from the session manager for a grid and keeps them in one static table shared by
 * all callers. Refresh asks the session manager to reload dongle and license data, then rebuilds
 * the table in the session manager's order. IsAnyDongleConnected reports on the table as it stood
 * after the last Refresh.
 */
using System.Collections.ObjectModel;
using System.Windows;
using torneTec.SessionManagerGUI.UserMessages;

namespace torneTec.SessionManagerGUI.LicenseInfoView
{
    public class DongleViewModel
    {
        private torneTec.SessionManagerInterfaces.IDongle dongle;
        public static ObservableCollection<DongleViewModel> Table
        {
            get
            {
                return table;
            }
        }

        private DongleViewModel(torneTec.SessionManagerInterfaces.IDongle dongle)
        {
            this.dongle = dongle; 
        }

        public int LicenseID
        {
            get
            {
                return this.dongle.LicenseIdentificationNumber;
            }
        }

        public bool UsedByInstallationSet
        {
            get;
            private set; 
        }


        /// <summary>
        /// ApplicationState.SessionManager must be set before this is called. The return value is
        /// the session manager's ReadingDongleInfoFailed flag, so true means reading failed. The
        /// table is rebuilt in either case.
        /// </summary>
        internal static bool Refresh()
        {
            torneTec.SessionManagerInterfaces.ISessionManager sMan = ApplicationState.GetInstance().SessionManager;

            sMan.RefreshDongleInformation(); 
            sMan.RefreshLicenseInformation();

            Table.Clear();

            foreach (var dongle in sMan.Dongles)
            {
                var toAdd = new DongleViewModel(dongle);
                // Every wrapped dongle is marked as used by an installation set.
                toAdd.UsedByInstallationSet = true;
                Table.Add(toAdd);
            }

            return sMan.ReadingDongleInfoFailed; 
        }


        public static bool IsAnyDongleConnected
        {
            get
            {
                return Table.Count > 0; 
            }
        }
    

        // Data model for the DataGrid.
        static ObservableCollection<DongleViewModel> table = new ObservableCollection<DongleViewModel>();
    }
}
