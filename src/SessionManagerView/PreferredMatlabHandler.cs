namespace torneTec.SessionManagerGUI.SessionManagerView
{
    using System;
    using System.Collections.Generic;
    using torneTec.Common.Matlab;

    /// <summary>
    /// Preferred Matlab installation handler.
    /// Used to set set or update the preferred Matlab installation.
    /// </summary>
    internal class PreferredMatlabHandler
    {
        #region Ctor

        /// <summary>
        /// Ctor taking Matlab integration info.
        /// </summary>
        /// <param name="mlIntegrationInfo">IMatlabIntegrationInfo</param>
        internal PreferredMatlabHandler(IMatlabIntegrationInfo mlIntegrationInfo)
        {
            this.MatlabIntegration = mlIntegrationInfo;
        }

        #endregion

        /// <summary>
        /// Gets the IMatlabIntegrationInfo provided on ctor.
        /// </summary>
        internal IMatlabIntegrationInfo MatlabIntegration { get; private set; }

        /// <summary>
        /// Re-Initialize preferred MATLAB installation for values stored in application state.
        /// </summary>
        internal void ReInitializePreferredMatlab()
        {
            // Only sets flagged HasPreferredMatlab are checked. The others are left untouched.
            IList<InstallationSetInfo> installationSetInfos = ApplicationState.GetInstance().InstallationSetInfos;

            foreach (InstallationSetInfo instSetInfo in installationSetInfos)
            {
                if (instSetInfo.HasPreferredMatlab)
                {
                    string preferred = this.MatlabIntegration.GetPreferredMatlabInstallation(instSetInfo.RootDirectory);
                    // No preferred installation stored yet, so one is chosen from the associated
                    // installations.
                    if (string.IsNullOrEmpty(preferred))
                    {
                        this.SetNewPreferredMatlabInstallation(instSetInfo);
                    }
                    else
                    {
                        IInstallService installService = ApplicationState.GetInstance().MatlabServiceProvider.CreateInstallService(preferred);
                        // The stored installation no longer verifies. Its integration entry is
                        // cleared before a replacement is chosen.
                        if (!installService.VerifyMatlabInstallation())
                        {
                            this.MatlabIntegration.ClearIntegrated(instSetInfo.RootDirectory, preferred);
                            this.SetNewPreferredMatlabInstallation(instSetInfo);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Set new preferred installation based of loaded MATLAB integration infos.
        /// </summary>
        /// <param name="instSet">InstallationSetInfo</param>
        private void SetNewPreferredMatlabInstallation(InstallationSetInfo instSet)
        {
            string instSetRoot = instSet.RootDirectory;
            InstallServiceProvider serviceProvider = ApplicationState.GetInstance().MatlabServiceProvider;
            // Both services come from the same provider, so version comparison and verification
            // use one MATLAB service source.
            IMatlabQuery query = ApplicationState.GetInstance().MatlabServiceProvider.CreateMatlabQuery();

            IList<string> matlabForInstSet = this.MatlabIntegration.GetAssociatedMatlabInstallations(instSetRoot);
            IInstallService highestInstallService = null;

            /* find highest Matlab version */
            foreach (string matlabRoot in matlabForInstSet)
            {
                // An installation that throws while being checked is treated like one that fails
                // verification: it is removed from the integration.
                try
                {
                    IInstallService currentInstallService = serviceProvider.CreateInstallService(matlabRoot);
                    if (currentInstallService.VerifyMatlabInstallation())
                    {
                        if (null == highestInstallService)
                        {
                            highestInstallService = currentInstallService;
                        }
                        else if (query.IsSourceVersionGreaterDestinationVersion(currentInstallService.MatlabVersionShort, highestInstallService.MatlabVersionShort))
                        {
                            highestInstallService = currentInstallService;
                        }
                    }
                    else
                    {
                        this.MatlabIntegration.ClearIntegrated(instSetRoot, matlabRoot);
                        // Saved per removed installation, so removals persist even if a later
                        // entry throws before the loop ends.
                        this.MatlabIntegration.SaveChanges();
                    }
                }
                catch
                {
                    this.MatlabIntegration.ClearIntegrated(instSetRoot, matlabRoot);
                    this.MatlabIntegration.SaveChanges();
                }
            }

            /* found highest one -> store it in integration service */
            if (null != highestInstallService)
            {
                this.MatlabIntegration.SetPreferredMatlabInstallation(instSetRoot, highestInstallService.MatlabRootFullPath);
                this.MatlabIntegration.SaveChanges();

                foreach (MatlabIntegrationInfo info in ApplicationState.GetInstance().MatlabIntegrationInfos)
                {
                    // Paths are compared case-insensitively and only the first match is flagged.
                    // Other infos keep their IsPreferred value.
                    if (String.Compare(highestInstallService.MatlabRootFullPath, info.MatlabRootDirectory, true) == 0)
                    {
                        info.IsPreferred = true;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Update preferred installation if not already present.
        /// </summary>
        /// <param name="info">MatlabIntegrationInfo</param>
        internal void UpdatePreferredMatlabInstallationIfRequired(MatlabIntegrationInfo info)
        {
            bool isPreferred = false;
            // Checks every integration info across all installation sets. Any one already
            // preferred anywhere blocks setting this one.
            foreach (MatlabIntegrationInfo currentInfo in ApplicationState.GetInstance().MatlabIntegrationInfos)
            {
                if (currentInfo.IsPreferred)
                {
                    /* some one is preferred already */
                    isPreferred = true;
                    break;
                }
            }

            /* no one is preferred overall - set this as preferred */
            if (!isPreferred)
            {
                // The choice is persisted before the flag is set on info, so the stored and
                // in-memory states agree.
                this.SetPreferredMatlabInstallation(info);
                info.IsPreferred = true;
            }
        }

        /// <summary>
        /// Set new preferred installation based of info.InstallationSet.
        /// </summary>
        /// <param name="info">MatlabIntegrationInfo</param>
        internal void SetNewPreferredMatlabInstallation(MatlabIntegrationInfo info)
        {
            this.SetNewPreferredMatlabInstallation(info.InstallationSet);
        }

        /// <summary>
        /// Check if passed installation service supplies current preferred Matlab installation for installation set handed over.
        /// </summary>
        /// <param name="instSet">InstallationSetInfo</param>
        /// <param name="installService">IInstallService</param>
        /// <returns>bool</returns>
        internal bool IsPreferredMatlabInstallation(InstallationSetInfo instSet, IInstallService installService)
        {
            return this.MatlabIntegration.IsPreferredMatlabInstallation(instSet.RootDirectory, installService.MatlabRootFullPath);
        }

        /// <summary>
        /// Set given implementation as preferred for given installation set.
        /// </summary>
        /// <param name="instSet">InstallationSetInfo</param>
        /// <param name="installService">IInstallService</param>
        internal void SetPreferredMatlabInstallation(InstallationSetInfo instSet, IInstallService installService)
        {
            this.MatlabIntegration.SetPreferredMatlabInstallation(instSet.RootDirectory, installService.MatlabRootFullPath);
            // Saved immediately, so the choice is persisted as soon as this returns.
            this.MatlabIntegration.SaveChanges();
        }

        /// <summary>
        /// Set given implementation as preferred for installation set linked to the provided integration info.
        /// </summary>
        /// <param name="info">MatlabIntegrationInfo</param>
        internal void SetPreferredMatlabInstallation(MatlabIntegrationInfo info)
        {
            // info.InstallationSet and info.InstallService must both be non-null here.
            this.MatlabIntegration.SetPreferredMatlabInstallation(info.InstallationSet.RootDirectory, info.InstallService.MatlabRootFullPath);
            this.MatlabIntegration.SaveChanges();
        }

    }
}
