/*
 * Builds a shared, static list of rows, one per network interface on the machine, showing each
 * interface's description, name and hardware address. ReadToCache refills the list from the
 * system, and Clear empties it. If reading the interfaces throws, the list holds a single
 * placeholder row whose columns all show "--".
 */
using System.Collections.ObjectModel;
using System.Net.NetworkInformation;

using torneTec.SessionManagerGUI.UserMessages;

namespace torneTec.SessionManagerGUI.LicenseInfoView
{
    public class MacAddressViewModel
    {
        private readonly NetworkInterface networkInterface;

        /// <summary>
        /// The constructor is private so rows come only from ReadToCache. A null interface is
        /// allowed and marks the placeholder row.
        /// </summary>
        private MacAddressViewModel(NetworkInterface networkInterface)
        {
            this.networkInterface = networkInterface;
        }

        public string Description
        {
            get
            {
                // A null interface means the placeholder row, so each getter returns "--" instead
                // of dereferencing it.
                if (this.networkInterface == null)
                {
                    return "--";
                }

                return this.networkInterface.Description;
            }
        }

        public string Name
        {
            get
            {
                if (this.networkInterface == null)
                {
                    return "--";
                }

                return this.networkInterface.Name;
            }
        }

        public string PhysicalAddress
        {
            get
            {
                if (this.networkInterface == null)
                {
                    return "--";
                }
                // ToString gives the address as bare hex digits with no separators, so six bytes
                // become a 12-character string.
                return this.networkInterface.GetPhysicalAddress().ToString();
            }
        }

        public static ObservableCollection<MacAddressViewModel> Table
        {
            get { return table; }
        }

        /// <summary>
        /// One collection is shared by all callers and is reused rather than replaced, so anything
        /// bound to Table sees Clear and Add changes in place.
        /// </summary>
        private static ObservableCollection<MacAddressViewModel> table = new ObservableCollection<MacAddressViewModel>();

        public static void Clear()
        {
            table.Clear();
        }

        /// <summary>
        /// Returns true when every interface was listed. On an exception it returns false, logs the
        /// error, and adds the placeholder row. Rows added before the failure stay in the list,
        /// ahead of the placeholder.
        /// </summary>
        internal static bool ReadToCache()
        {
            bool retVal = true;
            // Clearing first keeps repeated calls from duplicating rows.
            table.Clear();
            NetworkInterface[] networkInterfaces = null;
            try
            {
                networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();

                foreach (NetworkInterface networkInterface in networkInterfaces)
                {
                    var macAddressViewModel = new MacAddressViewModel(networkInterface);
                    table.Add(macAddressViewModel);
                }
            }
            catch(System.Exception ex)
            {
                retVal = false;
                MessageHandler.GetInstance().WriteExceptionToLog("Failed reading the network interfaces.", ex, true);
                var macAddressViewModel = new MacAddressViewModel(null);
                table.Add(macAddressViewModel);
            }
            return retVal;
        }
    }
}
