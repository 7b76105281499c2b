/*
 * Integration tests that copy the built program into a fresh temporary install folder, write its
 * ini and run it under mono, then check the files it leaves behind. Each test lays out source and
 * installed files with chosen timestamps, calls Correr, and asserts on file contents and on the
 * list of registered paths. The registration list is a text file whose path goes to the process in
 * REGASM_REGISTRO and which Registrados reads back.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace Actualizar.Tests
{
    // Each test lays out an install folder of its own and runs the built exe as the README's start command does.
    public class ActualizarTests
    {
        /// <summary>
        /// BaseDirectory is the test output folder, such as tests/bin/Debug/&lt;framework&gt;/, so
        /// four steps up reach the repository root.
        /// </summary>
        private static readonly string raizRepo = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own temporary folder.
        /// </summary>
        private readonly string raiz = Directory.CreateTempSubdirectory("actualizar").FullName;
        private string App => Path.Combine(raiz, "app");
        private string Origen => Path.Combine(raiz, "origen");
        private string Registro => Path.Combine(raiz, "registro.txt");

        public ActualizarTests()
        {
            // The program must already be built in Debug for net48. Its whole output folder is
            // copied so the exe runs beside its own dependencies.
            string salida = Path.Combine(raizRepo, "src/bin/Debug/net48");
            Directory.CreateDirectory(App);
            foreach (string archivo in Directory.GetFiles(salida))
                File.Copy(archivo, Path.Combine(App, Path.GetFileName(archivo)));
        }

        // Writes the ini (when given), starts the exe and tells whether it closed by itself within the time-out.
        private bool Correr(string ini, string exe = "Actualizar.exe", int espera = 30000)
        {
            if (ini != null) File.WriteAllText(Path.Combine(App, "Aplicativo.ini"), ini);
            // The path is quoted so spaces in the temporary folder survive, and the process starts
            // in the repository's stubs folder.
            var inicio = new ProcessStartInfo("mono", $"\"{Path.Combine(App, exe)}\"") { WorkingDirectory = Path.Combine(raizRepo, "stubs") };
            // MONO_IOMAP=all makes mono match file paths without regard to case.
            inicio.Environment["MONO_IOMAP"] = "all";
            inicio.Environment["REGASM_REGISTRO"] = Registro;
            using (var proceso = Process.Start(inicio))
            {
                // On a time-out the process is killed and awaited, so it no longer holds files
                // while the test asserts. The method then returns false.
                if (proceso.WaitForExit(espera)) return true;
                proceso.Kill();
                proceso.WaitForExit();
                return false;
            }
        }

        /// <summary>
        /// The timestamp is set after the write, because writing resets it. The tests rely on these
        /// stamps to decide newer or older.
        /// </summary>
        private static void Escribir(string ruta, string contenido, DateTime fecha)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ruta));
            File.WriteAllText(ruta, contenido);
            File.SetLastWriteTime(ruta, fecha);
        }

        /// <summary>
        /// A missing list means nothing was registered.
        /// </summary>
        private string[] Registrados() => File.Exists(Registro) ? File.ReadAllLines(Registro) : new string[0];

        [Fact]
        public void SinIniTerminaSinEscribir()
        {
            // With no ini the exe must exit quickly and must not create a Tmp folder.
            var reloj = Stopwatch.StartNew();
            Assert.True(Correr(null));
            Assert.True(reloj.Elapsed < TimeSpan.FromSeconds(5));
            Assert.False(Directory.Exists(Path.Combine(App, "Tmp")));
        }

        [Fact]
        public void CarpetaClasicaReemplazaSoloExeMasNuevos()
        {
            // Stamps start one minute back, so every file predates the run.
            DateTime hoy = DateTime.Now.AddMinutes(-1);
            Escribir(Path.Combine(Origen, "nuevo.exe"), "MZ nuevo", hoy);
            Escribir(Path.Combine(App, "nuevo.exe"), "MZ viejo", hoy.AddHours(-1));
            Escribir(Path.Combine(Origen, "igual.exe"), "MZ nuevo", hoy.AddHours(-1));
            Escribir(Path.Combine(App, "igual.exe"), "MZ viejo", hoy);
            Escribir(Path.Combine(Origen, "nota.txt"), "texto", hoy);
            // The upper-case EXE checks that the extension match ignores case, while nota.txt
            // checks that non-exe files are skipped.
            Escribir(Path.Combine(Origen, "MAYUS.EXE"), "MZ mayus", hoy);

            Assert.True(Correr($"[RUTSERAPL]\n{Origen}\n"));

            Assert.Equal("MZ nuevo", File.ReadAllText(Path.Combine(App, "nuevo.exe")));
            Assert.Equal("MZ viejo", File.ReadAllText(Path.Combine(App, "igual.exe")));
            Assert.False(File.Exists(Path.Combine(App, "nota.txt")));
            Assert.Equal("MZ mayus", File.ReadAllText(Path.Combine(App, "MAYUS.EXE")));
        }

        [Fact]
        public void CarpetaNetCopiaYRegistraUnaVez()
        {
            DateTime hoy = DateTime.Now.AddMinutes(-1);
            string instalado = Path.Combine(App, "Net", "a.dll");
            Escribir(instalado, "MZ viejo", hoy.AddHours(-1));
            File.WriteAllText(Registro, instalado + "\n");
            Escribir(Path.Combine(Origen, "a.dll"), "MZ nuevo a", hoy);
            Escribir(Path.Combine(Origen, "b.dll"), "MZ nuevo b", hoy);

            Assert.True(Correr($"[NETDLL]\n{Origen}\n"));

            Assert.Equal("MZ nuevo a", File.ReadAllText(instalado));
            Assert.Equal("MZ nuevo b", File.ReadAllText(Path.Combine(App, "Net", "b.dll")));
            Assert.Equal(new[] { instalado, Path.Combine(App, "Net", "b.dll") }, Registrados().OrderBy(s => s));
        }

        [Fact]
        public void DescargaInstalaElZip()
        {
            var zip = new MemoryStream();
            using (var archivo = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                foreach (string nombre in new[] { "dlls/Dlls-Net/c.dll", "dlls/Dlls/d.exe" })
                    using (var escritor = new StreamWriter(archivo.CreateEntry(nombre).Open()))
                        escritor.Write("MZ " + nombre);
            }
            // Binding to port 0 asks the system for a free port, which is released and then reused
            // for the HTTP listener.
            var libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            int puerto = ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();
            using var servidor = new HttpListener();
            servidor.Prefixes.Add($"http://127.0.0.1:{puerto}/");
            servidor.Start();
            // Only one request is served, and it always returns the zip bytes.
            Task servir = servidor.GetContextAsync().ContinueWith(t =>
            {
                t.Result.Response.OutputStream.Write(zip.ToArray());
                t.Result.Response.Close();
            });

            Assert.True(Correr($"[RUTWEBAPL]\nhttp://127.0.0.1:{puerto}/dlls.zip\n"));
            // Confirms the exe actually fetched the zip.
            Assert.True(servir.Wait(5000));

            // Entries under Dlls-Net land in the Net folder and are registered, while those under
            // Dlls land in the install root.
            Assert.Equal("MZ dlls/Dlls-Net/c.dll", File.ReadAllText(Path.Combine(App, "Net", "c.dll")));
            Assert.Equal("MZ dlls/Dlls/d.exe", File.ReadAllText(Path.Combine(App, "d.exe")));
            Assert.Equal(new[] { Path.Combine(App, "Net", "c.dll") }, Registrados());
        }

        [Fact]
        public void SincronizarReemplazaUnArchivoMasViejo()
        {
            DateTime hoy = DateTime.Now.AddMinutes(-1);
            Escribir(Path.Combine(Origen, "x.exe"), "MZ origen", hoy.AddHours(-1));
            Escribir(Path.Combine(App, "x.exe"), "MZ instalado", hoy);

            // With [SINSERAPL] set to 1, an older source file still replaces a newer installed
            // one.
            Assert.True(Correr($"[RUTSERAPL]\n{Origen}\n[SINSERAPL]\n1\n"));

            Assert.Equal("MZ origen", File.ReadAllText(Path.Combine(App, "x.exe")));
        }

        [Fact]
        public void ActualizacionForzadaReemplazaUnArchivoIgual()
        {
            DateTime hoy = DateTime.Now.AddMinutes(-1);
            Escribir(Path.Combine(Origen, "x.exe"), "MZ origen", hoy);
            Escribir(Path.Combine(App, "x.exe"), "MZ instalado", hoy);
            // Run under this exe name, a source file with the same stamp is copied as well.
            File.Copy(Path.Combine(App, "Actualizar.exe"), Path.Combine(App, "ActualizarSIDIGEX.exe"));

            Assert.True(Correr($"[RUTSERAPL]\n{Origen}\n", "ActualizarSIDIGEX.exe"));

            Assert.Equal("MZ origen", File.ReadAllText(Path.Combine(App, "x.exe")));
        }

        [Fact]
        public void ComponenteRechazadoDejaLaVentanaAbierta()
        {
            Escribir(Path.Combine(Origen, "mal.dll"), "no es un ensamblado", DateTime.Now.AddMinutes(-1));

            // The exe must still be running after 15 seconds. The bad dll is copied but is not
            // added to the registration list.
            Assert.False(Correr($"[NETDLL]\n{Origen}\n", espera: 15000));

            Assert.True(File.Exists(Path.Combine(App, "Net", "mal.dll")));
            Assert.Empty(Registrados());
        }
    }
}
