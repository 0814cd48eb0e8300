/*
 * Builds a Connection from Envialo.ini and runs one parameterised query on its database, returning
 * the first column of the first row. FtpFolder is the FTP server's root folder on local disk.
 */
using MySqlConnector;

namespace Envialo.Tests
{
	// The servers that servers.sh starts, as Envialo.ini names them.
	static class Servers
	{
		public const string FtpFolder = "/tmp/envialo-ftp/";

		public static Connection Settings()
		{
			Connection conn = new Connection();
			conn.GetConnectionStream();
			return conn;
		}

		public static object Query(string sql, params object[] values)
		{
			using (MySqlConnection db = new MySqlConnection(Settings().Database))
			using (MySqlCommand command = new MySqlCommand(sql, db))
			{
				foreach (object value in values)
					command.Parameters.Add(new MySqlParameter { Value = value });
				db.Open();
				return command.ExecuteScalar();
			}
		}
	}
}
