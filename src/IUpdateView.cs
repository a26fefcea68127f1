using System.Windows;
using System.Windows.Controls;

namespace torneTec.SessionManagerGUI
{
    #region Interface IUpdateView

    /// <summary>
    /// Interface to update existing views (gridView, cardView).
    /// </summary>
    interface IUpdateView
    {
        /// <summary>
        /// Updates, sort and filters its own item source.
        /// </summary>
        void Update();
    }
    #endregion
}
