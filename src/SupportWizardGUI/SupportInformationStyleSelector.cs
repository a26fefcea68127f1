using System.Windows.Controls;
using System.Windows;
using torneTec.SupportManager.Interfaces;

namespace torneTec.SessionManagerGUI.SupportWizardGUI
{
    /// <summary>
    /// Style selector for supportinformation.
    /// </summary>
    internal class SupportInformationStyleSelector : StyleSelector
    {
        /// <summary>
        /// Style for all group items.
        /// </summary>
        internal Style GroupStyle
        {
            get;
            set;
        }

        /// <summary>
        /// Style for all category items.
        /// </summary>
        internal Style CategoryStyle
        {
            get;
            set;
        }

        /// <summary>
        /// Style for all information items.
        /// </summary>
        internal Style InformationStyle
        {
            get;
            set;
        }

        /// <summary>
        /// Selects the style properties based on the used object.
        /// </summary>
        /// <param name="item">
        /// The content item.
        /// </param>
        /// <param name="container">
        /// The container that will display this content.
        /// </param>
        /// <returns>
        /// Returns a style instance containing the properties.
        /// </returns>
        public override Style SelectStyle(object item, DependencyObject container)
        {
            // Information style is the fallback for any item that is neither a group nor a
            // category, including null.
            Style style = InformationStyle;
            // Groups are tested first, so an item implementing both interfaces gets GroupStyle.
            if (item is ISupportInformationGroup)
            {
                style = GroupStyle;
            }
            else if (item is ISupportInformationCategory)
            {
                style = CategoryStyle;
            }
            // If the chosen style property was never set, null is returned.
            return style;
        }
    }
}
