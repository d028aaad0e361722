/*
 * JSON message exchanged with the local service in both directions; accion selects the operation.
 */
using System.Collections.Generic;

namespace FirmaElectronicaV2
{
    public class Proceso
    {
        public string accion { get; set; }
        public string xml { get; set; }
        public string error { get; set; }
        public List<Certificado> certificados { get; set; }
    }
}
