// Stand-in for the local signing service at http://localhost:3063/FirmaElectronica/values.
// Its work comes from the folder "solicitudes": a file named "getCertificados" asks for the
// certificates, any other holds "titular[###]<request>" to sign. Each is handed out once, oldest
// first, and deleted. The posts it receives are written, as they came, to the folder "respuestas".
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using FirmaElectronicaV2;

namespace ConfiguracionFA
{
    public class Servicio
    {
        public const string Url = "http://localhost:3063/FirmaElectronica/values/";
        private readonly string solicitudes;
        private readonly string respuestas;
        private readonly HttpListener listener = new HttpListener();

        public Servicio(string carpeta)
        {
            solicitudes = Directory.CreateDirectory(Path.Combine(carpeta, "solicitudes")).FullName;
            respuestas = Directory.CreateDirectory(Path.Combine(carpeta, "respuestas")).FullName;
            listener.Prefixes.Add(Url);
        }

        public void Iniciar()
        {
            listener.Start();
            new Thread(Atender) { IsBackground = true }.Start();
        }

        public void Detener()
        {
            listener.Close();
        }

        private void Atender()
        {
            while (listener.IsListening)
            {
                HttpListenerContext contexto;
                try { contexto = listener.GetContext(); }
                catch (HttpListenerException) { return; }
                catch (ObjectDisposedException) { return; }

                Proceso respuesta = new Proceso { accion = "ok" };
                if (contexto.Request.HttpMethod == "GET")
                {
                    Console.WriteLine("GET " + contexto.Request.Url.AbsolutePath);
                }
                else
                {
                    string json;
                    using (StreamReader lector = new StreamReader(contexto.Request.InputStream, Encoding.UTF8))
                        json = lector.ReadToEnd();
                    Proceso proceso = new JavaScriptSerializer().Deserialize<Proceso>(json);
                    if (proceso.accion == "getXml")
                        respuesta = SiguienteSolicitud();
                    else
                    {
                        string archivo = Path.Combine(respuestas, DateTime.Now.ToString("yyyyMMddHHmmssfff-") + proceso.accion + ".json");
                        File.WriteAllText(archivo, json);
                    }
                    Console.WriteLine(proceso.accion + " -> " + (respuesta.accion ?? (respuesta.xml != null ? "xml" : "sin trabajo")));
                }

                byte[] cuerpo = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(respuesta));
                contexto.Response.ContentType = "application/json; charset=utf-8";
                contexto.Response.OutputStream.Write(cuerpo, 0, cuerpo.Length);
                contexto.Response.Close();
            }
        }

        private Proceso SiguienteSolicitud()
        {
            Proceso respuesta = new Proceso();
            FileInfo archivo = new DirectoryInfo(solicitudes).GetFiles()
                .OrderBy(f => f.LastWriteTimeUtc).ThenBy(f => f.Name).FirstOrDefault();
            if (archivo == null)
                return respuesta;

            if (archivo.Name == "getCertificados")
                respuesta.accion = "getCertificados";
            else
                respuesta.xml = File.ReadAllText(archivo.FullName, Encoding.UTF8);
            archivo.Delete();
            return respuesta;
        }
    }
}
