/*
 * Polls the local service on the worker thread, posting accion "getXml" about once per second. It
 * stops when a reply carries a non-empty xml or accion "getCertificados", and stores that value in
 * e.Result for the completion handler. Each attempt reports a CurrentState whose error is empty on
 * a reply and holds a message when the request failed.
 */
using System.ComponentModel;
using System.Net;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace FirmaElectronicaV2
{
    class ConectaServicio
    {
        public void getXml(BackgroundWorker worker, DoWorkEventArgs e)
        {
            CurrentState cState = new CurrentState();
            bool isOk = false;
            string xmlResponse = "";

            Proceso proceso = new Proceso();
            string url = "http://localhost:3063/FirmaElectronica/values";

            proceso.accion = "getXml";
            string json = new JavaScriptSerializer().Serialize(proceso);
            do
            {
                try
                {
                    using (WebClient wc = new WebClient())
                    {
                        wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                        xmlResponse = wc.UploadString(url, "POST", json);
                        // An empty reply leaves isOk false, so the loop polls again.
                        if (xmlResponse != "")
                        {
                            Proceso respuesta = new JavaScriptSerializer().Deserialize<Proceso>(xmlResponse);
                            if (respuesta.xml != null && respuesta.xml != "")
                            {
                                e.Result = respuesta.xml;
                                isOk = true;
                            }
                            // When a reply has both an xml value and this accion, the accion
                            // overwrites e.Result because it is set later.
                            if (respuesta.accion == "getCertificados")
                            {
                                e.Result = respuesta.accion;
                                isOk = true;
                            }
                        }

                        cState.error = "";
                        worker.ReportProgress(0, cState);
                        // The pause also follows a successful reply before the loop exits.
                        System.Threading.Thread.Sleep(1000);
                    }
                }
                catch
                {
                    e.Result = "";
                    cState.error = "Error: Sin conexión al servidor";
                    worker.ReportProgress(0, cState);
                    System.Threading.Thread.Sleep(1000);
                }
            } while (!isOk);
            // The final report reuses the last state, so the tray reflects the last attempt.
            worker.ReportProgress(100, cState);
        }

        /// <summary>
        /// Sent as UserState with every report; the same instance is reused across attempts.
        /// </summary>
        public class CurrentState
        {
            public bool xml = false;
            public string error = "";
        }
    }
}
