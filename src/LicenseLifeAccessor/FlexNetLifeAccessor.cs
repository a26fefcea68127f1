namespace torneTec.SessionManagerGUI.LicenseLifeAccessor
{
    using System;
    using System.IO;
    using System.Runtime.InteropServices;
    using torneTec.SessionManagerGUI.LicenseInfoView;
    using torneTec.SessionManagerGUI.UserMessages;

    /// <summary>
    /// Provides access for the license life of a flexnet service.
    /// </summary>
    public class FlexNetLifeAccessor : IDisposable
    {
        /// <summary>
        /// Flag to wether flexnet is available.
        /// </summary>
        private bool flexNetAvailable;

        /// <summary>
        /// Cookie to flexnet
        /// </summary>
        private int lCookie;

        /// <summary>
        /// Value to wether dispose was already called.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// FlexNet initialized.
        /// </summary>
        private bool initialized;

        /// <summary>
        /// The runtime license describing the flexnet component.
        /// </summary>
        private RuntimeLicenseViewModel runtimeLicense;

        /// <summary>
        /// Initializes a new instance of the FlexNetLifeAccessor class.
        /// </summary>
        public FlexNetLifeAccessor()
        {
            // Error stays empty unless a validity probe fails. Each probe clears it first.
            this.Error = string.Empty;
          
            try
            {
                // If the native library cannot be loaded, the exception is logged and lCookie
                // stays 0, so Dispose has nothing to destroy. Initialize later sets
                // flexNetAvailable again, based on whether the library file exists.
                this.lCookie = CreateNLObject();
            }
            catch (Exception exc)
            {
                MessageHandler.GetInstance().WriteExceptionToLog("FlexNetLifeAccessor: CreateNLObject failed.", exc, true);
                this.flexNetAvailable = false;
            }
        }

        /// <summary>
        /// Finalizes an instance of the FlexNetLifeAccessor class.
        /// </summary>
        ~FlexNetLifeAccessor()
        {
            // The finalizer passes false and destroys the native object even if Dispose was never
            // called.
            this.Dispose(false);
        }

        /// <summary>
        /// Gets the name of the flexnet component.
        /// </summary>
        /// <value>The name.</value>
        public string Name
        {
            get
            {
                // runtimeLicense is set only by Initialize. Name, Version, Location and
                // IsAvailable() need Initialize to have been called first.
                return this.runtimeLicense.LicenseName;
            }
        }

        /// <summary>
        /// Gets the version of the flexnet component.
        /// </summary>
        /// <value>The version.</value>
        public string Version
        {
            get
            {
                return this.runtimeLicense.Version;
            }
        }

        /// <summary>
        /// Gets the path of flexnet component.
        /// </summary>
        /// <value>The path.</value>
        public string Location
        {
            get
            {
                return this.runtimeLicense.Accessor.Path;
            }
        }

        /// <summary>
        /// Gets the Error Message of flexnet component.
        /// </summary>
        /// <value>The Error Message.</value>
        public string Error { get; private set; }

        /// <summary>
        /// The creates an NLObject.
        /// </summary>
        /// <returns>cookie to the created object</returns>
        [DllImport("CmnDSNLBackendx86.dll", EntryPoint = "#1", CharSet = CharSet.Unicode)]
        private static extern int CreateNLObject();

        /// <summary>
        /// The destroys an Object.
        /// </summary>
        /// <param name="lCookie">Cookie to the NL Backend</param>
        /// <returns>true if object was destroyed</returns>
        [DllImport("CmnDSNLBackendx86.dll", EntryPoint = "#2", CharSet = CharSet.Unicode)]
        private static extern bool DestroyNLObject(int lCookie);

        /// <summary>
        /// Initializes an createrd NLObject.
        /// </summary>
        /// <param name="lCookie">Cookie to the NL Object</param>
        /// <param name="sName">The name of the object to be initialized</param>
        /// <param name="sVersion">The version of the object to be initialzed</param>
        /// <param name="iUnused">Unused</param>
        /// <param name="sLocation">The location of the object</param>
        /// <param name="iUnused2">Unused</param>
        /// <returns>value to wether the initialization was successful (true) or not (errors)</returns>
        [DllImport("CmnDSNLBackendx86.dll", EntryPoint = "#3", CharSet = CharSet.Ansi)]
        private static extern bool InitializeNLObject(int lCookie, string sName, string sVersion, int iUnused, string sLocation, int iUnused2);

        /// <summary>
        /// Repeated quest the state of the Object.
        /// </summary>
        /// <param name="lCookie">Cookie to the NL Object</param>
        /// <returns>0 if object is valid otherwise an error code</returns>
        [DllImport("CmnDSNLBackendx86.dll", EntryPoint = "#6", CharSet = CharSet.Unicode)]
        private static extern int NLObjectProbablyValid(int lCookie);

        /// <summary>
        /// Queries the last error code for the Object.
        /// </summary>
        /// <param name="lCookie">Cookie to the NL Object</param>
        /// <returns>the pointer to the error code message</returns>
        [DllImport("CmnDSNLBackendx86.dll", EntryPoint = "#8", CharSet = CharSet.Unicode)]
        private static extern IntPtr NLObjectLastError(int lCookie);

        /// <summary>
        /// Initializes a flexnet service.
        /// </summary>
        /// <param name="runtimeLicense">the runtime live used to instanciate the flexnet component.</param>
        /// <returns>true if successfull otherwise false</returns>
        public bool Initialize(RuntimeLicenseViewModel runtimeLicense)
        {
            // Initialize takes effect only once. Any call after the first native initialization
            // returns false and keeps the license stored earlier.
            if (!this.initialized)
            {
                try
                {
                    string binFolder = ApplicationState.GetInstance().AppDirBin;
                    binFolder = Path.Combine(binFolder, @"CmnDSNLBackendx86.dll");
                    // Native calls are made only when the library file is present in the
                    // application's bin folder. Otherwise IsAvailable returns null without
                    // touching the library.
                    this.flexNetAvailable = File.Exists(binFolder);
                }
                catch (Exception exc)
                {
                    MessageHandler.GetInstance().WriteExceptionToLog("Initializing the FlexNetLifeAccessor failed.", exc, true);
                    this.flexNetAvailable = false;
                }

                // The license is stored even when the file check fails, so Name, Version and
                // Location stay readable.
                this.runtimeLicense = runtimeLicense;
            }
            else
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Check whether the flexnet component is available and runnig.
        /// </summary>
        /// <returns>true if the flexnet component is available and running, otherwise null</returns>
        public bool? IsAvailable()
        {
            return this.IsAvailable(this.Name, this.Version, this.Location);
        }

        /// <summary>
        /// Check whether the flexnet component is available and runnig.
        /// </summary>
        /// <param name="name">name of the component to be checked</param>
        /// <param name="version">semantic version of the component</param>
        /// <param name="location">path to the component</param>
        /// <returns>true if the flexnet component is available and running, otherwise null</returns>
        private bool? IsAvailable(string name, string version, string location)
        {
            if (this.flexNetAvailable)
            {
                int ret;
                try
                {
                    this.Error = string.Empty;

                    // InitializeNLObject runs only on the first probe. After that, the initialized
                    // flag makes later probes call only NLObjectProbablyValid, and makes
                    // Initialize return false.
                    if (!this.initialized)
                    {
                        InitializeNLObject(this.lCookie, name, version, 0, location, 0);
                        this.initialized = true;
                    }

                    // A result of 0 means the object is valid. Any other value is an error code,
                    // whose message is read below.
                    ret = NLObjectProbablyValid(this.lCookie);

                    if (ret != 0)
                    {
                        // The library returns a pointer to an ANSI string, which is copied into
                        // Error.
                        this.Error = Marshal.PtrToStringAnsi(NLObjectLastError(this.lCookie));
                        MessageHandler.GetInstance().WriteToLog(string.Format("FlexNetLifeAccessor: IsAvailable failed. {0}", this.Error), true);
                        // This method never returns false. It returns true when the component is
                        // valid and null on any failure.
                        return null;
                    }

                    return true;
                }
                catch (Exception exc)
                {
                    MessageHandler.GetInstance().WriteExceptionToLog("FlexNetLifeAccessor: IsAvailable failed.", exc, true);
                    return null;
                }
            }

            // This is reached when the library file was not found or could not be checked.
            return null;
        }

        /// <summary>
        /// Releases all managed and unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
        }

        /// <summary>
        /// Releases all managed and unmanaged resources.
        /// </summary>
        /// <param name="disposing">If set to <c>true</c> [disposing].</param>
        protected virtual void Dispose(bool disposing)
        {
            this.disposed = true;

            // lCookie is reset to 0 after destruction, so a second Dispose, or the finalizer
            // running after Dispose, does not destroy the same native object twice.
            if (this.lCookie != 0)
            {
                DestroyNLObject(this.lCookie);
                this.lCookie = 0;
            }
        }
    }
}
