// Reglas en que se apoyan los trabajos: lectura del manifiesto, launcher.ini y
// la caché de hashes de estado.txt.
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Dranetix.Tests
{
    /// <summary>
    /// Tests the rules the launcher jobs rely on: reading the manifest, choosing the server from
    /// launcher.ini, and reusing the hashes stored in estado.txt. Each test gets its own empty
    /// temporary folder, which the constructor creates and Dispose deletes.
    /// </summary>
    public sealed class Reglas : IDisposable
    {
        /// <summary>
        /// The Guid in "N" format gives 32 hex digits with no hyphens, so each instance, and
        /// therefore each test, gets a folder of its own.
        /// </summary>
        private readonly string carpeta = Path.Combine(Path.GetTempPath(), "dranetix-reglas-" + Guid.NewGuid().ToString("N"));

        public Reglas()
        {
            Directory.CreateDirectory(carpeta);
        }

        public void Dispose()
        {
            Directory.Delete(carpeta, true);
        }

        [Fact]
        public void ElManifiestoSeLeeEntradaAEntrada()
        {
            // Only the first and last entries are expected back. The second has no ruta and the
            // third has no sha256, so both are dropped. The last one gives bytes as a bare number,
            // which must read as 0, while the first gives it as the string "12".
            string texto = "{\"version\": \"3\", \"ficheros\": ["
                + "{\"ruta\": \"a \\\"b\\\".txt\", \"sha256\": \"ABCDEF\", \"bytes\": \"12\"},"
                + "{\"sha256\": \"11\", \"bytes\": \"1\"},"
                + "{\"ruta\": \"sin-hash.txt\", \"bytes\": \"1\"},"
                + "{\"ruta\": \"datos/mapa.pak\", \"sha256\": \"ff\", \"bytes\": 7}]}";

            List<Entrada> lista = Json.Ficheros(texto);

            Assert.Equal("3", Json.Campo(texto, "version"));
            Assert.Equal(2, lista.Count);
            Assert.Equal("a \"b\".txt", lista[0].Ruta);
            Assert.Equal("abcdef", lista[0].Sha256);
            Assert.Equal(12, lista[0].Bytes);
            Assert.Equal("datos/mapa.pak", lista[1].Ruta);
            Assert.Equal(0, lista[1].Bytes);
        }

        [Fact]
        public void LauncherIniEligeElServidor()
        {
            string ini = Path.Combine(carpeta, "launcher.ini");
            // With no launcher.ini in the folder, the default base is used.
            Assert.Equal(Ajustes.BasePorDefecto, Ajustes.Base(carpeta));

            // The comment line starting with # is skipped, and the spaces around the value are
            // trimmed. The expected value also shows that a trailing slash is added, so
            // ".../cliente" becomes ".../cliente/".
            File.WriteAllText(ini, "# otro servidor\n  base=http://127.0.0.1:9/cliente \n");
            Assert.Equal("http://127.0.0.1:9/cliente/", Ajustes.Base(carpeta));

            // An empty value behaves as if the key were absent.
            File.WriteAllText(ini, "base=\n");
            Assert.Equal(Ajustes.BasePorDefecto, Ajustes.Base(carpeta));
        }

        [Fact]
        public void LaCacheFiaDelTamanoYLaFecha()
        {
            string fichero = Path.Combine(carpeta, "mapa.pak");
            // A fixed UTC time lets each rewrite put back exactly the same last-write time.
            DateTime fecha = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            File.WriteAllText(fichero, "aaaa");
            File.SetLastWriteTimeUtc(fichero, fecha);
            string original = Hash.De(fichero);
            Cache cache = new Cache(carpeta);
            Assert.Equal(original, cache.Hash(fichero, "mapa.pak"));
            // Guardar writes the hash to disk, and each later check reads it back through a new
            // Cache.
            cache.Guardar();

            // Mismo tamaño y misma fecha: se usa el hash guardado en estado.txt.
            File.WriteAllText(fichero, "bbbb");
            File.SetLastWriteTimeUtc(fichero, fecha);
            // "bbbb" is still 4 bytes and has the same date, so the stale hash of "aaaa" is
            // returned. This proves the file's content is not read again.
            Assert.Equal(original, new Cache(carpeta).Hash(fichero, "mapa.pak"));

            // Otro tamaño: se calcula de nuevo.
            File.WriteAllText(fichero, "ccccc");
            File.SetLastWriteTimeUtc(fichero, fecha);
            // "ccccc" is 5 bytes, not 4, so the size no longer matches and the hash is computed
            // from the file.
            Assert.Equal(Hash.De(fichero), new Cache(carpeta).Hash(fichero, "mapa.pak"));
        }
    }
}
