/*
 * Holder name and RUT of one store certificate, serialized into JSON replies.
 */
namespace FirmaElectronicaV2
{
    public class Certificado
    {
        public string RUT { get; set; }
        public string titular { get; set; }
    }
}
