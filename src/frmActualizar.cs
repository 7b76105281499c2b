/*
 * Updates a set of native and .NET components at startup, driven by Aplicativo.ini in the folder
 * of the running executable. The Load handler reads the ini into a list of source folders, a sync
 * flag and an optional zip URL. When the form is shown, a BackgroundWorker runs Procesar off the
 * UI thread. Procesar downloads and unpacks the zip when a URL is set, and that replaces the
 * configured sources; for each source it stages the changed .dll, .exe and .ocx files, then
 * unregisters, replaces and re-registers each component. The shared error flag turns the status
 * red and stops the close timer, which otherwise exits the application after six ticks.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;
using System.Collections.Generic;

namespace ActualizarCALMELIN
{
    public partial class frmActualizar : Form
    {
        public frmActualizar()
        {
            InitializeComponent();
        }

        #region Private

        #region Variables

        /// <summary>
        /// Each entry pairs a source folder with its staging and install folders; AgregarRuta fills
        /// it during Load, and DescargarDLLS replaces its contents when a zip is downloaded.
        /// </summary>
        private List<Rutas> lstRutas = new List<Rutas>();
        /// <summary>
        /// Value of [RUTWEBAPL]; when it is not blank, the downloaded contents replace every folder
        /// read from the ini.
        /// </summary>
        private string urlDLL = string.Empty;
        private string directorioDescarga;

        /// <summary>
        /// Number of files staged for the current source, used as the progress bar maximum.
        /// </summary>
        private int progressInfo;
        private string directorio = string.Empty, directorioSistema = string.Empty, directorioWindows = string.Empty, directorioInicio = string.Empty;

        /// <summary>
        /// Value of [SINSERAPL]; when true, any difference in write time causes a copy, even an
        /// older source; otherwise only a newer source is copied.
        /// </summary>
        private bool sincronizar = false;
        /// <summary>
        /// While true, every progress report rescales the bar to progressInfo before setting its
        /// value.
        /// </summary>
        private bool clsInfo = true;
        /// <summary>
        /// Set by the catch in Procesar; read by UpdateStatus for the label colour and by the
        /// completion handler.
        /// </summary>
        private bool error = false;
        private string ejecutable;
        /// <summary>
        /// Counts tmrCerrar ticks toward the automatic exit.
        /// </summary>
        private int segundos = 0;

        #endregion

        /// <summary>
        /// Runs on the worker thread, so Procesar reaches the controls only through the
        /// Invoke-based helpers.
        /// </summary>
        private void bgWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            Procesar();
        }

        #region Eventos controles

        /// <summary>
        /// directorio must be set before the ini is parsed, because AgregarRuta builds its staging
        /// and install paths from it.
        /// </summary>
        private void frmActualizar_Load(object sender, EventArgs e)
        {
            ejecutable = Process.GetCurrentProcess().ProcessName.ToUpper();
            directorio = RutaAplicativoCALMELIN();
            directorioInicio = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            directorioSistema = Environment.GetFolderPath(Environment.SpecialFolder.SystemX86);
            directorioWindows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            directorioDescarga = directorioInicio + @"\CALMELIN_DLLS";

            if (!File.Exists(directorioInicio + @"\Aplicativo.ini"))
            {
                Application.Exit();
                return;
            }

            // Each bracketed tag line is followed by its value on the next line, and a tag is
            // matched anywhere in its line; a tag on the last line has no value and is ignored.
            // Repeated [RUTSERAPL] or [NETDLL] tags add more sources, while repeated [SINSERAPL]
            // or [RUTWEBAPL] keep the last value.
            string[] lines = File.ReadAllLines(directorioInicio + @"\Aplicativo.ini");
            for (int i = 0; i < lines.Length; i++)
            {
                if (string.IsNullOrWhiteSpace(lines[i])) continue;

                if (lines[i].IndexOf("[RUTSERAPL]") >= 0)
                {
                    if (i + 1 < lines.Length && Directory.Exists(lines[i + 1]))
                    {
                        AgregarRuta(lines[i + 1], false);
                    }
                }
                else if (lines[i].IndexOf("[NETDLL]") >= 0)
                {
                    if (i + 1 < lines.Length)
                    {
                        AgregarRuta(lines[i + 1],true);
                    }
                }
                else if (lines[i].IndexOf("[SINSERAPL]") >= 0)
                {
                    if (i + 1 < lines.Length)
                        sincronizar = lines[i + 1] == "1";
                }
                else if (lines[i].IndexOf("[RUTWEBAPL]") >= 0)
                {
                    if (i + 1 < lines.Length)
                        urlDLL = lines[i + 1];
                }
            }
            // Exits only when there is neither a URL nor any existing source folder; with a URL
            // the download supplies the folders.
            if (string.IsNullOrWhiteSpace(urlDLL))
            {
                if (lstRutas.Count < 1)
                {
                    Application.Exit();
                    return;
                }
            }
        }

        /// <summary>
        /// Missing folders are skipped silently. .NET sources stage in directorio\Tmp\Net and
        /// install into directorio\Net; the others stage in directorio\Tmp and install into the
        /// 32-bit system folder.
        /// </summary>
        private void AgregarRuta(string path, bool dllNet)
        {
            if (!Directory.Exists(path)) { return; }

                lstRutas.Add(new Rutas()
                {
                    RutaOrigen = path,
                    Net = dllNet,
                    RutaTemporal = dllNet ? this.directorio + @"\Tmp\Net" : this.directorio + @"\Tmp",
                    RutaDestino = dllNet ? this.directorio + @"\Net" : this.directorioSistema
                });
        }

        /// <summary>
        /// Tries the x86 Program Files path, then the plain Program Files path, and falls back to
        /// the folder of the running executable.
        /// </summary>
        private string RutaAplicativoCALMELIN()
        {
            string CALMELIN_path = "C:\\Program Files (x86)\\CALMELIN\\Sistema Integrado de Informacion\\";
            if (!Directory.Exists(CALMELIN_path))
                CALMELIN_path = "C:\\Program Files\\CALMELIN\\Sistema Integrado de Informacion\\";
            if (!Directory.Exists(CALMELIN_path))
                CALMELIN_path = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            return CALMELIN_path;
        }

        /// <summary>
        /// The download folder is deleted and recreated each run so ExtractToDirectory, which fails
        /// when a file already exists, always gets an empty target. The zip is expected to hold
        /// dlls\Dlls and dlls\Dlls-Net; a subfolder that is absent is skipped by AgregarRuta. Every
        /// failure throws to Procesar.
        /// </summary>
        private bool DescargarDLLS()
        {
            string rutaOrigen = directorioInicio;

            if (Directory.Exists(directorioDescarga))
                Directory.Delete(directorioDescarga, true);
            Directory.CreateDirectory(directorioDescarga);

            if (!string.IsNullOrWhiteSpace(urlDLL))
            {
                using (WebClient wbClient = new WebClient())
                {
                    rutaOrigen += @"\descargaDLL.zip";
                    if (File.Exists(rutaOrigen))
                        File.Delete(rutaOrigen);

                    wbClient.DownloadFile(new Uri(urlDLL), rutaOrigen);
                }

                SendMessage($"Descomprimiendo el archivo {rutaOrigen}");

                ZipFile.ExtractToDirectory(rutaOrigen, directorioDescarga);
                // Cleared first so the ini folders are not processed alongside the downloaded
                // ones.
                lstRutas.Clear();
                AgregarRuta(directorioDescarga + @"\dlls\Dlls", false);
                AgregarRuta(directorioDescarga + @"\dlls\Dlls-Net", true);
            }
            return true;
        }

        /// <summary>
        /// Any exception ends all remaining files and sources at once; components already replaced
        /// stay installed, and the message is shown in red.
        /// </summary>
        private void Procesar()
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(urlDLL))
                {
                    UpdateStatus("Descargando archivos...");
                    SendMessage($"Empezando proceso de descarga de dlls desde {urlDLL}...");
                    DescargarDLLS();
                }

                foreach (var rutas in lstRutas)
                {
                    if (rutas.Net) SendMessage("Empezando proceso de actualización de dlls Net...");
                    else SendMessage("Empezando proceso de actualización de dlls...");
                    if (string.IsNullOrWhiteSpace(rutas.RutaOrigen)) continue;
                    int progress = 0;
                    int count = 0;

                    #region Eliminar temporales

                    UpdateStatus("Eliminando temporales...");
                    // Emptied so the registration loop sees only files staged in this pass;
                    // CopiarArchivo does not overwrite, so a leftover file would make the copy
                    // throw.
                    if (Directory.Exists(rutas.RutaTemporal))
                    {
                        foreach (string fileName in Directory.GetFiles(rutas.RutaTemporal))
                        {
                            EliminarArchivo(fileName);
                        }
                    }
                    else
                        Directory.CreateDirectory(rutas.RutaTemporal);

                    #endregion // Eliminar temporales

                    #region Copiar temporales

                    UpdateStatus("Copiando archivos...");
                    foreach (string file in Directory.GetFiles(rutas.RutaOrigen).Where(s=> s.ToLower().EndsWith(".dll") || s.ToLower().EndsWith(".exe") || s.ToLower().EndsWith(".ocx")))
                    {
                        bool actualizar = false;
                        // An .exe is compared with and installed into directorio; a .dll or .ocx
                        // goes to the source's install folder.
                        string rutaCompleta = (Path.GetExtension(file).ToLower() != ".exe") ? rutas.RutaDestino : this.directorio;

                        if (!File.Exists(rutaCompleta + @"\" + Path.GetFileName(file)))
                            actualizar = true;

                        else
                        {
                            // When the running process name is ACTUALIZARSIDIGEX, every existing
                            // file is recopied whatever its timestamps.
                            if (this.ejecutable == "ACTUALIZARSIDIGEX")
                            {
                                actualizar = true;
                            }
                            // Compara por ultima modificación
                            else
                            {
                                // Source minus target write time, truncated to whole seconds. A
                                // source at 10:00:05 against a target at 10:00:02 gives 3 and is
                                // copied in both modes; a source two seconds older gives -2 and is
                                // copied only when syncing. A gap under one second truncates to 0
                                // and counts as equal.
                                var secondModified = (Int32)((File.GetLastWriteTime(file) - File.GetLastWriteTime(rutaCompleta + @"\" + Path.GetFileName(file))).TotalSeconds);
                                if (this.sincronizar == true)
                                    actualizar = (secondModified == 0) ? false : true;
                                else
                                    actualizar = (secondModified > 0) ? true : false;
                            }
                        }
                        if (actualizar == true)
                        {
                            // Copia archivos a temporal
                            SendMessage("Copiando el componente " + Path.GetFileName(file));
                            CopiarArchivo(file, rutas.RutaTemporal + @"\" + Path.GetFileName(file));
                            progress++;
                        }
                    }
                    #endregion // Copiar temporales

                    #region Desintalar dll/ocx

                    // The staged count becomes the bar maximum before any report, and count then
                    // runs from 1 to that number.
                    progressInfo = progress;
                    clsInfo = true;
                    UpdateStatus("Registrando componentes...");
                    // Reads the staging folder rather than the source, so it processes exactly the
                    // files staged above.
                    foreach (string file in Directory.GetFiles(rutas.RutaTemporal).Where(s => s.ToLower().EndsWith(".dll") || s.ToLower().EndsWith(".exe") || s.ToLower().EndsWith(".ocx")))
                    {
                        count++;
                        string destino;
                        if (Path.GetExtension(file).ToLower() == ".dll" || Path.GetExtension(file).ToLower() == ".ocx")
                        {
                            // desintalar
                            string respuesta = string.Empty;
                            destino = Path.Combine(rutas.RutaDestino, Path.GetFileName(file));

                            if (!Directory.Exists(rutas.RutaDestino))
                                Directory.CreateDirectory(rutas.RutaDestino);

                            SendMessage("Registrando el componente " + Path.GetFileName(destino));
                            // The old component is unregistered before it is deleted; a failed
                            // unregister or register throws and ends the whole run.
                            if (File.Exists(destino))
                            {
                                if (!RegistrarDll(rutas.Net, true, destino, out respuesta))
                                    throw new Exception("No se pudo desinstalar el componente " + destino);
                                // eliminar
                                EliminarArchivo(destino);
                            }
                            // copia archivo nuevo
                            CopiarArchivo(file, destino);
                            // instala
                            if (!RegistrarDll(rutas.Net, false, destino, out respuesta))
                                throw new Exception("No se pudo registrar el componente " + destino);

                        }
                        // copia a home de eje
                        else
                        {
                            // An .exe is not registered, only replaced in directorio.
                            destino = Path.Combine(this.directorio, Path.GetFileName(file));

                            // eliminar
                            if (File.Exists(destino))
                                EliminarArchivo(destino);

                            // copia 
                            CopiarArchivo(file, destino);
                        }
                        SendMessage("Se registró correctamente el componente en " + destino);
                        // count is passed as the percentage argument, but ProgressChanged uses it
                        // as an absolute position against progressInfo.
                        bgWorker.ReportProgress(count);
                    }

                    #endregion // Desintalar dll/ocx
                }
            }
            catch (Exception ex)
            {
                error = true;
                UpdateStatus(ex.Message);
            }
                
        }

        /// <summary>
        /// Starts the work once the window is visible, after Load has read the ini.
        /// </summary>
        private void frmActualizar_Shown(object sender, EventArgs e)
        {
            bgWorker.RunWorkerAsync();
        }

        #endregion

        #region Otros métodos

        /// <summary>
        /// A .NET assembly goes through the framework v4 RegAsm with /codebase to register or /u to
        /// unregister. A native file goes through regsvr32 /s, prefixed with /u to unregister.
        /// Success means exit code 0, and respuesta gets the captured standard output.
        /// </summary>
        private bool RegistrarDll(bool net, bool desinstalar, string destino, out string respuesta)
        {
            respuesta = string.Empty;

            // Exec file
            using (Process process = new Process())
            {
                string fileName, arguments;
                // RegAsm Si es archivo .NET
                if (net)
                {
                    fileName = Path.Combine(directorioWindows, @"Microsoft.NET\Framework\v4.0.30319\RegAsm");
                    arguments = '"' + destino + '"' + (desinstalar ? " /u" : " /codebase");
                }
                else // RegSvr
                {
                    fileName = "regsvr32";
                    arguments = ((desinstalar) ? " /u " : "") + @"/s " + '"' + destino + '"';
                }


                process.StartInfo = new ProcessStartInfo
                {
                    WindowStyle = ProcessWindowStyle.Hidden,
                    FileName = fileName,
                    Arguments = arguments,
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };
                process.Start();

                // Waits for the tool to finish, then reads its captured output.
                process.WaitForExit();

                respuesta = process.StandardOutput.ReadToEnd();

                return process.ExitCode == 0;
            }

        }

        /// <summary>
        /// Returns only once the file no longer exists, updating the status on every poll.
        /// </summary>
        private void EliminarArchivo(string fileName)
        {
            // Eliminar un archivo
            File.Delete(fileName);

            while (File.Exists(fileName))
            {
                UpdateStatus($"Esperando en eliminar {Path.GetFileName(fileName)}");
            }
        }

        /// <summary>
        /// File.Copy is called without overwrite, so the target must not exist, which is why
        /// callers delete it first. The method then polls until the target exists and its length
        /// matches the source.
        /// </summary>
        private void CopiarArchivo(string fileNameIn, string fileNameOut)
        {
            File.Copy(fileNameIn, fileNameOut);

            while (!File.Exists(fileNameOut))
            {
                UpdateStatus($"Esperando en copiar {Path.GetFileName(fileNameOut)}");
            }

            while (new FileInfo(fileNameIn).Length != new FileInfo(fileNameOut).Length)
            {
                UpdateStatus($"Esperando en copiar {Path.GetFileName(fileNameOut)}");
            }
        }

        /// <summary>
        /// Invoke blocks until the UI thread applies the change. The colour reflects error at the
        /// moment of the call, and the catch in Procesar sets error before reporting, so that
        /// message shows in red.
        /// </summary>
        private void UpdateStatus(string message)
        {
            this.lblMensaje.Invoke(new Action(() =>
            {
                if (this.error)
                    this.lblMensaje.ForeColor = Color.Red;
                else
                    this.lblMensaje.ForeColor = Color.Green;
                this.lblMensaje.Text = message;
            }
            ));
        }

        /// <summary>
        /// Adds a line break only once the log has text, then scrolls to the new line.
        /// </summary>
        private void SendMessage(string message)
        {
            this.rtbInfo.Invoke(new Action(() =>
            {
                if (!string.IsNullOrWhiteSpace(this.rtbInfo.Text))
                    this.rtbInfo.AppendText("\r\n" + message);
                else
                    this.rtbInfo.AppendText(message);

                this.rtbInfo.Refresh();
                this.rtbInfo.ScrollToCaret();
            }
            ));
        }

        /// <summary>
        /// Runs on the UI thread. While clsInfo is set, it resets Maximum to progressInfo and the
        /// value to 0 before applying the reported position.
        /// </summary>
        private void bgWorker_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            if (clsInfo)
            {
                pbBarra.Maximum = progressInfo;
                pbBarra.Value = 0;
            }
            pbBarra.Value = e.ProgressPercentage;
        }

        #endregion

        /// <summary>
        /// On error the timer is not started, so the window stays open with the red message.
        /// </summary>
        private void bgWorker_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            if (error) return;

            tmrCerrar.Enabled = true;
        }

        /// <summary>
        /// The countdown shows 5 on the first tick and 0 on the sixth, and the sixth tick, with
        /// segundos at 6, stops the timer and exits.
        /// </summary>
        private void tmrCerrar_Tick(object sender, EventArgs e)
        {
            segundos++;

            UpdateStatus("Proceso terminado. Cerrando ventana en [" + (6 - segundos).ToString() + "] segundos");

            if (segundos <= 5) return;

            tmrCerrar.Enabled = false;
            Application.Exit();
        }

        #endregion
    }
}
