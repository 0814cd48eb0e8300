using System;
using System.Windows.Forms;

namespace Envialo
{
	public class Form1 : System.Windows.Forms.Form
	{
		// Envialo.exe FILE SENDER RECIPIENT sends FILE and records the delivery for mailing.
		[STAThread]
		static void Main(string[] args)
		{
			Datos datos = new Datos();
			datos.Remitente = args.Length > 1 ? args[1] : "";
			datos.Destino = args.Length > 2 ? args[2] : "";

			FormUpload upload = new FormUpload();
			upload.InitFormUpload(args.Length > 0 ? args[0] : "", datos);
			upload.ShowDialog();
		}
	}
}
