/*
 * Code-behind for a window whose content and behavior come from its XAML, loaded by
 * InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace torneTec.SessionManagerGUI.LicenseInfoView
{
    /// <summary>
    /// Interaction logic for ManageLicenseBaseline.xaml
    /// </summary>
    public partial class ManageLicenseBaseline : Window
    {
        public ManageLicenseBaseline()
        {
            InitializeComponent();
        }
    }
}
