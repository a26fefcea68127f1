/*
 * Plain data holder with four settable properties and no behaviour of its own.
 */
using System;

namespace torneTec.SessionManagerGUI.FileAccessor
{
	public class KeyFileItem
	{
		public int CdBuildNumber { get; set; }

		public string CdVersion { get; set; }

		public string Version { get; set; }

		public string KeyName { get; set; }
	}
}
