/*
 * Reads Envialo.ini beside the assembly holding Connection into the public fields, which keep
 * empty strings and zero until GetConnectionStream runs.
 */
#region Using directives

using System.Collections.Generic;
using System.IO;

#endregion

namespace Envialo
{
	// The FTP server and the delivery database, read from Envialo.ini beside the program.
	public class Connection
	{
		public string Server = "";
		public int Port;
		public string User = "";
		public string Password = "";
		public string Path = "";
		public string Database = "";

		public void GetConnectionStream()
		{
			string file = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(Connection).Assembly.Location), "Envialo.ini");
			Dictionary<string, string> settings = new Dictionary<string, string>();
			// Each line splits at its first '=' without trimming, so "Database=a=b" maps
			// "Database" to "a=b", and a later duplicate key wins.
			foreach (string line in File.ReadAllLines(file))
				if (line.Contains("="))
					settings[line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1);

			// A missing key throws KeyNotFoundException, and a non-numeric Port throws
			// FormatException.
			Server = settings["Server"];
			Port = int.Parse(settings["Port"]);
			User = settings["User"];
			Password = settings["Password"];
			Path = settings["Path"];
			Database = settings["Database"];
		}
	}
}
