/*
 * Window code-behind that only loads the layout defined in its XAML; the OK click handler contains
 * no code.
 */
using System.Windows;
using System.Windows.Controls;
using torneTec.SessionManagerGUI.UserMessages;

using torneTec.SessionManagerGUI.Utils;

namespace torneTec.SessionManagerGUI.LicenseInfoView
{
    /// <summary>
    /// Interaction logic for CreateLicBaseline.xaml
    /// </summary>
    public partial class CreateLicBaseline : Window
    {

        public CreateLicBaseline()
        {
            InitializeComponent();
        }

        private void buttonCreateLicOk_Click(object sender, RoutedEventArgs e)
        {
        }
    }
}
