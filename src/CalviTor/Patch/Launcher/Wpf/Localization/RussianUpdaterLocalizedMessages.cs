using CalviTor.Patch.Core.Client.Localization;

namespace CalviTor.Patch.Launcher.Wpf.Localization
{
    /// <summary>
    /// Belarusian text for the updater's progress and status messages. Every {0} and {1} is a
    /// composite-format placeholder. A translation must keep the same slots and add no unpaired
    /// brace, or formatting the string will throw.
    /// </summary>
    public class RussianUpdaterLocalizedMessages : IUpdaterLocalizedMessages
    {
        /// <summary>
        /// The first slot comes before the second, as in the Spanish text, so both languages render
        /// the arguments in the same order.
        /// </summary>
        public string UpdateDownloadingArchive => "Спампоўка патча {0} для {1}…";
        /// <summary>
        /// The two arguments are joined by an underscore into one name. For example, "1.0" and
        /// "1.1" render as "1.0_1.1".
        /// </summary>
        public string UpdateDownloadedArchive => "Спампаваны архіў патча {0}_{1}.";
        public string UpdateDecompressingArchive => "Распакоўка патча з {0} па {1}…";
        public string UpdateDecompressedArchive => "Распакаваны патч з {0} па {1}.";
        public string UpdateUnchangedFile => "Нязменены файл: {0}";
        public string UpdateProcessingNewFile => "Даданне новага файла: {0}";
        public string UpdateProcessedNewFile => "Дададзены новы файл: {0}";
        public string UpdateProcessingDeletedFile => "Выдаленне файла: {0}";
        public string UpdateProcessedDeletedFile => "Выдалены файл: {0}";
        public string UpdateProcessingUpdatedFile => "Абнаўленне файла: {0}";
        public string UpdateProcessedUpdatedFile => "Абноўлены файл: {0}";
        public string UpdateProcessingChangedAttributesFile => "Выпраўленне атрыбутаў файла: {0}";
        public string UpdateProcessedChangedAttributesFile => "Выпраўленыя атрыбуты файла: {0}";
        public string UpdateCheckedFile => "Праверана {0}";
        public string UpdateFixedAttributes => "Выпраўленыя атрыбуты для {0}";
        public string UpdateFixedMetadata => "Выпраўленыя метаданыя для {0}";
        public string UpdateDownloadingFile => "Спампоўка {0}";
        public string UpdateRepairedFile => "Адрамантавана {0}";
        /// <summary>
        /// Strings from here on take no arguments, so braces in them would be literal only if no
        /// format call is applied.
        /// </summary>
        public string CheckingForNetworkAvailability => "Праверка падключэння да сеткі…";

        public string NotAvailableNetwork => "Сетка недаступная або сувязь нізкая/слабая... Праверце падключэнне!";

        public string CheckingForServerAvailability => "Спроба звязацца з аддаленым серверам…";

        public string NotAvailableServers => "Нашы серверы не адказваюць... Пачакайце некалькі хвілін і паўтарыце спробу!";

        /// <summary>
        /// Worded as a yes/no question, so it reads as a prompt to carry on without a log file.
        /// </summary>
        public string LogsFileNotWritable => "Немагчыма запісаць у файл журналаў. Магчыма, Launcher не мае дастатковых прывілеяў. Усё роўна працягнуць?";

        public string UpdateProcessProgressing => "Ідзе працэс абнаўлення…";

        public string UpdateProcessCompleted => "Працэс абнаўлення паспяхова завершаны!";

        public string UpdateProcessFailed => "Збой працэсу абнаўлення!";

        public string UpdateRestartNeeded => "Неабходны перазапуск!";

        public string UpdateUnableToStartTargetApplication => "Працэс абнаўлення завершаны, але немагчыма запусціць мэтавае прыкладанне!";

        public string CollectingIndexMetadata => "Збор метаданых з аддаленага сервера…";

        public string CollectingCurrentBuildInfo => "Ідзе збор інфармацыі аб бягучай версіі…";

        public string CalculatingPatchesShortestPath => "Разлік найкарацейшага шляху абнаўлення…";
    }
}
