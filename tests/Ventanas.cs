// Los trabajos del lanzador a través de su ventana: arranque, comprobación,
// actualización y «Jugar». La carpeta del lanzador es la de salida de las
// pruebas, compartida, así que van todas en esta clase, una tras otra.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Dranetix.Tests
{
    /// <summary>
    /// Drives the real launcher window through its jobs and checks the files it leaves in the
    /// shared output folder. Each test first writes launcher.ini, pointing either at a port nobody
    /// listens on or at the servidor.exe process started by Publicar. It then shows the window and
    /// pumps its messages until the private "jugar" button is enabled, and reads or drives private
    /// controls through reflection. Dispose stops the server and deletes every file and folder the
    /// tests create or check.
    /// </summary>
    public sealed class Ventanas : IDisposable
    {
        /// <summary>
        /// Static because every test works in the same output folder. launcher.ini, the launcher's
        /// own files and servidor.exe all live here.
        /// </summary>
        private static readonly string carpeta = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Only Publicar creates this folder, so Dispose checks that it exists before deleting it.
        /// </summary>
        private readonly string publicacion = Path.Combine(Path.GetTempPath(), "dranetix-pub-" + Guid.NewGuid().ToString("N"));
        private Process servidor;
        private Ventana ventana;

        public void Dispose()
        {
            if (ventana != null && !ventana.IsDisposed) ventana.Dispose();
            if (servidor != null)
            {
                servidor.Kill();
                servidor.Dispose();
            }
            if (Directory.Exists(publicacion)) Directory.Delete(publicacion, true);
            // File.Delete does not throw when a file is missing, so each name can be deleted
            // without checking. The folders below do need the Exists check.
            foreach (string f in new string[] { "launcher.ini", "launcher.log", "version.txt", "estado.txt", "partidas.txt", "algo.viejo", "opciones.txt", "bien.txt" })
                File.Delete(Path.Combine(carpeta, f));
            foreach (string d in new string[] { "datos", "perfiles" })
                if (Directory.Exists(Path.Combine(carpeta, d))) Directory.Delete(Path.Combine(carpeta, d), true);
        }

        [Fact]
        public void ArrancaLimpiaRestosYDejaJugarSinServidor()
        {
            // Nothing listens on that port, so the update check fails and the window must still
            // allow playing.
            ApuntarAPuertoCerrado();
            // This leftover file has to be gone once startup finishes.
            File.WriteAllText(Path.Combine(carpeta, "algo.viejo"), "resto");

            AbrirHastaJugar();

            Assert.Equal("No pude comprobar actualizaciones. Puedes jugar igual.", Estado());
            Assert.False(File.Exists(Path.Combine(carpeta, "algo.viejo")));
            Assert.Contains("---- arranque ", File.ReadAllText(Path.Combine(carpeta, "launcher.log")));
        }

        [Fact]
        public void ActualizaLoQueFaltaOEstaMal()
        {
            // The pairs set up three cases: opciones.txt exists locally with other content,
            // datos/mapa.txt is missing, and bien.txt already matches.
            Publicar("7", "opciones.txt", "contenido nuevo", "datos/mapa.txt", "mapa", "bien.txt", "ya estaba");
            File.WriteAllText(Path.Combine(carpeta, "opciones.txt"), "contenido viejo");
            string bien = Path.Combine(carpeta, "bien.txt");
            File.WriteAllText(bien, "ya estaba");
            DateTime fecha = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(bien, fecha);

            AbrirHastaJugar();

            Assert.Equal("Actualizado a la version 7.", Estado());
            Assert.Equal("contenido nuevo", File.ReadAllText(Path.Combine(carpeta, "opciones.txt")));
            Assert.Equal("mapa", File.ReadAllText(Path.Combine(carpeta, "datos", "mapa.txt")));
            Assert.Equal(fecha, File.GetLastWriteTimeUtc(bien));
            Assert.Equal("7", File.ReadAllText(Path.Combine(carpeta, "version.txt")));
        }

        [Fact]
        public void AlDiaNoPideMasQueLaVersion()
        {
            Publicar("7", "datos/mapa.txt", "mapa");
            // The local version already equals the published one. So the launcher must stop after
            // version.json and never fetch datos/mapa.txt.
            File.WriteAllText(Path.Combine(carpeta, "version.txt"), "7");

            AbrirHastaJugar();

            Assert.Equal("Cliente al dia (7).", Estado());
            Assert.False(File.Exists(Path.Combine(carpeta, "datos", "mapa.txt")));
        }

        [Fact]
        public void JugarAbreUnaVentanaPorCuentaYSeCierra()
        {
            ApuntarAPuertoCerrado();
            AbrirHastaJugar();

            Privado<NumericUpDown>("cuentas").Value = 3;
            Privado<CheckBox>("perfiles").Checked = true;
            Privado<Button>("jugar").PerformClick();

            string partidas = Path.Combine(carpeta, "partidas.txt");
            // The game processes append to the file on their own, so the test waits until all
            // three lines are there.
            Esperar(delegate { return File.Exists(partidas) && File.ReadAllLines(partidas).Length == 3; });
            string[] lineas = File.ReadAllLines(partidas);
            Assert.DoesNotContain("perfiles", lineas[0]);
            for (int i = 2; i <= 3; i++)
            {
                string propio = Path.Combine(carpeta, "perfiles", "ventana-" + i);
                Assert.Equal(propio, lineas[i - 1]);
                Assert.True(Directory.Exists(propio));
            }
            Assert.True(ventana.IsDisposed);
        }

        private void AbrirHastaJugar()
        {
            // Showing the window is what starts its startup work. The "jugar" button turning
            // enabled marks the end of that work.
            ventana = new Ventana();
            ventana.Show();
            Button jugar = Privado<Button>("jugar");
            Esperar(delegate { return jugar.Enabled; });
        }

        private string Estado()
        {
            return Privado<Label>("estado").Text;
        }

        private T Privado<T>(string nombre)
        {
            // If no private instance field has that name, GetField returns null and the GetValue
            // call throws NullReferenceException.
            return (T)typeof(Ventana).GetField(nombre, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ventana);
        }

        /// <summary>
        /// Runs the window's pending messages with DoEvents between 20 ms sleeps, so work the
        /// window does on its own thread can complete. The check fails the test once 30 seconds
        /// have passed.
        /// </summary>
        private static void Esperar(Func<bool> hecho)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!hecho())
            {
                Assert.True(sw.Elapsed.TotalSeconds < 30, "tiempo agotado");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        private static int PuertoLibre()
        {
            // Port 0 lets the system pick a free port. The listener is stopped right away, so the
            // port is closed when it is returned.
            TcpListener oyente = new TcpListener(IPAddress.Loopback, 0);
            oyente.Start();
            int puerto = ((IPEndPoint)oyente.LocalEndpoint).Port;
            oyente.Stop();
            return puerto;
        }

        private static void ApuntarA(string url)
        {
            File.WriteAllText(Path.Combine(carpeta, "launcher.ini"), "base=" + url + "\n");
        }

        private static void ApuntarAPuertoCerrado()
        {
            ApuntarA("http://127.0.0.1:" + PuertoLibre() + "/cliente/");
        }

        // Escribe la publicación (version.txt y pares ruta, contenido bajo
        // archivos/), arranca el servidor sustituto y apunta launcher.ini a él.
        private void Publicar(string version, params string[] ficheros)
        {
            Directory.CreateDirectory(publicacion);
            File.WriteAllText(Path.Combine(publicacion, "version.txt"), version);
            // ficheros holds path and content pairs. An odd count makes ficheros[i + 1] throw
            // IndexOutOfRangeException.
            for (int i = 0; i < ficheros.Length; i += 2)
            {
                string ruta = Path.Combine(publicacion, "archivos", ficheros[i]);
                Directory.CreateDirectory(Path.GetDirectoryName(ruta));
                File.WriteAllText(ruta, ficheros[i + 1]);
            }

            int puerto = PuertoLibre();
            string url = "http://127.0.0.1:" + puerto + "/cliente/";
            // The folder is quoted so that a temporary path with spaces stays one argument. The
            // arguments are the folder and then the port.
            ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(carpeta, "servidor.exe"), "\"" + publicacion + "\" " + puerto);
            psi.UseShellExecute = false;
            // The server writes a line for every request. BeginOutputReadLine keeps draining the
            // redirected output so those writes do not stall once the pipe buffer fills.
            psi.RedirectStandardOutput = true;
            servidor = Process.Start(psi);
            servidor.BeginOutputReadLine();
            // Polls version.json until the server answers. A WebException means it is not
            // listening yet.
            Esperar(delegate
            {
                try
                {
                    using (WebClient w = new WebClient()) w.DownloadString(url + "version.json");
                    return true;
                }
                catch (WebException) { return false; }
            });
            // launcher.ini is only written after the server has answered, so the window never
            // starts against a port that is not ready.
            ApuntarA(url);
        }
    }
}
