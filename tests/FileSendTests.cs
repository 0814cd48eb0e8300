/*
 * Runs FileSend against the live delivery database. Each GetFileId inserts its own envios row,
 * DelEnvio removes only that row, and a database failure comes back wrapped as MyException.
 */
using System;
using Xunit;

namespace Envialo.Tests
{
	public class FileSendTests
	{
		[Fact]
		public void EachDeliveryGetsItsOwnRowAndDelEnvioRemovesIt()
		{
			Connection conn = Servers.Settings();
			FileSend first = new FileSend("a.txt");
			FileSend second = new FileSend("b.txt");
			first.GetFileId(conn);
			second.GetFileId(conn);
			Assert.NotEqual(first.Id, second.Id);

			first.DelEnvio(conn);
			Assert.Equal(0L, Convert.ToInt64(Servers.Query("SELECT COUNT(*) FROM envios WHERE id = ?", first.Id)));
			Assert.Equal(1L, Convert.ToInt64(Servers.Query("SELECT COUNT(*) FROM envios WHERE id = ?", second.Id)));
			second.DelEnvio(conn);
		}

		[Fact]
		public void DatabaseFailureThrowsMyException()
		{
			Connection conn = Servers.Settings();
			// With the appended wrong Password, db.Open inside Execute fails, and Execute rethrows
			// the MySqlException as MyException.
			conn.Database += ";Password=wrong";
			Assert.Throws<MyException>(() => new FileSend("a.txt").GetFileId(conn));
		}
	}
}
