using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using Xunit;

namespace FirmaElectronicaV2.Tests
{
    /// <summary>
    /// xUnit creates one ProgramaEnMarcha for all tests in this class and disposes it afterwards,
    /// so the program is started and the certificate installed only once.
    /// </summary>
    public class TrabajosTests : IClassFixture<ProgramaEnMarcha>
    {
        /// <summary>
        /// The Sociedad id S1 and the Nodo id N1 are the references the signing test expects.
        /// </summary>
        private const string Sociedad = "<?xml version=\"1.0\"?>\n<Actuacion><Sociedad id=\"S1\"><Nombre>Ejemplo SpA</Nombre><Nodo id=\"N1\">Constitución</Nodo></Sociedad></Actuacion>";
        /// <summary>
        /// This document has no id attributes, and the signing test expects its signed form under
        /// the id "0".
        /// </summary>
        private const string Registro = "<?xml version=\"1.0\"?>\n<RegistroAnotaciones><Anotacion>Modificacion</Anotacion></RegistroAnotaciones>";
        private readonly ProgramaEnMarcha programa;

        public TrabajosTests(ProgramaEnMarcha programa)
        {
            this.programa = programa;
        }

        /// <summary>
        /// Each document is Base64-encoded UTF-8. For example, Solicitud("A", "N1", "&lt;x/&gt;")
        /// gives
        /// A[###]&lt;Solicitud&gt;&lt;IdNodo&gt;N1&lt;/IdNodo&gt;&lt;Actuaciones&gt;&lt;Actuacion&gt;PHgvPg==&lt;/Actuacion&gt;&lt;/Actuaciones&gt;&lt;/Solicitud&gt;.
        /// A null idNodo leaves out IdNodo entirely.
        /// </summary>
        private static string Solicitud(string titular, string idNodo, params string[] actuaciones)
        {
            return titular + "[###]<Solicitud>" + (idNodo == null ? "" : "<IdNodo>" + idNodo + "</IdNodo>") + "<Actuaciones>"
                + string.Concat(actuaciones.Select(a => "<Actuacion>" + Convert.ToBase64String(Encoding.UTF8.GetBytes(a)) + "</Actuacion>"))
                + "</Actuaciones></Solicitud>";
        }

        /// <summary>
        /// An element without an id maps under "", and a repeated id makes ToDictionary throw
        /// ArgumentException.
        /// </summary>
        private static Dictionary<string, string> Actuaciones(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc.GetElementsByTagName("Actuacion").Cast<XmlElement>()
                .ToDictionary(a => a.GetAttribute("id"), a => Encoding.UTF8.GetString(Convert.FromBase64String(a.InnerText)));
        }

        private static SignedXml Firma(string actuacion)
        {
            // Whitespace is kept exactly as received, because the digests are computed over the
            // exact content.
            XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(actuacion);
            SignedXml firma = new CustomIdSignedXml(doc);
            // Only the first Signature element in the XML-DSig namespace is loaded.
            firma.LoadXml((XmlElement)doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
            return firma;
        }

        [Fact]
        public void InformaLosCertificadosDelUsuario()
        {
            // The file name getCertificados makes the service ask the program for certificates,
            // and the content is not read.
            Proceso respuesta = programa.Enviar("getCertificados", "");

            Assert.Equal("setCertificados", respuesta.accion);
            // Exactly one listed certificate must belong to the test titular, whatever else the
            // user's store holds.
            Certificado certificado = Assert.Single(respuesta.certificados, c => c.titular == ProgramaEnMarcha.Titular);
            Assert.Equal("01234567-4", certificado.RUT);
        }

        [Fact]
        public void FirmaCadaActuacionConElCertificadoDelTitular()
        {
            Proceso respuesta = programa.Enviar("firma", Solicitud(ProgramaEnMarcha.Titular, "N1", Sociedad, Registro));

            Assert.Equal("xmlFirmado", respuesta.accion);
            Assert.Null(respuesta.error);
            Dictionary<string, string> actuaciones = Actuaciones(respuesta.xml);
            Assert.Equal(new[] { "S1", "0" }, actuaciones.Keys);

            Assert.Contains("Constitución", actuaciones["S1"]);
            SignedXml sociedad = Firma(actuaciones["S1"]);
            // Passing true checks only the signature against the certificate's key, without a
            // chain or validity check.
            Assert.True(sociedad.CheckSignature(programa.Certificado, true));
            // The Sociedad document is signed with two references, in this order: its own id S1
            // and the IdNodo N1 from the request.
            Assert.Equal(new[] { "#S1", "#N1" }, sociedad.SignedInfo.References.Cast<Reference>().Select(r => r.Uri));
            SignedXml registro = Firma(actuaciones["0"]);
            Assert.True(registro.CheckSignature(programa.Certificado, true));
            // With no ids to point at, the single reference has an empty URI, which covers the
            // whole document.
            Assert.Equal("", registro.SignedInfo.References.Cast<Reference>().Single().Uri);
        }

        [Fact]
        public void InformaElErrorEnVezDeFirmar()
        {
            // The second name is a prefix of the real titular, and the third is empty. Each must
            // still give the error and an empty xml rather than null.
            foreach (string titular in new[] { "Maria Nadie", "Juan Perez", "" })
            {
                Proceso desconocido = programa.Enviar("desconocido", Solicitud(titular, "N1", Sociedad));
                Assert.StartsWith("Error.- No se pudo firmar XML.- ", desconocido.error);
                Assert.Equal("", desconocido.xml);
            }

            Proceso sinNodo = programa.Enviar("sinNodo", Solicitud(ProgramaEnMarcha.Titular, null, Sociedad));
            Assert.Equal("Error al firmar", sinNodo.error);
            Assert.Equal("", sinNodo.xml);

            // An already signed document is fed back in, and signing it again must succeed.
            string firmada = Actuaciones(programa.Enviar("original", Solicitud(ProgramaEnMarcha.Titular, "N1", Sociedad)).xml)["S1"];
            Assert.Null(programa.Enviar("refirmada", Solicitud(ProgramaEnMarcha.Titular, "N1", firmada)).error);
            // Changing the signed text must fail the whole request, even though the second
            // document is untouched.
            Proceso alterada = programa.Enviar("alterada", Solicitud(ProgramaEnMarcha.Titular, "N1", firmada.Replace("Ejemplo SpA", "Otra SpA"), Sociedad));
            Assert.Equal("Error.- No se pudo validar una de las firmas", alterada.error);
            Assert.Equal("", alterada.xml);
        }
    }
}
