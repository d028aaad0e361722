extern alias stub;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Web.Script.Serialization;
using stub::ConfiguracionFA;

namespace FirmaElectronicaV2.Tests
{
    // Starts the tray program once, from its entry point, against the stand-in service of
    // stubs/ConfiguracionFA, with the test certificate in the user's store.
    public class ProgramaEnMarcha : IDisposable
    {
        public const string Titular = "Juan Perez Soto";
        /// <summary>
        /// A random folder under the temp path, so each run starts with empty solicitudes and
        /// respuestas folders, which Servicio creates inside it.
        /// </summary>
        private readonly string carpeta = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        public readonly X509Certificate2 Certificado;
        private readonly Servicio servicio;

        public ProgramaEnMarcha()
        {
            // Mono's certmgr puts the certificate and its key into the user's store (CurrentUser\My).
            string pfx = Path.Combine(Path.GetDirectoryName(typeof(ProgramaEnMarcha).Assembly.Location), "prueba.pfx");
            // WaitForExit makes sure the certificate is in the store before the program starts and
            // can list it.
            Process.Start(new ProcessStartInfo("certmgr", "-add -c -p prueba My \"" + pfx + "\"") { UseShellExecute = false, RedirectStandardOutput = true }).WaitForExit();
            // The same PFX is loaded here so tests can verify signatures with it and Dispose can
            // remove it from the store.
            Certificado = new X509Certificate2(pfx, "prueba");
            servicio = new Servicio(carpeta);
            servicio.Iniciar();

            // As a background thread it does not keep the test process alive. The apartment state
            // must be set before Start, because it cannot be changed afterwards.
            Thread programa = new Thread(() => typeof(Proceso).Assembly.EntryPoint.Invoke(null, null)) { IsBackground = true };
            programa.SetApartmentState(ApartmentState.STA);
            programa.Start();
        }

        // Hands the service one piece of work and waits for what the program posts back.
        public Proceso Enviar(string nombre, string contenido)
        {
            string respuestas = Path.Combine(carpeta, "respuestas");
            // A reply is detected as any file beyond this count.
            int antes = Directory.GetFiles(respuestas).Length;
            string archivo = Path.Combine(carpeta, nombre);
            // The file is written outside solicitudes and then moved in, so the service, which
            // takes the oldest file there, never reads a half-written one.
            File.WriteAllText(archivo, contenido);
            File.Move(archivo, Path.Combine(carpeta, "solicitudes", nombre));

            // Polls every 100 ms for up to 300 rounds, about 30 seconds, before throwing
            // TimeoutException.
            for (int i = 0; i < 300; i++)
            {
                string[] archivos = Directory.GetFiles(respuestas).OrderBy(f => f).ToArray();
                if (archivos.Length > antes)
                {
                    // A short pause gives the service time to finish writing the file it has just
                    // created.
                    Thread.Sleep(100);
                    // Response names begin with a yyyyMMddHHmmssfff timestamp, so the last name in
                    // sorted order is the newest post.
                    return new JavaScriptSerializer().Deserialize<Proceso>(File.ReadAllText(archivos.Last()));
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException("El programa no respondió a " + nombre);
        }

        public void Dispose()
        {
            servicio.Detener();
            using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Remove(Certificado);
            }
            Directory.Delete(carpeta, true);
        }
    }
}
