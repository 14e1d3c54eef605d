// Los trabajos del lanzador a través de su ventana. La carpeta del lanzador
// es la de salida de las pruebas, compartida, así que van todas en esta clase,
// una tras otra.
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
    public sealed class Ventanas : IDisposable
    {
        private static readonly string carpeta = AppDomain.CurrentDomain.BaseDirectory;
        private Ventana ventana;

        public void Dispose()
        {
            if (ventana != null && !ventana.IsDisposed) ventana.Dispose();
            foreach (string f in new string[] { "launcher.ini", "launcher.log", "version.txt", "estado.txt", "algo.viejo" })
                File.Delete(Path.Combine(carpeta, f));
        }

        [Fact]
        public void ArrancaLimpiaRestosYDejaJugarSinServidor()
        {
            ApuntarAPuertoCerrado();
            File.WriteAllText(Path.Combine(carpeta, "algo.viejo"), "resto");

            AbrirHastaJugar();

            Assert.Equal("No pude comprobar actualizaciones. Puedes jugar igual.", Estado());
            Assert.False(File.Exists(Path.Combine(carpeta, "algo.viejo")));
            Assert.Contains("---- arranque ", File.ReadAllText(Path.Combine(carpeta, "launcher.log")));
        }

        private void AbrirHastaJugar()
        {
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
            return (T)typeof(Ventana).GetField(nombre, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ventana);
        }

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
            TcpListener oyente = new TcpListener(IPAddress.Loopback, 0);
            oyente.Start();
            int puerto = ((IPEndPoint)oyente.LocalEndpoint).Port;
            oyente.Stop();
            return puerto;
        }

        private static void ApuntarAPuertoCerrado()
        {
            File.WriteAllText(Path.Combine(carpeta, "launcher.ini"), "base=http://127.0.0.1:" + PuertoLibre() + "/cliente/\n");
        }
    }
}
