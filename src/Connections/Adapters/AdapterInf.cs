using System.IO;

namespace talnoza.Connections.Adapters
{
    /// <summary>
    /// Estructura de identificación del adaptador
    /// </summary>
    [System.Serializable]
    public class AdapterInf
    {
        /// <summary>
        /// Ruta a Ensamblados que contienen las clases de adaptación
        /// </summary>
        public string File { get; set; }

        /// <summary>
        /// Versión del adaptador
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Nombre del adaptador
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Motor por defecto del adaptador
        /// </summary>
        public string EngineType { get; set; }

        /// <summary>
        /// Nombre del archivo, versión y motor
        /// </summary>
        /// <returns>Texto resumen</returns>
        public override string ToString()
        {
            // Example: "a.dll (1.0) [X] ->C:\p\a.dll"; the file name is shown first and the full
            // path at the end.
            return Path.GetFileName(File) + " (" + Version + ") [" + EngineType + "] ->" + File;
        }
    }
}
