/*
 * Holds a source path, a temporary path, a destination path and a Net flag as plain read-write
 * properties with no checks, so a null or empty path reaches any code that reads it unchanged.
 */
namespace ActualizarCALMELIN
{
    public class Rutas
    {
        private string rutaOrigen;
        private string rutaTemporal;
        private string rutaDestino;
        private bool net;

        public string RutaOrigen
        {
            get { return rutaOrigen; }
            set { rutaOrigen = value; }
        }

        public string RutaTemporal
        {
            get { return rutaTemporal; }
            set { rutaTemporal = value; }
        }

        public string RutaDestino
        {
            get { return rutaDestino; }
            set { rutaDestino = value; }
        }

        public bool Net
        {
            get { return net; }
            set { net = value; }
        }
    }
}
