using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace torneTec.SessionManagerGUI.LicenseInfoView
{
    #region RestoreLicBaseline

    /// <summary>
    /// Interaction logic for RestoreLicBaseline.xaml
    /// </summary>
    public partial class RestoreLicBaseline : Window
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public RestoreLicBaseline()
        {
            // The collection must exist before the window is built and the Loaded and check-box
            // handlers fill it.
            TimeStamps = new ObservableCollection<DateTime>();
            InitializeComponent();
        }

        /// <summary>
        /// Contains all license file BLs.
        /// </summary>
        public ObservableCollection<DateTime> TimeStamps
        {
            // The collection is only ever cleared and refilled, never replaced, and the property
            // raises no change notification.
            get;
            private set;
        }

        /// <summary>
        /// Called after restore selection.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void buttonRestoreLicOk_Click(object sender, RoutedEventArgs e)
        {
            // If nothing is selected, the cast gives null and no restore is attempted.
            DateTime? dt = comboBoxLicenseBaselineItems.SelectedItem as DateTime?;
            if (dt.HasValue)
            {
                if (Utils.LicenseBackupManager.Restore(dt.Value))
                {
                    UserMessages.MessageHandler.GetInstance().WriteToLogAndDisplay(
                        String.Format("Restored license settings to baseline {0}", dt), Properties.Resources.IM_CaptionInstallationManager, MessageBoxButton.OK, MessageBoxImage.Asterisk, false);
                }
                else
                {
                    UserMessages.MessageHandler.GetInstance().WriteToLogAndDisplay(
                        String.Format("Failed to restore baseline {0}. Please contact torneTec support.", dt), Properties.Resources.IM_CaptionInstallationManager, MessageBoxButton.OK, MessageBoxImage.Error, false);
                }
            }

            // The dialog closes in every case, whether or not a baseline was chosen and whether or
            // not the restore succeeded.
            DialogResult = true;
        }

        /// <summary>
        /// Called after loading the window.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void windowRestoreLicenseBaseline_Loaded(object sender, RoutedEventArgs e)
        {
            FilterNewestBaselines();
        }

        /// <summary>
        /// Takes all entries found in the ApplicationState and filters them depending on the current state of the "Show all" check box.
        /// </summary>
        private void FilterNewestBaselines()
        {
            // Preserve current selection

            object currentSelection = comboBoxLicenseBaselineItems.SelectedItem;

            // Update combobox

            TimeStamps.Clear();
            // The baselines are copied first so that sorting does not reorder the collection held
            // by ApplicationState.
            List<DateTime> sortedBaselines = new List<DateTime>(ApplicationState.GetInstance().LicenseBaselines);
            // Sorting and then reversing puts the newest baseline first, so the 25-item limit
            // below keeps the most recent ones. With 30 baselines, the 5 oldest are hidden.
            sortedBaselines.Sort();
            sortedBaselines.Reverse();

            // IsChecked is nullable, so an indeterminate check box counts as unchecked.
            if (checkBoxRestoreLicShowAll.IsChecked == true)
            {
                // Insert all

                foreach (DateTime dt in sortedBaselines)
                {
                    TimeStamps.Add(dt);
                }
            }
            else
            {
                // Insert only up to 25 items

                int count = 0;
                foreach (DateTime dt in sortedBaselines)
                {
                    if (count >= 25)
                    {
                        break;
                    }
                    TimeStamps.Add(dt);
                    count++;
                }
            }

            // Preserve current selection

            DateTime? dtCurrentSelection = currentSelection as DateTime?;
            // The earlier selection is only restored if it is still listed. Unchecking "Show all"
            // drops a selection older than the newest 25.
            if (dtCurrentSelection.HasValue && TimeStamps.Contains(dtCurrentSelection.Value))
            {
                comboBoxLicenseBaselineItems.SelectedItem = currentSelection;
            }
        }

        /// <summary>
        /// Called after user clicked the "Show all" checkBox.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void checkBoxRestoreLicShowAll_Checked(object sender, RoutedEventArgs e)
        {
            FilterNewestBaselines();
        }

        /// <summary>
        /// Called after user un-clicked the "Show all" checkBox.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void checkBoxRestoreLicShowAll_Unchecked(object sender, RoutedEventArgs e)
        {
            FilterNewestBaselines();
        }
    }

    #endregion RestoreLicBaseline
}
