// Sustituto del juego, Dranetix.exe, que aquí no se puede tener. Cada arranque
// añade a partidas.txt, en su carpeta de trabajo, una línea con el APPDATA
// que recibió, y termina.
using System;
using System.IO;

namespace Dranetix.Sustitutos
{
    static class Juego
    {
        static void Main()
        {
            string appdata = Environment.GetEnvironmentVariable("APPDATA");
            File.AppendAllText(Path.Combine(Environment.CurrentDirectory, "partidas.txt"), appdata + Environment.NewLine);
        }
    }
}
