/*
 * Drives FormUpload end to end against the live servers. Send shows the dialog modally while a 20
 * ms timer on the same message loop closes other forms and clicks a named button once a check
 * passes. The tests then inspect envios rows and the server folder.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Envialo.Tests
{
	public class FormUploadTests
	{
		// Shows the dialog as Form1.Main does, and clicks the button named button once ready holds.
		// Message boxes are closed, and controls throw when another thread touches them.
		static FormUpload Send(string file, string button, Func<FormUpload, bool> ready)
		{
			// Any access to a control from a background thread now throws. The flag is reset
			// afterwards because it is static.
			Control.CheckForIllegalCrossThreadCalls = true;
			Datos datos = new Datos { Remitente = "ana@example.com", Destino = "luis@example.com" };
			FormUpload form = new FormUpload();
			form.InitFormUpload(file.Replace('/', '\\'), datos);
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 20 };
			timer.Tick += delegate
			{
				// OpenForms is copied first because closing a form removes it from that collection
				// during the enumeration.
				foreach (Form open in new System.Collections.ArrayList(Application.OpenForms))
					if (!(open is FormUpload))
						open.Close();
				if (!ready(form))
					return;
				// The timer stops before the click so the button is pressed only once.
				timer.Stop();
				((Button)form.Controls[button]).PerformClick();
			};
			timer.Start();
			form.ShowDialog();
			Control.CheckForIllegalCrossThreadCalls = false;
			return form;
		}

		[Fact]
		public void SendUploadsTheFileAndRecordsTheDelivery()
		{
			string file = Path.Combine(Path.GetTempPath(), "envialo_send.txt");
			byte[] bytes = new byte[5000];
			new Random().NextBytes(bytes);
			File.WriteAllBytes(file, bytes);

			Assert.Equal(DialogResult.OK, Send(file, "btAceptar", form => form.Controls["btAceptar"].Visible).DialogResult);

			string[] row = ((string)Servers.Query("SELECT CONCAT_WS('|', id, fichero, remitente, destino) FROM envios ORDER BY id DESC LIMIT 1")).Split('|');
			// The stored name is the id, an underscore and the local name, so id 42 expects
			// "42_envialo_send.txt".
			Assert.Equal(new[] { row[0], row[0] + "_envialo_send.txt", "ana@example.com", "luis@example.com" }, row);
			Assert.Equal(bytes, File.ReadAllBytes(Servers.FtpFolder + row[1]));
			Assert.False(File.Exists(Servers.FtpFolder + row[0] + "_temp_envialo_send.txt"));
		}

		[Fact]
		public void CancelRemovesTheRecordAndThePartialFile()
		{
			string file = Path.Combine(Path.GetTempPath(), "envialo_cancel.bin");
			using (FileStream f = File.Create(file))
				f.SetLength(2000000000);
			foreach (string old in Directory.GetFiles(Servers.FtpFolder, "*_envialo_cancel.bin"))
				File.Delete(old);
			// Rows with a higher id than this are the ones this test adds.
			object last = Servers.Query("SELECT IFNULL(MAX(id), 0) FROM envios");

			FormUpload cancelled = Send(file, "btCancelar", form => ((ProgressBar)form.Controls["progressBar1"]).Value > 0);
			Assert.Equal(DialogResult.Cancel, cancelled.DialogResult);
			Assert.NotEqual("Envio realizado con éxito", cancelled.Controls["lbFile"].Text);

			Func<bool> left = () => Directory.GetFiles(Servers.FtpFolder, "*_envialo_cancel.bin").Length > 0
				|| Convert.ToInt64(Servers.Query("SELECT COUNT(*) FROM envios WHERE id > ?", last)) > 0;
			// Cleanup can finish after the dialog closes, so this polls up to 300 times at 100 ms,
			// 30 seconds in all.
			for (int i = 0; i < 300 && left(); i++)
				Thread.Sleep(100);
			Assert.False(left());
		}

		[Fact]
		public void FailedStartClosesTheDialog()
		{
			// With no file name FTPstart shows its error and opens no connection.
			Assert.Equal(DialogResult.Cancel, Send("", "btAceptar", form => false).DialogResult);
		}
	}
}
