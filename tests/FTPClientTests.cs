/*
 * Runs FTPClient against the live FTP server from Envialo.ini. Refused replies must surface as
 * FTPException, and Rename and Delete are checked in the server's folder on local disk.
 */
using System.IO;
using Xunit;

namespace Envialo.Tests
{
	public class FTPClientTests
	{
		static FTPClient LoggedIn()
		{
			Connection conn = Servers.Settings();
			FTPClient ftp = new FTPClient(conn.Server, conn.Port);
			ftp.Login(conn.User, conn.Password);
			return ftp;
		}

		[Fact]
		public void RefusedLoginThrowsFTPException()
		{
			Connection conn = Servers.Settings();
			Assert.Throws<FTPException>(() => new FTPClient(conn.Server, conn.Port).Login(conn.User, "wrong"));
		}

		[Fact]
		public void RefusedPutThrowsFTPException()
		{
			FTPClient ftp = LoggedIn();
			// The server refuses STOR into a missing folder before any data flows. Put lets
			// FTPException through without closing the control connection, so Quit still works.
			Assert.Throws<FTPException>(() => ftp.Put(Path.GetTempFileName(), "/missing/a.txt"));
			ftp.Quit();
		}

		[Fact]
		public void RenameAndDeleteActOnTheServer()
		{
			File.WriteAllText(Servers.FtpFolder + "ftp_a.txt", "a");
			FTPClient ftp = LoggedIn();

			ftp.Rename("/ftp_a.txt", "/ftp_b.txt");
			Assert.False(File.Exists(Servers.FtpFolder + "ftp_a.txt"));
			Assert.Equal("a", File.ReadAllText(Servers.FtpFolder + "ftp_b.txt"));

			ftp.Delete("/ftp_b.txt");
			Assert.False(File.Exists(Servers.FtpFolder + "ftp_b.txt"));
			ftp.Quit();
		}
	}
}
