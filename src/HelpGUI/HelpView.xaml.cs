/*
 * Code-behind for the help page. The constructor builds a fixed list of six help entries: three
 * point to PDF files under the license utility folder and three to web addresses. Button_Click
 * finds the entry behind the clicked button and runs its Execute, and hyperlink navigation opens
 * the URI through the shell. The product properties read assembly attributes first and fall back
 * to an XML document found as the resource "aboutProvider", queried by XPath under
 * ApplicationInfo/.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Xml;
using torneTec.SessionManagerInterfaces;
using System.Diagnostics;
using System.Windows.Navigation;
using System.Reflection;
using torneTec.SessionManagerGUI.Utils;

namespace torneTec.SessionManagerGUI.HelpGUI
{
	/// <summary>
	/// Interaction logic for HelpView.xaml
	/// </summary>
	public partial class HelpView : System.Windows.Controls.UserControl, IUpdateView
	{
		#region Constants

		/// <summary>
		/// Property names read by reflection from the assembly attribute types, for example the
		/// Title property of AssemblyTitleAttribute.
		/// </summary>
		private const string propertyNameTitle = "Title";
		private const string propertyNameDescription = "Description";
		private const string propertyNameProduct = "Product";
		private const string propertyNameCopyright = "Copyright";
		private const string propertyNameCompany = "Company";

		/// <summary>
		/// XPath queries into the about document. Every element sits under the ApplicationInfo
		/// root, and LinkUri reads the Uri attribute of Link.
		/// </summary>
		private const string xPathRoot = "ApplicationInfo/";
		private const string xPathTitle = xPathRoot + "Title";
		private const string xPathVersion = xPathRoot + "Version";
		private const string xPathDescription = xPathRoot + "Description";
		private const string xPathProduct = xPathRoot + "Product";
		private const string xPathCopyright = xPathRoot + "Copyright";
		private const string xPathCompany = xPathRoot + "Company";
		private const string xPathLink = xPathRoot + "Link";
		private const string xPathLinkUri = xPathLink + "/@Uri";

		#endregion

		/// <summary>
		/// Cache for the about document, filled on first access by ResourceXmlDocument. While the
		/// resource is not found it stays null, and the lookup is tried again on the next access.
		/// </summary>
		private XmlDocument xmlDoc;

		public HelpView(ISessionManager sessionManager)
		{
			// HelpItems is created before InitializeComponent, so it is never null while the
			// control loads; the entries are added afterwards.
			HelpItems = new ObservableCollection<HelpItemInfo>();
			this.InitializeComponent();
			this.AssembleHelpItems();
		}

		private void AssembleHelpItems()
		{
			// Action is either "pdf" or "web", and ActionArgument holds the matching file path or
			// address. The PDF paths are fixed names under AppDirLicUtil and are not checked for
			// existence here.
			HelpItemInfo item = new HelpItemInfo();

            item.Title = "Managing torneTec Software Installations";
            item.Description = "Provides basic information and detailed instructions on handling torneTec software already installed on your host PC.";
            item.Image = @"/Resources/pdf.png";
            item.Action = "pdf";
            item.ActionArgument = Path.Combine(ApplicationState.GetInstance().AppDirLicUtil, "InstallManager.pdf");
            HelpItems.Add(item);
            
            item = new HelpItemInfo();
            item.Title = "Managing torneTec Licenses";
            item.Description = "Describes how to handle the license information provided by torneTec, and gives you basic information and detailed instructions on specific use scenarios.";
            item.Image = @"/Resources/pdf.png";
            item.Action = "pdf";
            item.ActionArgument = Path.Combine(ApplicationState.GetInstance().AppDirLicUtil, "LicenseManager.pdf");
            HelpItems.Add(item);

            item = new HelpItemInfo();
            item.Title = "Contacting Support";
            item.Description = "Describes how to collect information about your torneTec environment and the problems you may have, and how to use the torneTec Installation Manager to send the information to the torneTec Support team.";
            item.Image = @"/Resources/pdf.png";
            item.Action = "pdf";
            item.ActionArgument = Path.Combine(ApplicationState.GetInstance().AppDirLicUtil, "ContactingSupport.pdf");
            HelpItems.Add(item);

			// The remaining three entries are web entries whose argument is an address instead of
			// a file.
			item = new HelpItemInfo();
			item.Title = "torneTec Installation Manager";
			item.Description = "Provides general information on the torneTec Installation Manager.";
			item.Image = @"/Resources/globe.png";
			item.Action = "web";
            item.ActionArgument = "http://www.vendor.example/goto?imonline";
			this.HelpItems.Add(item);

			item = new HelpItemInfo();
			item.Title = "torneTec Installation Manager Updates";
            item.Description = "Download the latest version of the torneTec Installation Manager. Updated Installation Manager versions provide new features, and are also patches for Installation Manager versions from older torneTec Releases.";
            item.Image = @"/Resources/globe.png";
			item.Action = "web";
            item.ActionArgument = "http://www.vendor.example/goto?imupdate";
            this.HelpItems.Add(item);

			item = new HelpItemInfo();
			item.Title = "Patches";
			item.Description = "Here you will find the current patches for all torneTec products. We recommend that you always install the latest patch. To install a patch, the related software must be correctly installed on your computer.";
			item.Image = @"/Resources/globe.png";
			item.Action = "web";
            item.ActionArgument = "http://www.vendor.example/goto?patches";
            this.HelpItems.Add(item);

		}

		/// <summary>
		/// Does nothing; the help entries are built once in the constructor.
		/// </summary>
		public void Update()
		{
			
		}

		public ObservableCollection<HelpItemInfo> HelpItems
		{
			get;
			set;
		}

		private void hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
		{
			// Links without a target are ignored. UseShellExecute lets the system open the URI
			// with its default handler, and Handled stops WPF from navigating itself.
			if (e.Uri != null && !string.IsNullOrEmpty(e.Uri.OriginalString))
			{
				var uri = e.Uri.AbsoluteUri;
				Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
				e.Handled = true;
			}
		}

		#region Public properties

		/// <summary>
		/// Gets the title of this product
		/// </summary>
		public string ProductTitle
		{
			get
			{
				// Falls back to the executable's file name when neither the attribute nor the
				// about document gives a title.
				string title = this.CalculatePropertyValue<System.Reflection.AssemblyTitleAttribute>(HelpView.propertyNameTitle, HelpView.xPathTitle);
				if (string.IsNullOrEmpty(title))
					title = System.IO.Path.GetFileNameWithoutExtension(System.Reflection.Assembly.GetExecutingAssembly().CodeBase);
				return title;
			}
		}

		/// <summary>
		/// Gets the version of this product
		/// </summary>
		public string Version
		{
			get
			{
				string version = string.Empty;

				// 1. Try to get the version from the assembly, so this property returns a most common value
				System.Version assemblyVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
				// The assembly version is normally present, so the document's Version element is
				// only read when it is null.
				if (assemblyVersion != null)
				{
					version = assemblyVersion.ToString();
				}
				else
				{
					// 2. Try to get the version string from resources
					version = GetLogicalResourceString(HelpView.xPathVersion);
				}

				return version;
			}
		}

		/// <summary>
		/// Gets the file version of this product
		/// </summary>
		public string FileVersion
		{
			get
			{
				string version = string.Empty;

				FileVersionInfo fileVersionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
				if (fileVersionInfo != null)
				{
					version = fileVersionInfo.FileVersion.ToString();
				}
				else
				{
					// 2. Try to get the version string from resources
					version = GetLogicalResourceString(HelpView.xPathVersion);
				}

				return version;
			}
		}

		/// <summary>
		/// Gets the version of this product
		/// </summary>
		public string ProductVersion
		{
			get
			{
				// Taken from the application's string resources rather than from the assembly
				// metadata.
				return Properties.Resources.IM_TornetecProductVersion;
			}
		}

		/// <summary>
		/// Gets the description of this product
		/// </summary>
		public string Description
		{
			get
			{
				return this.CalculatePropertyValue<System.Reflection.AssemblyDescriptionAttribute>(HelpView.propertyNameDescription, HelpView.xPathDescription);
			}
		}

		/// <summary>
		/// Gets the product this component is a part of
		/// </summary>
		public string Product
		{
			get
			{
				return this.CalculatePropertyValue<System.Reflection.AssemblyProductAttribute>(HelpView.propertyNameProduct, HelpView.xPathProduct);
			}
		}

		/// <summary>
		/// Gets the product's copyright
		/// </summary>
		public string Copyright
		{
			get
			{
				return this.CalculatePropertyValue<System.Reflection.AssemblyCopyrightAttribute>(HelpView.propertyNameCopyright, HelpView.xPathCopyright);
			}
		}

		/// <summary>
		/// Gets the company this product is created by
		/// </summary>
		public string Company
		{
			get
			{
				return this.CalculatePropertyValue<System.Reflection.AssemblyCompanyAttribute>(HelpView.propertyNameCompany, HelpView.xPathCompany);
			}
		}

		/// <summary>
		/// Gets the text for the internet hyper link
		/// </summary>
		public string LinkText
		{
			get
			{
				return GetLogicalResourceString(HelpView.xPathLink);
			}
		}

		/// <summary>
		/// Gets the URI target of the internet hyper link
		/// </summary>
		public string LinkUri
		{
			get
			{
				return GetLogicalResourceString(HelpView.xPathLinkUri);
			}
		}
		#endregion

		#region Private methods

		/// <summary>
		/// Reads the named property from the first attribute of type T on the executing assembly.
		/// When there is no such attribute, no such property, or the value is the empty string, the
		/// XPath query on the about document supplies the value. Only the empty string triggers
		/// this fallback; a null value is returned as null.
		/// </summary>
		private string CalculatePropertyValue<T>(String propertyName, String xpathQuery)
		{
			string returnValue = String.Empty;

			Object[] attributes = System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(T), false);
			if (attributes.Length > 0)
			{
				T attribute = (T)attributes[0];
				PropertyInfo propInfo = attribute.GetType().GetProperty(propertyName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
				if (propInfo != null)
				{
					returnValue = propInfo.GetValue(attributes[0], null) as String;
				}
			}

			if (returnValue == String.Empty)
				returnValue = GetLogicalResourceString(xpathQuery);

			return returnValue;
		}

		protected virtual XmlDocument ResourceXmlDocument
		{
			get
			{
				if (xmlDoc == null)
				{
					// TryFindResource searches this control's resources and then up the tree to
					// the application, and returns null instead of throwing when nothing is found.
					XmlDataProvider aboutProvider = TryFindResource("aboutProvider") as XmlDataProvider;
					if (aboutProvider != null)
						xmlDoc = aboutProvider.Document;
				}
				return xmlDoc;
			}
		}

		protected virtual string GetLogicalResourceString(string xpathQuery)
		{
			string returnValue = String.Empty;

			XmlDocument doc = this.ResourceXmlDocument;
			if (doc != null)
			{
				XmlNode node = doc.SelectSingleNode(xpathQuery);
				if (node != null)
				{
					// An attribute match such as Link/@Uri yields its value; an element match
					// yields its text content.
					if (node is XmlAttribute)
					{
						returnValue = node.Value;
					}
					else
					{
						returnValue = node.InnerText;
					}
				}
			}

			return returnValue;
		}

		#endregion

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // OriginalSource is the button that raised the click. In an item template its
            // TemplatedParent is a ContentPresenter, whose Content is the HelpItemInfo for that
            // entry. If any link in this chain does not match, the click does nothing.
            var button = e.OriginalSource as Button;
            if (button != null)
            {
                var parent = button.TemplatedParent as ContentPresenter;
                if (parent != null)
                {
                    var id = parent.Content as HelpItemInfo;
                    if (id != null)
                    {
                        id.Execute();
                    }
                }

            }
        }
	}
}
