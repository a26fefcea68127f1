/*
 * Reads and writes a plain-text license file whose SERVER line gives a host, a host id and an
 * optional port. Read scans every line, and each SERVER line overwrites the values found so far.
 * Write builds the whole file in memory, moves any existing file aside to license.dat.bak in the
 * same folder, writes the new content, and then grants modify rights to everyone. Both methods log
 * failures through MessageHandler and report them as a false return instead of throwing.
 */
using System;
using System.IO;
using System.Text;
using torneTec.SessionManagerGUI.Utils;
using torneTec.SessionManagerGUI.UserMessages;

namespace torneTec.SessionManagerGUI.FileAccessor
{
	/// <summary>
	/// Helper class for accessing net license.dat file information.
	/// </summary>
	public class NetLicenseFileAccessor
	{
		public static bool Read(string licenseFilePath, out string host, out string hostID, out string port)
		{
			bool result = true;
			host = String.Empty;
			hostID = String.Empty;
			port = String.Empty;

			try
			{
				using (var reader = new StreamReader(licenseFilePath))
				{
					while (!reader.EndOfStream)
					{
						// Lines are trimmed before the prefix test, so indented SERVER lines still
						// count. The test is case-sensitive.
						string line = reader.ReadLine().Trim();
						if (line.StartsWith("SERVER"))
						{
							// Splitting is on single spaces only, so a double space yields an
							// empty item and changes the count. For example, 'SERVER host ANY
							// 1234' gives four items and sets the port, while 'SERVER host ANY'
							// gives three and leaves the port empty.
							string[] items = line.Split(' ');
							if (items.Length == 3)
							{
								host = items[1];
								hostID = items[2];
								port = String.Empty;
							}
							else if (items.Length == 4)
							{
								host = items[1].Trim();
								hostID = items[2].Trim();
								port = items[3].Trim();
							}
							else
							{
								// Any other field count marks the read as failed but keeps
								// scanning. Values from an earlier well-formed SERVER line stay in
								// the out parameters.
								result = false;
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				MessageHandler.GetInstance().WriteExceptionToLog(String.Format("Failed reading network license file: {0}", licenseFilePath), ex, true);
				result = false;
			}

			return result;
		}

		public static bool Write(string licDatFile, string licServerName, string licServerPort)
		{
			bool result = true;
			try
			{
				FileInfo file = new FileInfo(licDatFile);

				// The short date in the current culture goes only into the header comment.
				string timestamp = DateTime.Now.ToShortDateString();
				if (String.IsNullOrEmpty(timestamp))
				{
					timestamp = String.Empty;
				}

				// A null or empty name and port become empty strings. With no port, the SERVER
				// line below ends in a trailing space.
				if (String.IsNullOrEmpty(licServerName))
				{
					licServerName = String.Empty;
				}
				if (String.IsNullOrEmpty(licServerPort))
				{
					licServerPort = String.Empty;
				}

				StringBuilder content = new StringBuilder();
				content.Append("# torneTec Floating Network License");
				content.Append(Environment.NewLine);
				content.Append(String.Format("# Created: {0}", timestamp));
				content.Append(Environment.NewLine);
				content.Append("#");
				content.Append(Environment.NewLine);
				content.Append("# Usage: SERVER host hostid [port]");
				content.Append(Environment.NewLine);
				content.Append("# host: hostname or ip address - ip address must be in format ###.###.###.###");
				content.Append(Environment.NewLine);
				content.Append("# hostid: Always ANY !");
				content.Append(Environment.NewLine);
				content.Append("# port: TCP port on server - specify only if you really know this number otherwise leave this blank!");
				content.Append(Environment.NewLine);
				content.Append("#");
				content.Append(Environment.NewLine);
				// The host id is always written as ANY. With an empty port the line is 'SERVER
				// name ANY ', which Read trims and splits into three items.
				content.Append(String.Format("SERVER {0} ANY {1}", licServerName, licServerPort));
				content.Append(Environment.NewLine);
				content.Append("USE_SERVER");
				content.Append(Environment.NewLine);
				content.Append("VENDOR TORNETEC");
				content.Append(Environment.NewLine);

				if (file.Exists)
				{
					// Attributes are reset to Normal before the move. Any previous backup is
					// deleted first because FileInfo.MoveTo throws when the target already exists.
					file.Attributes = FileAttributes.Normal;
					string directory = file.DirectoryName;
					// The backup name is fixed and does not follow the name passed in licDatFile.
					string licDatBakFile = Path.Combine(directory, "license.dat.bak");
					if (File.Exists(licDatBakFile))
					{
						File.Delete(licDatBakFile);
					}
					file.MoveTo(licDatBakFile);
				}

				// Failures while writing the new file are logged with its path. Earlier failures,
				// such as during the backup move, reach the outer handler instead.
				try
				{
					using (StreamWriter writer = new StreamWriter(licDatFile))
					{
						writer.Write(content.ToString());
						writer.Close();
					}

					// Applied to the newly written file after the writer has been closed.
					SystemService.AddModifyRightForEveryone(new FileInfo(licDatFile));
				}
				catch (Exception ex)
				{
					MessageHandler.GetInstance().WriteExceptionToLog(String.Format("Failed writing file: {0}", licDatFile), ex, true);
					result = false;
				}
			}
			catch (Exception ex)
			{
				MessageHandler.GetInstance().WriteExceptionToLog("Failed writing license.dat file.", ex, true);
				result = false;
			}

			return result;
		}
	}
}
