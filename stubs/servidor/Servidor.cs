// Sustituto del servidor de parches del juego, que aquí no se puede tener.
// Uso: servidor.exe <carpeta> <puerto>. Sirve la publicación de <carpeta> en
// http://127.0.0.1:<puerto>/cliente/: version.json, manifiesto.json (calculado
// en cada petición a partir de <carpeta>/archivos) y archivos/<ruta>.
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Dranetix.Sustitutos
{
    static class Servidor
    {
        static void Main(string[] args)
        {
            string carpeta = Path.GetFullPath(args[0]);
            HttpListener oyente = new HttpListener();
            oyente.Prefixes.Add("http://127.0.0.1:" + args[1] + "/");
            oyente.Start();
            Console.WriteLine("sirviendo " + carpeta + " en http://127.0.0.1:" + args[1] + "/cliente/");
            while (true)
            {
                HttpListenerContext c = oyente.GetContext();
                try { Atender(c, carpeta); }
                catch (Exception e) { Console.WriteLine("fallo: " + e.Message); c.Response.StatusCode = 500; }
                finally { c.Response.Close(); }
            }
        }

        // La consulta (?t=...) que añade el lanzador no cuenta: solo la ruta.
        static void Atender(HttpListenerContext c, string carpeta)
        {
            string ruta = Uri.UnescapeDataString(c.Request.Url.AbsolutePath);
            byte[] cuerpo = null;
            if (ruta == "/cliente/version.json")
            {
                cuerpo = Encoding.UTF8.GetBytes("{\"version\": \"" + Version(carpeta) + "\"}");
            }
            else if (ruta == "/cliente/manifiesto.json")
            {
                cuerpo = Encoding.UTF8.GetBytes(Manifiesto(carpeta));
            }
            else if (ruta.StartsWith("/cliente/archivos/", StringComparison.Ordinal))
            {
                string fichero = Path.Combine(carpeta, "archivos", ruta.Substring("/cliente/archivos/".Length));
                if (File.Exists(fichero)) cuerpo = File.ReadAllBytes(fichero);
            }

            Console.WriteLine(c.Request.HttpMethod + " " + ruta + (cuerpo == null ? " 404" : " 200"));
            if (cuerpo == null)
            {
                c.Response.StatusCode = 404;
                return;
            }
            c.Response.ContentLength64 = cuerpo.Length;
            c.Response.OutputStream.Write(cuerpo, 0, cuerpo.Length);
        }

        static string Version(string carpeta)
        {
            return File.ReadAllText(Path.Combine(carpeta, "version.txt")).Trim();
        }

        // «bytes» va entre comillas: el lanzador solo lee valores de texto.
        static string Manifiesto(string carpeta)
        {
            string raiz = Path.Combine(carpeta, "archivos");
            string[] ficheros = Directory.GetFiles(raiz, "*", SearchOption.AllDirectories);
            Array.Sort(ficheros, StringComparer.Ordinal);
            StringBuilder sb = new StringBuilder("{\"version\": \"" + Version(carpeta) + "\", \"ficheros\": [");
            for (int i = 0; i < ficheros.Length; i++)
            {
                string ruta = ficheros[i].Substring(raiz.Length + 1).Replace('\\', '/');
                if (i > 0) sb.Append(", ");
                sb.Append("{\"ruta\": \"" + ruta + "\", \"sha256\": \"" + Sha256(ficheros[i]) + "\", \"bytes\": \"" + new FileInfo(ficheros[i]).Length + "\"}");
            }
            return sb.Append("]}").ToString();
        }

        static string Sha256(string fichero)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(fichero))
            {
                StringBuilder sb = new StringBuilder();
                foreach (byte b in sha.ComputeHash(fs)) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
