/*
 * Keeps a shared map from each dongle's license identification number, as text, to the dongle the
 * session manager reports, so license view models can ask whether lifetime information exists for
 * them. Initialize must run first: it stores the manager and calls Refresh, which fills the map
 * that IsAvailable reads.
 */
namespace torneTec.SessionManagerGUI.LicenseLifeAccessor
{
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using torneTec.SessionManagerGUI.LicenseInfoView;
    using torneTec.SessionManagerInterfaces;
    using SessionManager;
    using torneTec.SessionManagerGUI.UserMessages;

    /// <summary>
    /// Provides access to lifetime information for session aware licenses.
    /// </summary>
    public class WibuLifeAccessor
    {
        /// <summary>
        /// Created lazily by GetInstance and then returned to every caller.
        /// </summary>
        private static WibuLifeAccessor theInstance;
        ISessionManager sessionManager;
        /// <summary>
        /// Cleared and rebuilt by each Refresh; keys are LicenseIdentificationNumber.ToString().
        /// </summary>
        Dictionary<string, IDongle> map = new Dictionary<string, IDongle>();

        /// <summary>
        /// Ctor not public.
        /// </summary>
        private WibuLifeAccessor()
        {

        }

        /// <summary>
        /// Accessor for static instanace.
        /// </summary>
        /// <returns>WibuLifeAccessor</returns>
        public static WibuLifeAccessor GetInstance()
        {
            if (null == theInstance)
            {
                theInstance = new WibuLifeAccessor();
            }
            return theInstance;
        }

        /// <summary>
        /// Initialize object.
        /// </summary>
        /// <param name="manager">ISessionManager</param>
        public void Initialize(ISessionManager manager)
        {
            this.sessionManager = manager;
            this.Refresh();
        }

        /// <summary>
        /// Get info from session manager.
        /// </summary>
        public void Refresh()
        {
            // The manager reloads its dongle data before Dongles is read, and the map is cleared
            // so dongles no longer reported drop out.
            this.sessionManager.RefreshDongleInformation();
            this.map.Clear();
            string id;
            foreach (IDongle dongle in this.sessionManager.Dongles)
            {
                id = dongle.LicenseIdentificationNumber.ToString();
                // If two dongles share an identifier, the first one kept wins and the second is
                // only logged.
                if (!this.map.ContainsKey(id))
                {
                    this.map[id] = dongle;
                }
                else
                {
                    MessageHandler.GetInstance().WriteToLog(string.Format("Found duplicate dongle with id: {0} - ignoring second: first: {1} second {2}", id, this.map[id].SerialLow + this.map[id].SerialHigh, dongle.SerialLow + dongle.SerialHigh), false);
                }
            }
        }

        /// <summary>
        /// Check for presence of lifetime information.
        /// </summary>
        /// <param name="runtimeLicense"><see cref="RuntimeLicenseViewModel"/>RuntimeLicenseViewModel</param>
        /// <returns>bool</returns>
        public bool IsAvailable(RuntimeLicenseViewModel runtimeLicense)
        {
            // Matches only when DongleNumber has exactly the text form of a key built in Refresh.
            return this.map.ContainsKey(runtimeLicense.License.DongleNumber);
        }

    }
}
