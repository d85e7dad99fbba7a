using System.IO;
using System;

namespace talnoza.Connections
{
    /// <summary>
    /// Interfaz estática central que gestiona todas las rutas propias de la capa de persistencia
    /// </summary>    
    public static class Paths {
        /// <summary>
        /// Evalúa si una ruta tiene una redirección a una ubicación diferente. Si el archivo '_dir.redir' se encuentra dentro de la ruta, este se usará como redireccionador.
        /// </summary>
        /// <param name="path">Ruta a evaluar en busca de redirección</param>
        /// <returns>Devuelve la redirección o el mismo path si no existe ninguna redirección</returns>
        public static string Redir(string path) {
            // A "_dir.redir" file in the folder holds the target path as text.
            string RedirFile = Path.Combine(path, "_dir.redir");

            if (File.Exists(RedirFile)) {
                string tmp = File.ReadAllText(RedirFile);

                // The redirect is followed only when the file's trimmed text names an existing
                // directory, and only one level. A blank or missing target keeps the original
                // path.
                if (!string.IsNullOrWhiteSpace(tmp)) {
                    tmp = tmp.Trim();

                    if (Directory.Exists(tmp)) {
                        path = tmp;
                    }
                }
            }
                    
            return path;
        }

        /// <summary>
        /// Path Común de Talnoza
        /// </summary>
        public static string Talnoza {
            get {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Talnoza");
            }
        }

        /// <summary>
        /// Esquemas y conectores de comunicaciones globales
        /// </summary>
        public static string Schemas {
            get {
                // Resolves to machine\schemas under the shared Talnoza data folder, following any
                // redirect placed there.
                string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Talnoza", "machine", "schemas");
                return Redir(directory);
            }
        }

    }
}
