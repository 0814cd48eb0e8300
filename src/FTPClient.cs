#region Using directives

using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

#endregion

namespace Envialo
{
	public enum FTPConnectMode { ACTIVE }

	// Each value is the code that TYPE sends.
	public enum FTPTransferType { BINARY = 'I' }

	// A reply of the server other than the one expected.
	public class FTPException : Exception
	{
		public FTPException(string reply) : base(reply)
		{
		}
	}

	// An FTP client (RFC 959) for uploads in active mode.
	public class FTPClient
	{
		public bool done = false;
		public long bytes_transferred = 0;

		private TcpClient control;
		private StreamReader reader;

		public FTPClient(string host, int port)
		{
			control = new TcpClient(host, port);
			reader = new StreamReader(control.GetStream(), Encoding.ASCII);
			ReadReply("2");
		}

		public FTPConnectMode ConnectMode { get; set; }

		public FTPTransferType TransferType
		{
			set { Command("TYPE " + (char)value, "2"); }
		}

		public void Login(string user, string password)
		{
			Command("USER " + user, "3");
			Command("PASS " + password, "2");
		}

		public void Put(string localFile, string remoteFile)
		{
			try
			{
				using (FileStream file = File.OpenRead(localFile))
				using (NetworkStream data = OpenData("STOR " + remoteFile))
				{
					byte[] buffer = new byte[65536];
					int read;
					while ((read = file.Read(buffer, 0, buffer.Length)) > 0)
					{
						data.Write(buffer, 0, read);
						bytes_transferred += read;
					}
				}
			}
			catch (Exception e) when (!(e is FTPException))
			{
				// A broken or aborted transfer leaves its reply unread, so the control connection
				// closes too.
				control.Close();
				throw;
			}
			ReadReply("2");
		}

		public void Rename(string from, string to)
		{
			Command("RNFR " + from, "3");
			Command("RNTO " + to, "2");
		}

		public void Delete(string remoteFile)
		{
			Command("DELE " + remoteFile, "2");
		}

		public void Quit()
		{
			try
			{
				Command("QUIT", "2");
			}
			finally
			{
				control.Close();
			}
		}

		// Active mode: the server connects to a port that the client listens on.
		private NetworkStream OpenData(string command)
		{
			IPAddress local = ((IPEndPoint)control.Client.LocalEndPoint).Address;
			TcpListener listener = new TcpListener(local, 0);
			listener.Start();
			try
			{
				int port = ((IPEndPoint)listener.LocalEndpoint).Port;
				Command("PORT " + local.ToString().Replace('.', ',') + "," + port / 256 + "," + port % 256, "2");
				Command(command, "1");
				return new NetworkStream(listener.AcceptSocket(), true);
			}
			finally
			{
				listener.Stop();
			}
		}

		private string Command(string command, string expected)
		{
			byte[] line = Encoding.ASCII.GetBytes(command + "\r\n");
			control.GetStream().Write(line, 0, line.Length);
			return ReadReply(expected);
		}

		// Reads a whole reply and throws FTPException unless its code starts with expected.
		private string ReadReply(string expected)
		{
			string line = reader.ReadLine() ?? "";
			string reply = line;
			if (line.Length > 3 && line[3] == '-')
				while (line != null && !line.StartsWith(reply.Substring(0, 3) + " "))
					reply += "\n" + (line = reader.ReadLine());
			if (!reply.StartsWith(expected))
				throw new FTPException(reply);
			return reply;
		}
	}
}
