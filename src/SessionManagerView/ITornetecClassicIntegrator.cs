using System.Windows.Controls;

namespace torneTec.SessionManagerGUI.SessionManagerView
{
    #region ITornetecClassicIntegrator

    /// <summary>
    /// Interface for integrating the Session Manager into torneTec Classic.
    /// </summary>
    interface ITornetecClassicIntegrator
    {
        /// <summary>
        /// Checks if torneTec Classic can be modified accordingly.
        /// </summary>
        /// <returns>True if modifications are possible, otherwise false.</returns>
        bool CanModifyTornetecClassicAccordingly();

        /// <summary>
        /// Integrates the Session Manager into torneTec Classic.
        /// </summary>
        void Integrate();

        /// <summary>
        /// Disintegrates the Session Manager from torneTec Classic.
        /// </summary>
        void Disintegrate();

        /// <summary>
        /// Checks if the Session Manager is integrated into torneTec Classic.
        /// </summary>
        /// <returns>True if integration state is OK, otherwise false.</returns>
        bool IsIntegrated();
    }
    #endregion
}
