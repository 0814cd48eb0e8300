#region Using directives

using System;
using MySqlConnector;

#endregion

namespace Envialo
{
	// A failure of the delivery database.
	public class MyException : Exception
	{
		public MyException(Exception inner) : base(inner.Message, inner)
		{
		}
	}

	// The delivery record of one file, kept so that the file can be mailed.
	public class FileSend
	{
		public string FileName = "";
		public string Id = "";
		public string FinalName = "";

		public FileSend(string file)
		{
			FileName = file;
		}

		public void GetFileId(Connection conn)
		{
			Id = Execute(conn, "INSERT INTO envios () VALUES ()").ToString();
		}

		public void UpdateEnvio(Connection conn, Datos d)
		{
			Execute(conn, "UPDATE envios SET fichero = ?, remitente = ?, destino = ? WHERE id = ?", FinalName, d.Remitente, d.Destino, Id);
		}

		public void DelEnvio(Connection conn)
		{
			Execute(conn, "DELETE FROM envios WHERE id = ?", Id);
		}

		// Runs sql with values for its ? in order; returns the id that an INSERT gives.
		private long Execute(Connection conn, string sql, params string[] values)
		{
			try
			{
				using (MySqlConnection db = new MySqlConnection(conn.Database))
				using (MySqlCommand command = new MySqlCommand(sql, db))
				{
					foreach (string value in values)
						command.Parameters.Add(new MySqlParameter { Value = value });
					db.Open();
					command.ExecuteNonQuery();
					return command.LastInsertedId;
				}
			}
			catch (MySqlException e)
			{
				throw new MyException(e);
			}
		}
	}
}
