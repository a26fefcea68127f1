using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;

using torneTec.SupportManager;
using torneTec.SupportManager.Interfaces;
using torneTec.SessionManagerGUI.UserMessages;

namespace torneTec.SessionManagerGUI.SupportWizardGUI
{
    /// <summary>
    /// Interaction logic for SupportWizardView.xaml: shows the support information of the support manager
    /// and the content of a program fault file.
    /// </summary>
    public partial class SupportWizardView : UserControl, IUpdateView
    {
        #region Attributes
        private ISupportManager supportManager;
        private bool isCollecting = false;
        #endregion

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="SupportWizardView"/> class.
        /// </summary>
        /// <param name="supportManager">The support manager providing the support information.</param>
        internal SupportWizardView(ISupportManager supportManager)
        {
            this.supportManager = supportManager;
            InitializeComponent();

            // FindResource throws when a key is missing from the XAML resources, so renaming a
            // resource breaks the constructor.
            treeViewSupportInformation.ItemTemplateSelector = new SupportInformationDataTemplateSelector()
            {
                GeneralInformationTemplate = (DataTemplate)FindResource("GeneralInformationTemplate"),
                InstallationSetTemplate = (DataTemplate)FindResource("InstallationSetTemplate"),
                CategoryTemplate = (DataTemplate)FindResource("CategoryTemplate"),
                InformationTemplate = (DataTemplate)FindResource("InformationTemplate")
            };
            treeViewSupportInformation.ItemContainerStyleSelector = new SupportInformationStyleSelector()
            {
                GroupStyle = (Style)FindResource("GroupStyle"),
                CategoryStyle = (Style)FindResource("CategoryStyle"),
                InformationStyle = (Style)FindResource("InformationStyle")
            };

            // Collection starts as soon as the view is built. IsClosing refuses to close the
            // window until it has finished.
            CollectSupportInformation();
        }
        #endregion

        #region Methods
        /// <summary>
        /// Collects the support information in the background and shows it when done.
        /// </summary>
        private void CollectSupportInformation()
        {
            // A request made while a collection runs is dropped, not queued, so Update during a
            // collection has no effect.
            if (isCollecting)
            {
                return;
            }
            isCollecting = true;
            textBlockCollecting.Text = Properties.Resources.SupView_CollectingInformation;
            stackPanelCollecting.Visibility = Visibility.Visible;

            BackgroundWorker worker = new BackgroundWorker();
            // DoWork runs on a thread pool thread. It reads only the support manager and must not
            // touch any control.
            worker.DoWork += delegate(object sender, DoWorkEventArgs e)
            {
                e.Result = supportManager.SupportInformation;
            };
            // RunWorkerCompleted runs on the UI thread that called RunWorkerAsync, so controls can
            // be changed here. The flag is reset before the error check so that a failure does not
            // block closing or later updates.
            worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e)
            {
                isCollecting = false;
                stackPanelCollecting.Visibility = Visibility.Collapsed;
                if (e.Error != null)
                {
                    MessageHandler.GetInstance().WriteExceptionToLog(Properties.Resources.SupView_InformationCollectionError, e.Error, true);
                    return;
                }
                // If the result is not an IList<ISupportInformationGroup>, the "as" cast gives
                // null and the tree is emptied.
                treeViewSupportInformation.ItemsSource = e.Result as IList<ISupportInformationGroup>;
                MessageHandler.GetInstance().WriteToLog(Properties.Resources.SupView_InformationCollected);
            };
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Shows the content of a program fault file.
        /// </summary>
        /// <param name="fileName">The program fault file; empty if none was given.</param>
        /// <param name="isForwarded">true if a second start of the application passed the file on.</param>
        internal void ShowProgramFaultInfo(string fileName, bool isForwarded)
        {
            MessageHandler.GetInstance().WriteToLog(string.Format("Showing program fault information '{0}'{1}.", fileName, isForwarded ? " passed on by a second start" : string.Empty));
            string text = Properties.Resources.SupView_Info_GenericProgramFault;
            // A null or empty file name shows only the generic text. A file that cannot be read is
            // logged, and the generic text is still shown.
            if (!string.IsNullOrEmpty(fileName))
            {
                try
                {
                    // The file content is appended directly after the resource text, with no
                    // separator added here.
                    text += File.ReadAllText(fileName);
                }
                catch (Exception ex)
                {
                    MessageHandler.GetInstance().WriteExceptionToLog(string.Format("Failed to read program fault file '{0}'.", fileName), ex, true);
                }
            }
            textBoxProgramFault.Text = text;
            textBoxProgramFault.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Prevents closing while the support information is being collected.
        /// </summary>
        internal void IsClosing(Object sender, CancelEventArgs e)
        {
            if (isCollecting)
            {
                // Cancelling keeps the window open while the background worker could still write
                // to its controls.
                e.Cancel = true;
            }
        }

        #region IUpdateView Members
        public void Update()
        {
            CollectSupportInformation();
        }
        #endregion
        #endregion
    }
}
