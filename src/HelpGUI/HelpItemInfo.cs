using System;
using System.Diagnostics;
using System.Windows;
using torneTec.SessionManagerGUI.UserMessages;

namespace torneTec.SessionManagerGUI.HelpGUI
{
	/// <summary>
	/// An item of the help view: a document or a web page to open.
	/// </summary>
	public class HelpItemInfo
	{
		/// <summary>
		/// Only this action shows the missing-viewer message on failure. Other actions are only
		/// logged.
		/// </summary>
		private const string actionPdf = "pdf";

		public string Title { get; set; }

		public string Description { get; set; }

		/// <summary>
		/// Path of the image shown beside the item.
		/// </summary>
		public string Image { get; set; }

		/// <summary>
		/// "pdf" opens the document named by <see cref="ActionArgument"/>, "web" opens the URL.
		/// </summary>
		public string Action { get; set; }

		public string ActionArgument { get; set; }

		/// <summary>
		/// Opens the document or web page of the item with the shell.
		/// </summary>
		public void Execute()
		{
			try
			{
				MessageHandler.GetInstance().WriteToLog(string.Format("Help: opening {0} '{1}'.", Action, ActionArgument));
				// Shell execution is needed so a document path or URL opens in its associated
				// application.
				Process.Start(new ProcessStartInfo(ActionArgument) { UseShellExecute = true });
			}
			catch (Exception ex)
			{
				MessageHandler.GetInstance().WriteExceptionToLog(string.Format("Help: opening {0} '{1}' failed.", Action, ActionArgument), ex, true);
				if (Action == actionPdf)
				{
					MessageHandler.GetInstance().WriteToLogAndDisplay(Properties.Resources.HelpView_MissingPdfApp, Properties.Resources.IM_CaptionInstallationManager, MessageBoxButton.OK, MessageBoxImage.Exclamation, true);
				}
			}
		}
	}
}
