/*
 * Supplies a constant Spanish string for each IUpdaterLocalizedMessages property, giving the
 * updater Spanish progress and status text. Each property returns a literal, and callers insert
 * the values into {0} and {1}. A translation must keep every slot and add no unpaired brace,
 * because composite formatting throws FormatException on a missing argument or a stray brace.
 */
using CalviTor.Patch.Core.Client.Localization;

namespace CalviTor.Patch.Launcher.Wpf.Localization
{
    /// <summary>
    /// Must define the same properties as RussianUpdaterLocalizedMessages, because both implement
    /// IUpdaterLocalizedMessages and the compiler rejects a missing member.
    /// </summary>
    public class SpanishUpdaterLocalizedMessages : IUpdaterLocalizedMessages
    {
        /// <summary>
        /// The version arguments keep the same order as in the Russian text, the first slot
        /// before the second.
        /// </summary>
        public string UpdateDownloadingArchive => "Descargando el parche {0} a {1}…";
        /// <summary>
        /// As in the Russian text, the underscore joins the arguments, so A and B render as "A_B".
        /// </summary>
        public string UpdateDownloadedArchive => "Archivo de parches descargado {0}_{1}.";
        /// <summary>
        /// Arguments A and B render as "Descomprimiendo el parche A a B…", a range from the first
        /// to the second.
        /// </summary>
        public string UpdateDecompressingArchive => "Descomprimiendo el parche {0} a {1}…";
        public string UpdateDecompressedArchive => "Parche descomprimido {0} a {1}.";
        /// <summary>
        /// These single-slot messages need at least one argument when formatted, or formatting
        /// throws.
        /// </summary>
        public string UpdateUnchangedFile => "Archivo sin cambios: {0}";
        public string UpdateProcessingNewFile => "Agregar nuevo archivo: {0}";
        public string UpdateProcessedNewFile => "Nuevo archivo agregado: {0}";
        public string UpdateProcessingDeletedFile => "Eliminando archivo: {0}";
        public string UpdateProcessedDeletedFile => "Archivo eliminado: {0}";
        public string UpdateProcessingUpdatedFile => "Actualizando archivo: {0}";
        public string UpdateProcessedUpdatedFile => "Archivo actualizado: {0}";
        public string UpdateProcessingChangedAttributesFile => "Arreglando atributos de archivo: {0}";
        public string UpdateProcessedChangedAttributesFile => "Atributos de archivo fijos: {0}";
        public string UpdateCheckedFile => "Comprobado {0}";
        public string UpdateFixedAttributes => "Atributos fijos para {0}";
        public string UpdateFixedMetadata => "Metadatos fijos para {0}";
        public string UpdateDownloadingFile => "Descargando {0}";
        public string UpdateRepairedFile => "Reparado {0}";
        /// <summary>
        /// The remaining strings have no placeholders and pass through formatting unchanged.
        /// </summary>
        public string CheckingForNetworkAvailability => "Comprobando la conectividad de la red...";

        public string NotAvailableNetwork => "La red no está disponible o la conectividad es baja/débil... ¡Comprueba tu conexión!";

        public string CheckingForServerAvailability => "Intentando contactar con el servidor remoto...";

        public string NotAvailableServers => "Nuestros servidores no responden... ¡Espera unos minutos y vuelve a intentarlo!";

        /// <summary>
        /// Phrased as a question about continuing, with the opening "¿", so it fits only where a
        /// continue-or-stop choice is shown.
        /// </summary>
        public string LogsFileNotWritable => "No se puede escribir en el archivo de registros. Probablemente el Lanzador no tenga privilegios suficientes. ¿De todas maneras, continúe?";

        public string UpdateProcessProgressing => "Proceso de actualización en curso...";

        public string UpdateProcessCompleted => "¡El proceso de actualización se completó exitosamente!";

        public string UpdateProcessFailed => "¡El proceso de actualización falló!";

        public string UpdateRestartNeeded => "¡Es necesario reiniciar!";

        public string UpdateUnableToStartTargetApplication => "¡El proceso de actualización se completó, pero no se puede iniciar la aplicación de destino!";

        public string CollectingIndexMetadata => "Recopilando metadatos del servidor remoto...";

        public string CollectingCurrentBuildInfo => "Recopilando información de la versión actual...";

        public string CalculatingPatchesShortestPath => "Calculando la ruta de actualización más corta…";
    }
}
