/*
 * Picks the data template for each support information item by the interfaces it implements. It
 * tries the wrapper, category, installation-set and general-information interfaces in that order
 * and falls back to InformationTemplate when none matches. Because of that order, an item
 * implementing several of these interfaces gets the template of the first match.
 */
using System.Windows;
using System.Windows.Controls;

using torneTec.SupportManager.Interfaces;

namespace torneTec.SessionManagerGUI.SupportWizardGUI
{
    class SupportInformationDataTemplateSelector : DataTemplateSelector 
    {
        #region Properties
        internal DataTemplate GeneralInformationTemplate
        {
            get;
            set;
        }
        internal DataTemplate InstallationSetTemplate
        {
            get;
            set;
        }
        internal DataTemplate CategoryTemplate
        {
            get;
            set;
        }
        internal DataTemplate InformationTemplate
        {
            get;
            set;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Returns whichever template property was assigned for the matched kind, which is null if
        /// that property was never set.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            DataTemplate retVal = InformationTemplate;

            if (item is ISupportInformationWrapper)
            {
                retVal = InformationTemplate;
            }
            else if (item is ISupportInformationCategory)
            {
                retVal = CategoryTemplate;
            }
            else if (item is IInstallationSetSupportInformation)
            {
                retVal = InstallationSetTemplate;
            }
            else if (item is IGeneralSupportInformation)
            {
                retVal = GeneralInformationTemplate;
            }
            return retVal;
        }
        #endregion
    }
}
