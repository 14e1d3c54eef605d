/*
 * Runs a Windows Forms game launcher that brings the game folder up to date from a server and then
 * starts one or more game windows. When the window is shown it removes leftover ".viejo" files and
 * starts a background thread. That thread compares the server's version.json with the local
 * version.txt. On a mismatch it checks every file listed in manifiesto.json by size and SHA-256,
 * using a hash cache, and downloads any file that differs. The Play button is enabled only after
 * the check ends, whatever the outcome, and it starts the chosen number of game processes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Dranetix
{
    /// <summary>
    /// One file entry from the manifest. Ruta is relative and uses forward slashes, which are
    /// turned into backslashes when it is joined to the game folder. Sha256 is stored in lower
    /// case.
    /// </summary>
    sealed class Entrada
    {
        public string Ruta;
        public string Sha256;
        /// <summary>
        /// Expected size in bytes; it is 0 when the manifest value is missing or not a number.
        /// </summary>
        public long Bytes;
    }

    static class Ajustes
    {
        public const string BasePorDefecto = "https://juego.example/cliente/";
        public const string VersionBuild = "2026-08-29b";
        public const string Juego = "Dranetix.exe";
        /// <summary>
        /// Sets the upper bound of the account-count selector.
        /// </summary>
        public const int MaximoCuentas = 8;

        // launcher.ini puede dirigir este lanzador a otro servidor. La única
        // línea esperada tiene la forma «base=https://host/cliente/».
        public static string Base(string carpeta)
        {
            // Only the first "base=" line with a non-empty value is used. A trailing slash is
            // added so later concatenation such as base + "version.json" forms a valid path;
            // "base=X/cliente" becomes "X/cliente/".
            string fichero = Path.Combine(carpeta, "launcher.ini");
            if (File.Exists(fichero))
            {
                foreach (string linea in File.ReadAllLines(fichero))
                {
                    string l = linea.Trim();
                    if (l.StartsWith("base=", StringComparison.OrdinalIgnoreCase))
                    {
                        string v = l.Substring(5).Trim();
                        if (v.Length > 0) return v.EndsWith("/") ? v : v + "/";
                    }
                }
            }
            // Used when the ini file is missing or has no usable base line.
            return BasePorDefecto;
        }
    }

    // Lectura mínima de los JSON del parche. No es un parser general: solo
    // necesitamos sacar el número de la versión y la lista de ficheros.
    static class Json
    {
        /// <summary>
        /// Returns the first string value stored under the key "nombre" anywhere in the text, or
        /// null if the key is absent or its value is not a quoted string. After a backslash, "n"
        /// becomes a newline and any other character is copied as is, so \" yields a quote.
        /// </summary>
        public static string Campo(string texto, string nombre)
        {
            string clave = "\"" + nombre + "\"";
            int i = texto.IndexOf(clave, StringComparison.Ordinal);
            if (i < 0) return null;
            i = texto.IndexOf(':', i + clave.Length);
            if (i < 0) return null;
            i++;
            while (i < texto.Length && char.IsWhiteSpace(texto[i])) i++;
            if (i >= texto.Length || texto[i] != '"') return null;
            i++;
            StringBuilder sb = new StringBuilder();
            while (i < texto.Length && texto[i] != '"')
            {
                // Skipping past the escaped character here stops an escaped quote from ending the
                // value.
                if (texto[i] == '\\' && i + 1 < texto.Length) { i++; sb.Append(texto[i] == 'n' ? '\n' : texto[i]); }
                else sb.Append(texto[i]);
                i++;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Takes each "{...}" after the "ficheros" key as one entry, from a '{' to the next '}'.
        /// Entries without ruta or sha256 are skipped, and an empty list is returned when the key
        /// is absent.
        /// </summary>
        public static List<Entrada> Ficheros(string texto)
        {
            List<Entrada> lista = new List<Entrada>();
            int ini = texto.IndexOf("\"ficheros\"", StringComparison.Ordinal);
            if (ini < 0) return lista;
            int pos = ini;
            while (true)
            {
                pos = texto.IndexOf('{', pos + 1);
                if (pos < 0) break;
                int fin = texto.IndexOf('}', pos);
                if (fin < 0) break;
                string obj = texto.Substring(pos, fin - pos + 1);
                string ruta = Campo(obj, "ruta");
                string sha = Campo(obj, "sha256");
                // Read through Campo, so bytes is picked up only when written as a quoted string;
                // otherwise TryParse leaves 0.
                string bytes = Campo(obj, "bytes");
                if (!string.IsNullOrEmpty(ruta) && !string.IsNullOrEmpty(sha))
                {
                    long tam; long.TryParse(bytes, NumberStyles.Integer, CultureInfo.InvariantCulture, out tam);
                    lista.Add(new Entrada { Ruta = ruta, Sha256 = sha.ToLowerInvariant(), Bytes = tam });
                }
                // The next search starts just past this object's closing brace.
                pos = fin;
            }
            return lista;
        }
    }

    static class Hash
    {
        /// <summary>
        /// Hashes the whole file with SHA-256 and returns it as 64 lower-case hex characters,
        /// matching the lower-cased manifest values.
        /// </summary>
        public static string De(string ruta)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(ruta))
            {
                byte[] h = sha.ComputeHash(fs);
                StringBuilder sb = new StringBuilder(h.Length * 2);
                foreach (byte b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }

    /// <summary>
    /// Remembers file hashes in estado.txt so unchanged files are not hashed again. A file counts
    /// as unchanged when its relative path, length and last-write time all match.
    /// </summary>
    sealed class Cache
    {
        private readonly string fichero;
        private readonly Dictionary<string, string> datos = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public Cache(string carpeta)
        {
            fichero = Path.Combine(carpeta, "estado.txt");
            try
            {
                if (!File.Exists(fichero)) return;
                foreach (string l in File.ReadAllLines(fichero))
                {
                    int i = l.LastIndexOf('|');
                    // Splitting at the last '|' works because the hash never contains one:
                    // "a/b.dat|2048|123|ab12" gives key "a/b.dat|2048|123" and value "ab12". If
                    // the file cannot be read, the cache simply starts empty.
                    if (i > 0) datos[l.Substring(0, i)] = l.Substring(i + 1);
                }
            }
            catch { datos.Clear(); }
        }

        private static string Clave(FileInfo f, string relativa)
        {
            // Any change in size or modification time gives a new key, so a stale hash is never
            // returned; the old entry stays in the dictionary.
            return relativa + "|" + f.Length + "|" + f.LastWriteTimeUtc.Ticks;
        }

        /// <summary>
        /// Returns the cached hash when the key matches; otherwise it hashes the file and records
        /// the result. The record is written to disk only when Guardar is called.
        /// </summary>
        public string Hash(string ruta, string relativa)
        {
            FileInfo fi = new FileInfo(ruta);
            string clave = Clave(fi, relativa);
            string h;
            if (datos.TryGetValue(clave, out h)) return h;
            h = Dranetix.Hash.De(ruta);
            datos[clave] = h;
            return h;
        }

        /// <summary>
        /// Rewrites the whole cache file; write errors are ignored, and the only cost is rehashing
        /// on the next run.
        /// </summary>
        public void Guardar()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                foreach (KeyValuePair<string, string> p in datos) sb.Append(p.Key).Append('|').AppendLine(p.Value);
                File.WriteAllText(fichero, sb.ToString());
            }
            catch { }
        }
    }

    /// <summary>
    /// Appends timestamped lines to launcher.log, serialised by a lock because both the UI thread
    /// and the update thread write to it.
    /// </summary>
    static class Diario
    {
        private static string fichero;
        private static readonly object candado = new object();

        public static void Empezar(string carpeta)
        {
            fichero = Path.Combine(carpeta, "launcher.log");
            // Starts a fresh log once the old one grows past 512 KB (524,288 bytes).
            try { if (File.Exists(fichero) && new FileInfo(fichero).Length > 512 * 1024) File.Delete(fichero); }
            catch { }
            Escribir("---- arranque " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " ----");
        }

        public static void Escribir(string texto)
        {
            // Writes are ignored until Empezar has set the path.
            if (fichero == null) return;
            try
            {
                lock (candado)
                    File.AppendAllText(fichero, DateTime.Now.ToString("HH:mm:ss") + "  " + texto + Environment.NewLine);
            }
            catch { }
        }
    }

    // ---------------------------------------------------------------------
    // Ventana y lógica del lanzador.
    // ---------------------------------------------------------------------

    public sealed class Ventana : Form
    {
        private readonly string carpeta;
        private readonly string urlBase;

        private Label titulo, subtitulo, estado;
        private ProgressBar barra;
        private NumericUpDown cuentas;
        private CheckBox perfiles;
        private Button jugar;
        /// <summary>
        /// Set while Actualizar runs, so Lanzar does nothing during an update; it is volatile
        /// because it is written on the worker thread and read on the UI thread.
        /// </summary>
        private volatile bool actualizando;

        public Ventana()
        {
            // The trailing backslash is trimmed so the folder path has no separator at its end.
            carpeta = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
            urlBase = Ajustes.Base(carpeta);
            // Must come before any Escribir call, which does nothing until the log path is set.
            Diario.Empezar(carpeta);
            Diario.Escribir("carpeta: " + carpeta);
            Diario.Escribir("origen : " + urlBase);

            ConstruirInterfaz();

            // Set in the constructor, before the Shown handler starts any download.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
            catch { }

            // The check starts only once the window is visible, so status updates have a form to
            // show on. IsBackground keeps the thread from holding the process open after the
            // window closes.
            Shown += delegate
            {
                LimpiarViejos();
                Thread hilo = new Thread(Comprobar);
                hilo.IsBackground = true;
                hilo.Start();
            };
        }

        private void ConstruirInterfaz()
        {
            Text = "Dranetix";
            ClientSize = new Size(430, 300);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(13, 21, 20);
            ForeColor = Color.FromArgb(226, 233, 231);
            Font = new Font("Segoe UI", 9.0f);

            string ico = Path.Combine(carpeta, "dranetix.ico");
            if (File.Exists(ico))
            {
                try { Icon = new Icon(ico); }
                catch { }
            }

            titulo = new Label();
            titulo.Text = "DRANETIX";
            titulo.Font = new Font("Segoe UI", 22, FontStyle.Bold);
            titulo.ForeColor = Color.FromArgb(214, 164, 65);
            titulo.AutoSize = true;
            titulo.Location = new Point(24, 20);
            Controls.Add(titulo);

            subtitulo = new Label();
            subtitulo.Text = "Mundo Aincrad";
            subtitulo.Font = new Font("Segoe UI", 9.5f);
            subtitulo.ForeColor = Color.FromArgb(141, 160, 156);
            subtitulo.AutoSize = true;
            subtitulo.Location = new Point(27, 62);
            Controls.Add(subtitulo);

            estado = new Label();
            estado.Text = "Comprobando actualizaciones...";
            estado.AutoSize = false;
            estado.Size = new Size(382, 34);
            estado.Location = new Point(24, 100);
            estado.ForeColor = Color.FromArgb(192, 205, 202);
            Controls.Add(estado);

            barra = new ProgressBar();
            barra.Location = new Point(24, 136);
            barra.Size = new Size(382, 8);
            barra.Style = ProgressBarStyle.Marquee;
            barra.MarqueeAnimationSpeed = 30;
            Controls.Add(barra);

            Label etiquetaCuentas = new Label();
            etiquetaCuentas.Text = "Cuentas a abrir";
            etiquetaCuentas.AutoSize = true;
            etiquetaCuentas.Location = new Point(24, 168);
            etiquetaCuentas.ForeColor = Color.FromArgb(141, 160, 156);
            Controls.Add(etiquetaCuentas);

            cuentas = new NumericUpDown();
            cuentas.Location = new Point(24, 188);
            cuentas.Size = new Size(64, 24);
            cuentas.Minimum = 1;
            cuentas.Maximum = Ajustes.MaximoCuentas;
            cuentas.Value = 1;
            cuentas.BackColor = Color.FromArgb(29, 42, 39);
            cuentas.ForeColor = Color.FromArgb(226, 233, 231);
            cuentas.BorderStyle = BorderStyle.FixedSingle;
            Controls.Add(cuentas);

            perfiles = new CheckBox();
            perfiles.Text = "Ajustes separados por ventana";
            perfiles.Location = new Point(100, 190);
            perfiles.AutoSize = true;
            perfiles.Checked = true;
            perfiles.ForeColor = Color.FromArgb(192, 205, 202);
            Controls.Add(perfiles);

            jugar = new Button();
            jugar.Text = "Jugar";
            jugar.Location = new Point(24, 228);
            jugar.Size = new Size(382, 40);
            jugar.FlatStyle = FlatStyle.Flat;
            jugar.BackColor = Color.FromArgb(214, 164, 65);
            jugar.ForeColor = Color.FromArgb(26, 20, 8);
            jugar.Font = new Font("Segoe UI", 11, FontStyle.Bold);
            jugar.FlatAppearance.BorderSize = 0;
            // Disabled until Listo runs at the end of the update check.
            jugar.Enabled = false;
            jugar.Click += delegate { Lanzar(); };
            Controls.Add(jugar);

            AcceptButton = jugar;
        }

        /// <summary>
        /// Runs the action on the UI thread. From the worker thread, BeginInvoke queues it and
        /// returns at once without waiting.
        /// </summary>
        private void EnHilo(Action a)
        {
            if (InvokeRequired) BeginInvoke(a);
            else a();
        }

        /// <summary>
        /// Shows a status line, with the bar shown as an indeterminate marquee while busy.
        /// </summary>
        private void Decir(string texto, bool ocupado)
        {
            EnHilo(delegate
            {
                estado.Text = texto;
                barra.Visible = ocupado;
                if (ocupado) barra.Style = ProgressBarStyle.Marquee;
            });
        }

        /// <summary>
        /// This is the only place the Play button is enabled. Every path out of Comprobar and
        /// Actualizar ends here, including the error paths.
        /// </summary>
        private void Listo(string texto)
        {
            EnHilo(delegate
            {
                estado.Text = texto;
                barra.Visible = false;
                jugar.Enabled = true;
                jugar.Focus();
            });
        }

        // Baja un texto sin usar caché; la marca de tiempo en la petición
        // evita que se sirva una copia antigua.
        private string Bajar(string url)
        {
            using (WebClient w = new WebClient())
            {
                w.Encoding = Encoding.UTF8;
                w.Headers.Add("User-Agent", "DranetixLauncher/1.0");
                w.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                // Appends t=<ticks> with "?" or "&", depending on whether the URL already has a
                // query string.
                return w.DownloadString(url + (url.Contains("?") ? "&" : "?") + "t=" + DateTime.UtcNow.Ticks);
            }
        }

        private string VersionLocal()
        {
            string fichero = Path.Combine(carpeta, "version.txt");
            // Returns "" when the file is missing or cannot be read, so any non-empty remote
            // version counts as different.
            try { return File.Exists(fichero) ? File.ReadAllText(fichero).Trim() : ""; }
            catch { return ""; }
        }

        /// <summary>
        /// Runs on the background thread. It stops early when the remote version is empty or equals
        /// the local one; otherwise it hands over to Actualizar. Any download or parse error still
        /// enables Play.
        /// </summary>
        private void Comprobar()
        {
            try
            {
                Diario.Escribir("pidiendo version.json");
                string maestro = Bajar(urlBase + "version.json");
                string remota = Json.Campo(maestro, "version");
                Diario.Escribir("version remota: '" + remota + "'  local: '" + VersionLocal() + "'");
                if (string.IsNullOrEmpty(remota))
                {
                    Listo("No pude leer la version del servidor. Puedes jugar igual.");
                    return;
                }
                if (remota == VersionLocal())
                {
                    Listo("Cliente al dia (" + remota + ").");
                    return;
                }
                Actualizar(remota);
            }
            catch (Exception e)
            {
                Diario.Escribir("fallo comprobando: " + e.GetType().Name + ": " + e.Message);
                Listo("No pude comprobar actualizaciones. Puedes jugar igual.");
            }
        }

        /// <summary>
        /// Updates the files for a new remote version. It first sweeps the manifest to find files
        /// that are missing or differ, then downloads them with one retry round. version.txt is
        /// written only when nothing is left to fetch, so a partial update is checked again on the
        /// next start.
        /// </summary>
        private void Actualizar(string versionRemota)
        {
            actualizando = true;
            try
            {
                Decir("Buscando cambios...", true);

                List<Entrada> lista = Json.Ficheros(Bajar(urlBase + "manifiesto.json"));
                Diario.Escribir("manifiesto: " + lista.Count + " ficheros");
                if (lista.Count == 0)
                {
                    Listo("El manifiesto llego vacio. Puedes jugar igual.");
                    return;
                }

                // Calcular el SHA-256 de cada fichero del juego cuesta varios
                // segundos en disco frio. Se guarda y se reutiliza: la segunda
                // comprobación tarda una fracción.
                List<Entrada> pendientes = new List<Entrada>();
                Cache cache = new Cache(carpeta);
                Stopwatch sw = Stopwatch.StartNew();
                for (int i = 0; i < lista.Count; i++)
                {
                    Entrada e = lista[i];
                    string destino = Path.Combine(carpeta, e.Ruta.Replace('/', '\\'));
                    bool mal;
                    // The cheap existence and size tests run first, so a file is hashed only when
                    // its size already matches.
                    if (!File.Exists(destino)) mal = true;
                    else if (new FileInfo(destino).Length != e.Bytes) mal = true;
                    else mal = !string.Equals(cache.Hash(destino, e.Ruta), e.Sha256, StringComparison.OrdinalIgnoreCase);
                    if (mal) pendientes.Add(e);
                    // Progress is reported only every 100 entries. With 250 entries the text shows
                    // 0%, 40% and 80%.
                    if (i % 100 == 0)
                    {
                        int pct = (int)(100.0 * i / lista.Count);
                        Decir("Buscando cambios... " + pct + "%", true);
                    }
                }
                // Saved after the full sweep so new hashes are reused on the next check, even if
                // the downloads later fail.
                cache.Guardar();
                Diario.Escribir("barrido en " + sw.Elapsed.TotalSeconds.ToString("0.0") + " s, " + pendientes.Count + " ficheros a bajar");

                if (pendientes.Count == 0)
                {
                    GuardarVersion(versionRemota);
                    Listo("Cliente al dia (" + versionRemota + ").");
                    return;
                }

                // El tamaño de los ficheros sale del propio manifiesto.
                long total = 0;
                // Sum of manifest sizes for the pending files, shown as the download total.
                foreach (Entrada e in pendientes) total += e.Bytes;

                EnHilo(delegate
                {
                    barra.Style = ProgressBarStyle.Continuous;
                    barra.Minimum = 0;
                    // The bar counts files, not bytes.
                    barra.Maximum = pendientes.Count;
                    barra.Value = 0;
                    barra.Visible = true;
                });

                int hechos = 0;
                List<string> falladas = new List<string>();
                foreach (Entrada e in pendientes)
                {
                    // n and v are fresh locals in each iteration, so the queued UI delegates show
                    // that iteration's count even if they run after hechos has changed.
                    int n = hechos + 1;
                    EnHilo(delegate
                    {
                        estado.Text = "Actualizando " + n + " de " + pendientes.Count + "  (" + Legible(total) + ")";
                    });

                    if (!BajarFichero(e)) falladas.Add(e.Ruta);

                    hechos++;
                    int v = hechos;
                    EnHilo(delegate { if (v <= barra.Maximum) barra.Value = v; });
                }

                // Una vuelta más con los que fallaron: un tropiezo de red no
                // tiene que suspender la comprobación hasta la próxima apertura.
                if (falladas.Count > 0)
                {
                    Diario.Escribir("reintentando " + falladas.Count + " ficheros");
                    Decir("Reintentando " + falladas.Count + " ficheros...", true);
                    List<string> aun = new List<string>();
                    // Walks the pending list again to get each failed path's full entry.
                    foreach (Entrada e in pendientes)
                        if (falladas.Contains(e.Ruta) && !BajarFichero(e)) aun.Add(e.Ruta);
                    falladas = aun;
                }

                if (falladas.Count > 0)
                {
                    foreach (string r in falladas) Diario.Escribir("no pude bajar: " + r);
                    Listo("Faltan " + falladas.Count + " ficheros por bajar. Puedes jugar igual; lo reintento la proxima vez que abras.");
                    return;
                }

                GuardarVersion(versionRemota);
                Listo("Actualizado a la version " + versionRemota + ".");
            }
            catch (Exception e)
            {
                Diario.Escribir("fallo actualizando: " + e.GetType().Name + ": " + e.Message);
                Listo("Fallo la actualizacion (" + e.GetType().Name + "). Puedes jugar igual.");
            }
            finally
            {
                // Cleared in finally so Lanzar works again even after an exception.
                actualizando = false;
            }
        }

        /// <summary>
        /// Formats a size with one decimal for MB and GB and whole KB below that. 1,572,864 bytes
        /// gives "1.5 MB"; 500 bytes gives 500/1024 = 0, raised to "1 KB" by Math.Max.
        /// </summary>
        private static string Legible(long bytes)
        {
            if (bytes >= 1024 * 1024 * 1024) return (bytes / 1024.0 / 1024.0 / 1024.0).ToString("0.0", CultureInfo.InvariantCulture) + " GB";
            if (bytes >= 1024 * 1024) return (bytes / 1024.0 / 1024.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
            return Math.Max(1, bytes / 1024) + " KB";
        }

        /// <summary>
        /// Downloads one file to a ".descargando" temporary file and checks its hash before it
        /// replaces the real file, so a bad or partial download never overwrites a working one.
        /// Returns false on a hash mismatch or any error, removing the temporary file in both
        /// cases.
        /// </summary>
        private bool BajarFichero(Entrada e)
        {
            string destino = Path.Combine(carpeta, e.Ruta.Replace('/', '\\'));
            string temporal = destino + ".descargando";
            try
            {
                string carp = Path.GetDirectoryName(destino);
                // Creates any missing subfolders named in the relative path.
                if (!string.IsNullOrEmpty(carp) && !Directory.Exists(carp)) Directory.CreateDirectory(carp);

                using (WebClient w = new WebClient())
                {
                    w.Headers.Add("User-Agent", "DranetixLauncher/1.0");
                    // The server path keeps the manifest's forward slashes under "archivos/".
                    w.DownloadFile(urlBase + "archivos/" + e.Ruta, temporal);
                }

                if (!string.Equals(Hash.De(temporal), e.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(temporal);
                    return false;
                }

                if (File.Exists(destino))
                {
                    // El propio lanzador está en uso y no se puede borrar, pero sí
                    // renombrar: se aparta como .viejo y se limpia en el próximo arranque.
                    if (EsMiPropioExe(destino))
                    {
                        string viejo = destino + ".viejo";
                        try { if (File.Exists(viejo)) File.Delete(viejo); }
                        catch { }
                        File.Move(destino, viejo);
                        Diario.Escribir("me actualizo a mi mismo; el anterior queda como .viejo");
                    }
                    else
                    {
                        // File.Move fails if the target exists, so the old file is removed first.
                        File.Delete(destino);
                    }
                }
                File.Move(temporal, destino);
                return true;
            }
            catch
            {
                try { if (File.Exists(temporal)) File.Delete(temporal); }
                catch { }
                return false;
            }
        }

        /// <summary>
        /// Compares full paths case-insensitively with the running executable; any error counts as
        /// "not mine".
        /// </summary>
        private static bool EsMiPropioExe(string ruta)
        {
            try
            {
                string yo = Process.GetCurrentProcess().MainModule.FileName;
                return string.Equals(Path.GetFullPath(ruta), Path.GetFullPath(yo), StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Deletes ".viejo" files left by a self-update, but only in the top folder, not in
        /// subfolders. Each failure is ignored on its own.
        /// </summary>
        private void LimpiarViejos()
        {
            try
            {
                foreach (string f in Directory.GetFiles(carpeta, "*.viejo"))
                {
                    try { File.Delete(f); Diario.Escribir("borrado resto: " + Path.GetFileName(f)); }
                    catch { }
                }
            }
            catch { }
        }

        private void GuardarVersion(string v)
        {
            // Written only after a complete update; a failed write just means the next start
            // checks the files again.
            try { File.WriteAllText(Path.Combine(carpeta, "version.txt"), v); }
            catch { }
        }

        /// <summary>
        /// Runs on the UI thread when Play is clicked. It starts the chosen number of game
        /// processes and closes the launcher if at least one started; the first failure shows a
        /// message and stops further launches.
        /// </summary>
        private void Lanzar()
        {
            if (actualizando) return;
            string juego = Path.Combine(carpeta, Ajustes.Juego);
            if (!File.Exists(juego))
            {
                MessageBox.Show(this, "No encuentro " + Ajustes.Juego + " en:\n" + carpeta + "\n\nEl lanzador tiene que estar en la misma carpeta que el juego.", "Dranetix", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            int n = (int)cuentas.Value;
            int abiertas = 0;
            for (int i = 1; i <= n; i++)
            {
                try
                {
                    ProcessStartInfo psi = new ProcessStartInfo();
                    psi.FileName = juego;
                    psi.WorkingDirectory = carpeta;
                    // EnvironmentVariables only apply to the new process when UseShellExecute is
                    // false.
                    psi.UseShellExecute = false;

                    // La primera ventana es la principal y usa el AppData de
                    // siempre. Las siguientes apuntan su %APPDATA% a una carpeta
                    // propia para que cada cuenta tenga sus ajustes.
                    if (perfiles.Checked && i > 1)
                    {
                        // Window i gets "perfiles\ventana-i" as its APPDATA; window 2, for
                        // example, uses perfiles\ventana-2.
                        string propio = Path.Combine(carpeta, "perfiles", "ventana-" + i);
                        Directory.CreateDirectory(propio);
                        psi.EnvironmentVariables["APPDATA"] = propio;
                    }

                    Process.Start(psi);
                    abiertas++;
                    Diario.Escribir("ventana " + i + " abierta");
                    // The pause runs on the UI thread, so opening 3 windows holds the launcher for
                    // 3 s in total.
                    if (i < n) Thread.Sleep(1500);
                }
                catch (Exception e)
                {
                    MessageBox.Show(this, "No pude abrir la ventana " + i + ":\n" + e.Message, "Dranetix", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    break;
                }
            }

            if (abiertas > 0) Close();
        }

        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the main thread.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Ventana());
        }
    }
}
