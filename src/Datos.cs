namespace Envialo
{
	// The mail data of a delivery.
	public class Datos
	{
		public string Remitente = "";
		public string Destino = "";
	}
}
