/*
 * Shows a small progress window that uploads one local file to an FTP server and records it as a
 * send. After InitFormUpload supplies the path and Datos, Load checks the sender and destination
 * and starts a timer whose tick reads connection data and calls startUpload. startUpload logs in
 * through FTPstart, starts uploadThread, and pumps UI events while polling ftp.done and
 * ftp.bytes_transferred to move the progress bar. The worker gets an id from FileSend, uploads
 * under a temporary name, renames the file to its final name and records the send. On failure or
 * cancel it removes the record and the remote temporary file through FTPdelete, which runs
 * deleteThread on a new connection.
 */
#region Using directives

using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;
using System.Runtime.InteropServices;
using System.IO;

#endregion

namespace Envialo
{
	public class FormUpload : System.Windows.Forms.Form
	{	
		// Required Global designer variable.
		private System.ComponentModel.Container components = null;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label lbFile;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.Button btCancelar;	
		private System.Windows.Forms.Button btAceptar;
		/// <summary>
		/// Replaced by each FTPstart call; its done flag is the signal between the worker threads
		/// and the polling loops on the UI thread, and bytes_transferred feeds the progress bar.
		/// </summary>
		private FTPClient ftp;

		// Data variables
		Form1 formpadre = null;
		Connection conn = null;
		private string TheFile = "";
		private string ftpexception = "";
		private string uploadFile = "";
        private System.Windows.Forms.PictureBox pbEnviar;

        //Threads
        private Thread t = null;
		private System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
		/// <summary>
		/// deleteThread compares a failure's message with this value; on a match it returns without
		/// setting ftp.done.
		/// </summary>
		private string ftpstart_exception = "";
		private string deleteFile = "";
		/// <summary>
		/// Set only once both the rename and UpdateEnvio succeed; it chooses the final status text.
		/// </summary>
		private bool sent = false;

        private Datos d = null;

        public FormUpload()
		{						
			InitializeComponent();
		}

		// Clean up any resources being used.
		protected override void Dispose( bool disposing )
		{
			if( disposing )
				if (components != null) 
					components.Dispose();

			base.Dispose( disposing );
		}

		private void InitializeComponent()
		{
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(FormUpload));
            this.label1 = new System.Windows.Forms.Label();
            this.lbFile = new System.Windows.Forms.Label();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.btCancelar = new System.Windows.Forms.Button();
            this.btAceptar = new System.Windows.Forms.Button();
            this.pbEnviar = new System.Windows.Forms.PictureBox();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(6, 8);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(48, 23);
            this.label1.TabIndex = 0;
            this.label1.Text = "Fichero:";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lbFile
            // 
            this.lbFile.Location = new System.Drawing.Point(56, 8);
            this.lbFile.Name = "lbFile";
            this.lbFile.Size = new System.Drawing.Size(304, 23);
            this.lbFile.TabIndex = 1;
            this.lbFile.Text = "label2";
            this.lbFile.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(6, 40);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(348, 23);
            this.progressBar1.TabIndex = 2;
            // 
            // btCancelar
            // 
            this.btCancelar.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.btCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btCancelar.Location = new System.Drawing.Point(280, 80);
            this.btCancelar.Name = "btCancelar";
            this.btCancelar.TabIndex = 3;
            this.btCancelar.Text = "Cancelar";
            this.btCancelar.Click += new System.EventHandler(this.btCancelar_Click);
            // 
            // btAceptar
            // 
            this.btAceptar.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btAceptar.Location = new System.Drawing.Point(280, 80);
            this.btAceptar.Name = "btAceptar";
            this.btAceptar.TabIndex = 4;
            this.btAceptar.Text = "Aceptar";
            // 
            // pbEnviar
            // 
            this.pbEnviar.Image = ((System.Drawing.Image)(resources.GetObject("pbEnviar.Image")));
            this.pbEnviar.Location = new System.Drawing.Point(6, 69);
            this.pbEnviar.Name = "pbEnviar";
            this.pbEnviar.Size = new System.Drawing.Size(258, 40);
            this.pbEnviar.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.pbEnviar.TabIndex = 5;
            this.pbEnviar.TabStop = false;
            // 
            // FormUpload
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(360, 110);
            this.Controls.Add(this.pbEnviar);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.lbFile);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.btCancelar);
            this.Controls.Add(this.btAceptar);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "FormUpload";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "FormUpload";
            this.Load += new System.EventHandler(this.FormUpload_Load);
            this.ResumeLayout(false);

		}

        /// <summary>
        /// Must run before the form loads, since FormUpload_Load reads the sender and destination
        /// from argDatos.
        /// </summary>
        public void InitFormUpload(string argFile, Datos argDatos)
		{
            d = argDatos;

			TheFile = argFile;
		}

		private void AsignData()
		{
		}

		private void FormUpload_Load(object sender, System.EventArgs e)
		{
            ftpstart_exception = "STARTEXCEPTION";

			this.Text = "mineVel Web";
			lbFile.Text = "Subir fichero";			
			label1.Text = "";
			lbFile.Text = "Inicializando...";			
			// The upload starts on the first tick, about two seconds after Load; LaunchUpload
			// stops the timer so it runs only once.
			timer.Tick += new EventHandler(this.LaunchUpload);
			timer.Interval = 2000;
			timer.Start();

			this.Cursor = Cursors.WaitCursor;
			btAceptar.Visible = false;

            // Stopping the timer here keeps LaunchUpload from firing for a form that is closing.
            if (d.Remitente == "" || d.Destino == "")
            {
                MessageBox.Show("Ocurrio un error al obtener los datos para el correo error(103)", "Enviar fichero", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                timer.Stop();
                this.Close();
            }
  
		}		

		private void FTPstart()
		{
			string ftpexception = "";
			bool ftpDone = true;
			
			// An empty server or file path shows a message and returns without creating a client,
			// so ftp keeps whatever value it had.
			if(conn.Server == "")
			{
				MessageBox.Show("Ocurrió un error al subir el fichero","mineVel",System.Windows.Forms.MessageBoxButtons.OK,System.Windows.Forms.MessageBoxIcon.Information);				
			}
			else if(TheFile == "")
			{
				MessageBox.Show("Ocurrió un error al subir el fichero","solbeVan",System.Windows.Forms.MessageBoxButtons.OK,System.Windows.Forms.MessageBoxIcon.Information);				
			}
			else
			{
				// Up to five connect-and-login attempts, each with a fresh client. If all fail,
				// an exception with the last error's message is thrown to the caller.
				for (int attempt = 0; attempt < 5; attempt++) 
				{
					// Reset on every attempt so that a success after earlier failures ends the
					// loop.
					ftpDone = true;
					try 
					{
						ftp = new FTPClient(conn.Server,conn.Port);
						ftp.ConnectMode = FTPConnectMode.ACTIVE;
						ftp.Login(conn.User, conn.Password);
					} 
					catch (System.Exception e) 
					{
						ftpexception = e.Message;
						ftpDone = false;
					}
					if (ftpDone) break;
				}
				if (!ftpDone) 
					throw new Exception(ftpexception);
			}
		}

		private void startUpload()
		{

			uploadFile = TheFile;
			try 
			{
				FTPstart();
			} 								 
			catch(Exception  e)
			{				
				MessageBox.Show(e.ToString());				
				ftp = null;
			}
			// ftp is null when FTPstart failed or showed its own error: nothing can be sent.
			if (ftp == null)
			{
				this.Close();
				return;
			}

  			System.IO.FileInfo f = new System.IO.FileInfo(TheFile);

			ftp.done = false;
			ftp.bytes_transferred = 0;
			progressBar1.Minimum = 0;
			// Progress is counted in kilobytes, so that files past 2 GB still fit the int Maximum.
			progressBar1.Maximum = (int)(f.Length / 1024);
			progressBar1.Value = 0;

			progressBar1.Visible = true;

			// The loop below returns only when some path sets ftp.done: success, a failure in the
			// worker, or Cancel.
			t = new Thread(new ThreadStart(this.uploadThread));
			t.Start();			
			while(ftp.done == false)
			{
				Application.DoEvents();				// note: without this, a lot of things fail
				Thread.Sleep(50);					// to keep the app from using 95% CPU
				// For a 5,000,000-byte file Maximum is 4882; after 2,048,000 bytes the bar shows
				// 2000.
				progressBar1.Value = (int)(ftp.bytes_transferred / 1024);
			}

			progressBar1.Value = 0;			
			progressBar1.Visible = false;
			// Both buttons sit at (280, 80), so hiding Cancelar and bringing Aceptar to the front
			// swaps one for the other.
			btCancelar.Visible = false;
			btAceptar.BringToFront();
			btAceptar.Visible = true;

            label1.Text = "";
            lbFile.Text = sent ? "Envio realizado con éxito" : "Ocurrió un error al subir el fichero";

			this.Cursor = Cursors.Default;
		}

		private void GetConectionData()
		{		
			conn = new Connection();
            conn.GetConnectionStream();
		}

		private void LaunchUpload(object sender, System.EventArgs e)
		{
			timer.Stop();

			try
			{
				// If the connection data cannot be read, the form closes before any FTP work
				// starts.
				GetConectionData();
			}			
			catch(Exception error)
			{
				MessageBox.Show(error.ToString());
				this.Close();
				return;
			}

			startUpload();
		}

		private void uploadThread()
		{			
			string file = "";
			string filename = "";
			string theTempName = "";
			string theTempFile = "";
			string id = "";
            FileSend fsend = null;			

			try 
			{
				ftp.TransferType = FTPTransferType.BINARY;

				// The labels belong to the UI thread.
				this.Invoke(new MethodInvoker(delegate
				{
					label1.Text = "Fichero:";
					lbFile.Text = TheFile;
				}));

				fsend = new FileSend(TheFile);

				try
				{
					// A failure here comes before file is set, so the outer catch would do no
					// cleanup; this path ends the upload and quits instead.
					fsend.GetFileId(conn);
				}
				catch(Exception)
				{
					MessageBox.Show("Ocurrio un error al obtener el nombre del fichero",
							"mineVel Web",
							System.Windows.Forms.MessageBoxButtons.OK,
							System.Windows.Forms.MessageBoxIcon.Information);
					
					ftp.done = true;
					ftp.Quit();
					return;
				}
			
				id = fsend.Id;			
                filename = fsend.FileName; 
                // Example: TheFile "C:\docs\a.txt" with id "17" gives "17_temp_a.txt" and the
                // final name "17_a.txt"; with no backslash, LastIndexOf returns -1 and the whole
                // string is used.
                theTempName = id + "_temp_" + TheFile.Substring(TheFile.LastIndexOf("\\")+1);
				fsend.FinalName = id + "_" + TheFile.Substring(TheFile.LastIndexOf("\\")+1);

				theTempFile = conn.Path + theTempName;				 
				// file keeps only the part after the last "/", because deleteThread adds conn.Path
				// again.
				file = theTempFile.Substring(theTempFile.LastIndexOf("/")+1);

				
				// The transfer uses the temporary name; the file gets its final name only after
				// Put returns.
				ftp.Put(filename,theTempFile);				
				try 
				{					
					string realF = conn.Path + id + "_" + TheFile.Substring(TheFile.LastIndexOf("\\")+1);

					ftp.Rename(theTempFile,realF);
				} 
				catch(Exception e) 
				{
					MessageBox.Show(e.ToString());
					// Not renamed, the file is not delivered: the catch below removes it and its record.
					throw;
				}
				fsend.UpdateEnvio(conn,d);
				sent = true;


				ftp.done = true;
				ftp.Quit();
			}
			catch (Exception e)
			{
				// Under Mono the abort is still pending here, even when it arrives as an IOException,
				// and a pending abort is raised again at the next wait; cleared, the cleanup runs
				// to its end.
				if ((Thread.CurrentThread.ThreadState & ThreadState.AbortRequested) != 0)
					Thread.ResetAbort();
				// Every failure ends the upload, so the waiting loop in startUpload ends as well.
				ftp.done = true;
				// file is non-empty only once the names are built, so the record and the remote
				// file are removed only for failures after that point. Type names are compared
				// exactly, so any other exception type ends the thread without cleanup.
				if (e.GetType().ToString() == "System.Threading.ThreadAbortException")
				{
					if (file != "")
					{
						fsend.DelEnvio(conn);
						FTPdelete(file);
					}
					file = "";
					return;
				}
				if (e.GetType().ToString() == "System.IO.IOException")
				{
					if (file != "")
					{
						fsend.DelEnvio(conn);
						FTPdelete(file);						
					}
					file = "";
					return;
				}
				if (e.GetType().ToString() == "Envialo.FTPException")
				{	
					if (file != "")
					{
						fsend.DelEnvio(conn);
						FTPdelete(file);						
					}
					file = "";
					return;
				}
				if (e.GetType().ToString() == "Envialo.MyException")
				{	
					if (file != "")
					{
						fsend.DelEnvio(conn);
						FTPdelete(file);												
					}
					file = "";
					return;
				}
			}
		}

		private void deleteThread()
		{
			try 
			{
				// deleteFile holds a bare name, and the server path is added here.
				string file = conn.Path + deleteFile;
				// Opens a connection of its own, replacing ftp, before deleting.
				FTPstart();
				ftp.done = false;
				ftp.Delete(file);
				ftp.Quit();
				ftp.done = true;
				deleteFile = "";				
			}
			catch(Exception e)
			{
				if (e.Message == ftpstart_exception)
					return;
				ftp.done = true;
			}
		}

		private void FTPdelete(string file)
		{		
			try
			{
				// An empty name shows error code 20 and returns without starting a delete.
				if (file == "")
				{
					MessageBox.Show("Ocurrio un error al borrar el archivo (COD 20)", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
					return;
				}
				
				deleteFile = file;
				t = new Thread(new ThreadStart(this.deleteThread));
				t.Start();
				
				// Pumps events until deleteThread, or a failure, sets ftp.done.
				while (ftp.done == false)
				{
					Application.DoEvents();		// note: without this, a lot of things fail
					Thread.Sleep(50);				// to keep the app from using 95% CPU
				}
				
			}
			catch (System.Exception e)
			{
				MessageBox.Show(e.ToString(),"Error",MessageBoxButtons.OK,MessageBoxIcon.Error);
			}
		}
		
		private void btCancelar_Click(object sender, System.EventArgs e)
		{
			// t points at whichever worker started last, upload or delete. Setting done first ends
			// the polling loop, and the aborted thread's catch does its own cleanup.
			if (t != null && t.IsAlive)
			{
				ftp.done = true;
				t.Abort();
			}
		}
	}
}
