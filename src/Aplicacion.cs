/*
 * Runs a tray-icon program that keeps polling a local HTTP service for work and answers it. A
 * BackgroundWorker runs ConectaServicio.getXml until the service returns either an XML payload or
 * a request for certificates. The completion handler then either posts the current user's
 * certificates (holder name and RUT), or signs each base64 Actuacion in the payload with the named
 * certificate and posts the signed result back. After that it starts the worker again. Progress
 * reports switch the tray icon and tooltip between ready and unavailable, and the close menu item
 * notifies the service before exiting.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using System.ComponentModel;
using System.Net;
using System.Web.Script.Serialization;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;

namespace FirmaElectronicaV2
{

    internal class Aplicacion : ApplicationContext
    {
        private NotifyIcon TrayIcon;
        private ContextMenuStrip TrayIconContextMenu;
        private ToolStripMenuItem CloseMenuItem;
        public ToolStripMenuItem InitServiceItem { get; private set; }
        private BackgroundWorker BackWork;
        public ToolStripMenuItem InitAuto { get; private set; }
        /// <summary>
        /// Shown only in the balloon text built in InitializeComponent.
        /// </summary>
        private string version = "1.0";
        public Aplicacion()
        {
            // Hides the icon on exit so it is not left behind in the notification area.
            Application.ApplicationExit += new EventHandler(OnApplicationExit);
            InitializeComponent();
            TrayIcon.Visible = true;
        }

        /// <summary>
        /// Builds the tray icon, its menu and the worker. The last step starts the first poll, so
        /// every worker handler must be wired before iniciaProceso is called.
        /// </summary>
        private void InitializeComponent()
        {
            TrayIcon = new NotifyIcon();
            TrayIcon.BalloonTipIcon = ToolTipIcon.Info;
            TrayIcon.BalloonTipText = "Firma Electrónica Avanzada - Empresa en un día V " + version;
            TrayIcon.BalloonTipTitle = "Registro Central";
            TrayIcon.Icon = Properties.Resources.ico4;
            TrayIcon.DoubleClick += new EventHandler(TrayIcon_DoubleClick);
            TrayIconContextMenu = new ContextMenuStrip();
            CloseMenuItem = new ToolStripMenuItem();
            InitServiceItem = new ToolStripMenuItem();
            InitAuto = new ToolStripMenuItem();

            TrayIconContextMenu.SuspendLayout();
            TrayIconContextMenu.Items.AddRange(new ToolStripItem[] {
                CloseMenuItem,
                InitServiceItem
            });

            TrayIconContextMenu.Name = "TrayIconContextMenu";
            TrayIconContextMenu.Size = new System.Drawing.Size(153, 70);

            CloseMenuItem.Name = "CloseMenuItem";
            CloseMenuItem.Size = new System.Drawing.Size(152, 22);
            CloseMenuItem.Text = "Cerrar aplicación de firma";
            CloseMenuItem.Click += new EventHandler(CloseMenuItem_Click);

            InitServiceItem.Name = "InitServiceItem";
            InitServiceItem.Size = new System.Drawing.Size(152, 22);
            InitServiceItem.Text = "Configuración";
            InitServiceItem.Click += new EventHandler(InitServiceItem_Click);

            TrayIconContextMenu.ResumeLayout(false);
            TrayIcon.ContextMenuStrip = TrayIconContextMenu;

            BackWork = new BackgroundWorker();
            BackWork.WorkerReportsProgress = true;
            BackWork.DoWork += new DoWorkEventHandler(BackWork_DoWork);
            BackWork.ProgressChanged += new ProgressChangedEventHandler(BackWork_ProgressChanged);
            BackWork.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BackWork_RunWorkerCompleted);
            iniciaProceso();
        }

        /// <summary>
        /// Each round passes a fresh ConectaServicio as the worker argument. RunWorkerAsync throws
        /// if the worker is still busy, so it is called only at startup and from the completion
        /// handler, once the previous run has ended.
        /// </summary>
        private void iniciaProceso()
        {
            ConectaServicio cs = new ConectaServicio();
            BackWork.RunWorkerAsync(cs);
        }

        /// <summary>
        /// Reads the current user's personal store. Each certificate whose subject has a CN
        /// followed by a comma yields one Certificado; the others are skipped. Any exception ends
        /// the scan, and the certificates collected so far are returned.
        /// </summary>
        private List<Certificado> getCertificados()
        {
            List<Certificado> LstCert = new List<Certificado>();
            try
            {
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);
                foreach (X509Certificate2 cert in store.Certificates)
                {
                    Certificado certificado = new Certificado();

                    string subjectName = cert.SubjectName.Name;
                    string titular = "";
                    string RUT = "";

                    // IndexOf finds the first "CN" text anywhere in the subject. For example,
                    // "CN=Holder Name, O=Org" is cut to "CN=Holder Name", which gives titular
                    // "Holder Name". A CN that is the last component has no comma after it, so its
                    // certificate is not added.
                    int idx = subjectName.IndexOf("CN");
                    if (idx > -1)
                    {
                        subjectName = subjectName.Substring(idx, subjectName.Length - idx);
                        idx = subjectName.IndexOf(",");
                        if (idx > -1)
                        {
                            subjectName = subjectName.Substring(0, idx);
                            titular = subjectName.Replace("CN=", "").Trim();

                            // When the certificate has no extension with this OID, RUT stays empty
                            // but the certificate is still listed.
                            var ext = cert.Extensions["2.5.29.17"];
                            if (ext != null)
                            {
                                var ASNData = ext.RawData;
                                // The raw extension bytes are decoded as text and scanned one
                                // character at a time. Only characters whose ASCII code is a
                                // digit, a '-', or a 'K' (a lowercase k also passes through
                                // ToUpper) are appended to RUT.
                                var txt = Encoding.UTF8.GetString(ASNData);
                                string valor = "";
                                int value = 0;
                                for (int i = 0; i < txt.Length; i++)
                                {
                                    valor = txt.Substring(i, 1);
                                    value = Encoding.ASCII.GetBytes(valor)[0];
                                    if ((value >= 48 && value <= 57) || value == 45 || value == 75 || valor.ToUpper() == "K") RUT = RUT + valor;
                                }
                                // Each pass drops one leading '0' or '-'. The loop stops at the
                                // first other character, or when i reaches the shrinking length.
                                // Example: "0-12345678-K" loses '0' and then '-', and stops at
                                // '1', leaving "12345678-K".
                                for (int i = 0; i < RUT.Length; i++)
                                {
                                    if (RUT.Substring(0, 1) == "0" || RUT.Substring(0, 1) == "-") RUT = RUT.Substring(1, RUT.Length - 1);
                                    else break;
                                }
                                // A 9-character result is left-padded to 10, e.g. "1234567-8"
                                // becomes "01234567-8".
                                if (RUT.Length == 9) RUT = "0" + RUT;
                            }
                            certificado.titular = titular;
                            certificado.RUT = RUT;
                            LstCert.Add(certificado);
                        }
                    }
                }

            }
            catch (Exception ex)
            {

            }
            return LstCert;
        }
        private void BackWork_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;
            // getXml loops until it has set e.Result, so this run ends only once the service has
            // sent work.
            ConectaServicio clase = (ConectaServicio)e.Argument;

            clase.getXml(worker, e);
        }

        private void BackWork_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The result is either the literal "getCertificados" or the string taken from the
            // service reply's xml field.
            string result = e.Result.ToString();

            if (result == "getCertificados")
            {
                List<Certificado> lst = getCertificados();
                Proceso proceso = new Proceso();
                proceso.certificados = lst;
                // The service is told which operation this message answers through accion; the
                // certificate list travels in certificados.
                proceso.accion = "setCertificados";
                proceso.error = "";

                try
                {
                    string responseFromServer = "";
                    string url = "http://localhost:3063/FirmaElectronica/values";
                    string json = new JavaScriptSerializer().Serialize(proceso);
                    // Preparo la peticion (datos, headers, etc.)
                    using (WebClient wc = new WebClient())
                    {
                        wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                        wc.Headers[HttpRequestHeader.ContentEncoding] = "UTF-8";
                        wc.Encoding = Encoding.UTF8;
                        responseFromServer = wc.UploadString(url, "POST", json);
                        Proceso respuesta = new JavaScriptSerializer().Deserialize<Proceso>(responseFromServer);

                    }
                }
                catch (Exception ex)
                {
                }
            }
            else
            {
                string[] listado;
                string xml = e.Result.ToString();

                // The payload is expected as "titular[###]xml". Without an IdNodo it becomes
                // "[###]", so both parts are empty. firmar then throws on the empty xml and
                // reports "Error al firmar" to the service.
                if (xml.IndexOf("IdNodo") < 0)
                {
                    xml = "[###]";
                }
                listado = xml.Split(new string[] { "[###]" }, StringSplitOptions.None);
                firmar(listado[1], listado[0]);
            }
            // Polling resumes after each handled result.
            iniciaProceso();
        }

        /// <summary>
        /// getXml reports about once per second. An empty error shows the ready icon; any message
        /// shows the unavailable icon and text.
        /// </summary>
        private void BackWork_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            TrayIcon.Icon = Properties.Resources.ico3;
            TrayIcon.Text = "Preparado para firmar";

            ConectaServicio.CurrentState state = (ConectaServicio.CurrentState)e.UserState;
            if (state.error != "")
            {
                TrayIcon.Text = "Servicio no disponible";
                TrayIcon.Icon = Properties.Resources.ico4;
            }
        }

        /// <summary>
        /// Launches ConfiguracionFA.exe from the FAvanzada folder under Program Files (x86) with
        /// the argument "iniciaServicio". If the start fails, a message is shown.
        /// </summary>
        private void InitServiceItem_Click(object sender, EventArgs e)
        {
            try
            {
                string path = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\FAvanzada\";
                Process.Start(path + "ConfiguracionFA.exe", "iniciaServicio");
            }
            catch (Exception ex) { MessageBox.Show("No se pudo iniciar el servicio", "Registro Central"); }
        }

        private void OnApplicationExit(object sender, EventArgs e)
        {
            TrayIcon.Visible = false;
        }

        private void TrayIcon_DoubleClick(object sender, EventArgs e)
        {
            TrayIcon.ShowBalloonTip(10000);
        }

        /// <summary>
        /// The confirmation defaults to No. On Yes it asks the service to finish with a GET,
        /// ignores any failure, and exits; OnApplicationExit then hides the icon.
        /// </summary>
        private void CloseMenuItem_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show("Está seguro que desea cerrar la aplicacion?", "Confirmar", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
            {
                try
                {
                    string url = "http://localhost:3063/FirmaElectronica/values/finalizaAplicacion";
                    var httpWebRequest = WebRequest.Create(url);
                    httpWebRequest.Method = "GET";

                    var httpResponse = httpWebRequest.GetResponse();
                }
                catch { }
                Application.Exit();
            }
        }

        /// <summary>
        /// Reads the first IdNodo and every Actuacion inside the first Actuaciones. Each Actuacion
        /// is base64 of UTF-8 XML; it is signed, re-encoded and wrapped as &lt;Actuacion
        /// id="..."&gt;. All of them are sent together with accion "xmlFirmado". Any exception,
        /// such as invalid base64, missing elements or empty xml, sends "Error al firmar" with
        /// empty xml instead.
        /// </summary>
        private void firmar(string xml, string titular)
        {
            bool error = false;
            string mysalida = "";
            Proceso respuesta = new Proceso();
            try
            {
                // The name's bytes in the system default code page are decoded as UTF-8. The
                // result is what GetCertificateBySubject compares with certificate simple names.
                titular = Encoding.UTF8.GetString(Encoding.Default.GetBytes(titular));
                if (xml != "")
                {
                    System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                    doc.LoadXml(xml);
                    System.Xml.XmlNodeList elemListIdNodo = doc.GetElementsByTagName("IdNodo");
                    string IdNodo = elemListIdNodo[0].InnerText;

                    System.Xml.XmlNodeList elemListAct = doc.GetElementsByTagName("Actuaciones");
                    System.Xml.XmlNodeList elemListA = ((System.Xml.XmlElement)elemListAct[0]).GetElementsByTagName("Actuacion");
                    string xmlFile = "", salida = "";
                    foreach (System.Xml.XmlElement elemActuacion in elemListA)
                    {
                        string Actuacion = elemActuacion.InnerText;
                        byte[] nuevaActuacion = Convert.FromBase64String(Actuacion);
                        xmlFile = Encoding.UTF8.GetString(nuevaActuacion);
                        string elUri = "";
                        // "0" is the output id when no known root tag is found. An empty elUri
                        // means the whole document is referenced.
                        string elUriSalida = "0";
                        // Example: with <Sociedad id="S1"> and IdNodo "N7", elUriSalida becomes
                        // "S1" and elUri becomes "S1,N7", so Sign references "#S1" and "#N7".
                        // Everything up to '>' is kept after the quotes are removed, so any
                        // further attributes stay in the id.
                        if (xmlFile.IndexOf("<Sociedad id=") > -1)
                        {
                            int ind = xmlFile.IndexOf("<Sociedad id=");
                            int ind2 = xmlFile.IndexOf(">", ind);
                            elUriSalida = xmlFile.Substring(ind, ind2 - ind);
                            elUriSalida = elUriSalida.Replace("<Sociedad id=", "").Replace("\"", "");
                            elUri = elUriSalida + "," + IdNodo;
                        }
                        else if (xmlFile.IndexOf("<Rectificacion id=") > -1)
                        {
                            int ind = xmlFile.IndexOf("<Rectificacion id=");
                            int ind2 = xmlFile.IndexOf(">", ind);
                            elUriSalida = xmlFile.Substring(ind, ind2 - ind);
                            elUriSalida = elUriSalida.Replace("<Rectificacion id=", "").Replace("\"", "");
                            elUri = elUriSalida + "," + IdNodo;
                        }
                        else if (xmlFile.IndexOf("<Saneamiento id=") > -1)
                        {
                            int ind = xmlFile.IndexOf("<Saneamiento id=");
                            int ind2 = xmlFile.IndexOf(">", ind);
                            elUriSalida = xmlFile.Substring(ind, ind2 - ind);
                            elUriSalida = elUriSalida.Replace("<Saneamiento id=", "").Replace("\"", "");
                            elUri = elUriSalida + "," + IdNodo;
                        }
                        // A RegistroAnotaciones document is always signed as a whole. elUriSalida
                        // still keeps any id found above for the output wrapper.
                        if (xmlFile.IndexOf("<RegistroAnotaciones") > -1)
                        {
                            elUri = "";
                        }

                        xmlFile = Sign(xmlFile, titular, elUri);
                        // Sign reports failure as text starting with "Error.-" rather than by
                        // throwing. The loop keeps going, and the last such message replaces the
                        // XML in the reply.
                        if (xmlFile.IndexOf("Error.-") > -1)
                        {
                            error = true;
                            mysalida = xmlFile;
                        }

                        byte[] nuevo = System.Text.Encoding.UTF8.GetBytes(xmlFile);
                        xmlFile = Convert.ToBase64String(nuevo);
                        salida = salida + "<Actuacion id=\"" + elUriSalida + "\">" + xmlFile + "</Actuacion>";
                    }
                    salida = "<Actuaciones>" + salida + "</Actuaciones>";

                    respuesta.accion = "xmlFirmado";
                    respuesta.xml = salida;
                    if (error)
                    {
                        respuesta.error = mysalida;
                        respuesta.xml = "";
                    }
                    sendData(respuesta);
                }
                else
                {
                    throw new Exception("");
                }
            }
            catch (Exception ex)
            {
                respuesta.accion = "xmlFirmado";
                respuesta.error = "Error al firmar";
                respuesta.xml = "";
                sendData(respuesta);
            }
        }

        /// <summary>
        /// Normalizes the declaration and line endings, then loads the document with whitespace
        /// preserved. It verifies each existing XML-DSig Signature, adds an enveloped signature
        /// with one reference per comma-separated Uri entry, and appends it to the root element. It
        /// returns the serialized document, or an "Error.-" message on any failure.
        /// </summary>
        private string Sign(string FileXml, string SubjectName, string Uri)
        {
            string salida = "";
            try
            {
                FileXml = FileXml.Replace("<?xml version=\"1.0\"?>", "<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                FileXml = FileXml.Replace("\r", "");
                // "S1,N7" gives two references, "#S1" and "#N7". An empty Uri splits into one
                // empty entry, which gives a single reference with Uri "" that covers the whole
                // document.
                string[] lista = Uri.Split(',');
                // When no certificate matches, this is null and the key access below throws. The
                // catch then turns that into an Error.- message.
                var certificate = GetCertificateBySubject(SubjectName);

                var doc = new System.Xml.XmlDocument();
                // Whitespace must survive loading, or existing signatures would fail to verify and
                // the new digest would not match the text written out.
                doc.PreserveWhitespace = true;
                doc.LoadXml(FileXml);

                // Each signature already present is checked against the key in its own KeyInfo.
                // The first one that fails aborts signing.
                System.Xml.XmlNodeList Elements = doc.GetElementsByTagName("Signature", "http://www.w3.org/2000/09/xmldsig#");
                if (Elements.Count > 0)
                {
                    for (int i = 0; i < Elements.Count; ++i)
                    {
                        // The custom class lets "#id" references resolve through the extra
                        // attribute names it knows.
                        var SignedDoc = new CustomIdSignedXml(doc);
                        SignedDoc.LoadXml((System.Xml.XmlElement)Elements[i]);
                        if (!SignedDoc.CheckSignature())
                            return "Error.- No se pudo validar una de las firmas";
                    }
                }

                var signedXml = new CustomIdSignedXml(doc);

                signedXml.SigningKey = certificate.GetRSAPrivateKey();

                foreach (string toSign in lista)
                {
                    var reference = new System.Security.Cryptography.Xml.Reference();
                    if (Uri == "")
                        reference.Uri = "";
                    else
                        reference.Uri = "#" + toSign;
                    // The enveloped transform leaves the signature element out of the digest. This
                    // is needed because the signature is appended inside the very document it
                    // signs.
                    var env = new System.Security.Cryptography.Xml.XmlDsigEnvelopedSignatureTransform();
                    reference.AddTransform(env);

                    signedXml.AddReference(reference);
                }

                var keyInfo = new System.Security.Cryptography.Xml.KeyInfo();

                var rsaKey = certificate.GetRSAPrivateKey();
                // KeyInfo carries the RSA public key value, followed by the X509 data with the
                // certificate and its subject name.
                keyInfo.AddClause(new System.Security.Cryptography.Xml.RSAKeyValue(rsaKey));

                var keyData = new System.Security.Cryptography.Xml.KeyInfoX509Data(certificate);

                var issuer = new System.Security.Cryptography.Xml.X509IssuerSerial();
                issuer.IssuerName = certificate.IssuerName.ToString();
                issuer.SerialNumber = certificate.SerialNumber;

                keyData.AddSubjectName(certificate.Subject.ToString());

                keyInfo.AddClause(keyData);

                signedXml.KeyInfo = keyInfo;

                signedXml.ComputeSignature();

                var xmlDigitalSignature = signedXml.GetXml();
                // ImportNode is needed because GetXml returns an element that belongs to another
                // document.
                doc.DocumentElement.AppendChild(doc.ImportNode(xmlDigitalSignature, true));


                var sw = new StringWriter();
                var xmlTextWriter = new System.Xml.XmlTextWriter(sw);
                doc.WriteTo(xmlTextWriter);
                salida = sw.ToString();
            }
            catch (Exception exc)
            {
                string mensaje = exc.Message;
                // Accented vowels and ñ are replaced by plain letters, and the message is then
                // re-encoded the same way as titular.
                mensaje = mensaje.Replace("á", "a").Replace("é", "e").Replace("í", "i").Replace("ó", "o").Replace("ú", "u").Replace("ñ", "n");
                salida = "Error.- No se pudo firmar XML.- " + mensaje;
                salida = Encoding.UTF8.GetString(Encoding.Default.GetBytes(salida));
            }
            return salida;
        }

        /// <summary>
        /// Returns the first certificate in the current user's personal store whose simple name
        /// exactly equals the given text, or null if there is none. Any match stops the scan.
        /// </summary>
        private X509Certificate2 GetCertificateBySubject(string CertificateSubject)
        {
            X509Store x509Store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            X509Certificate2 cert = null;

            x509Store.Open(OpenFlags.ReadOnly);
            foreach (X509Certificate2 _cert in x509Store.Certificates)
            {
                if (_cert.GetNameInfo(X509NameType.SimpleName, false) == CertificateSubject)
                {
                    cert = _cert;
                    break;
                }
            }
            x509Store.Close();

            return cert;
        }

        /// <summary>
        /// Posts the message as JSON and returns true only when the reply's accion is "ok". Any
        /// other reply, or any failure, shows a message box and returns false.
        /// </summary>
        private bool sendData(Proceso proceso)
        {
            string responseFromServer = "";
            try
            {
                string url = "http://localhost:3063/FirmaElectronica/values";
                var json = new JavaScriptSerializer().Serialize(proceso);
                // Preparo la peticion (datos, headers, etc.)
                using (WebClient wc = new WebClient())
                {
                    wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                    responseFromServer = wc.UploadString(url, "POST", json);
                    Proceso respuesta = new JavaScriptSerializer().Deserialize<Proceso>(responseFromServer);
                    if (respuesta.accion == "ok")
                    {
                        return true;
                    }
                    else
                    {
                        throw new Exception("Error al enviar XML");
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message);
                return false;
            }
            
        }
    }
}
