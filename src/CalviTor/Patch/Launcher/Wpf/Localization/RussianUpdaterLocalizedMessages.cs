/*
 * Supplies a constant Russian string for each IUpdaterLocalizedMessages property, so choosing this
 * class makes updater progress and status appear in Russian. No formatting happens here; the
 * caller fills any slots. A new interface member needs a string here as well, or the class stops
 * compiling.
 */
using CalviTor.Patch.Core.Client.Localization;

namespace CalviTor.Patch.Launcher.Wpf.Localization
{
    /// <summary>
    /// Russian text for the updater's progress and status messages. Every {0} and {1} is a
    /// composite-format placeholder. A translation must keep the same slots and add no unpaired
    /// brace, or formatting the string will throw.
    /// </summary>
    public class RussianUpdaterLocalizedMessages : IUpdaterLocalizedMessages
    {
        /// <summary>
        /// The first argument fills {0} and the second fills {1}, in that order in the sentence.
        /// </summary>
        public string UpdateDownloadingArchive => "Загрузка патча {0} для {1}…";
        /// <summary>
        /// The underscore joins the two arguments directly, so arguments A and B render as "A_B".
        /// </summary>
        public string UpdateDownloadedArchive => "Загружен архив патча {0}_{1}.";
        /// <summary>
        /// "с {0} по {1}" reads as a range from the first argument to the second.
        /// </summary>
        public string UpdateDecompressingArchive => "Распаковка патча с {0} по {1}…";
        public string UpdateDecompressedArchive => "Распакован патч с {0} по {1}.";
        /// <summary>
        /// Each of these single-slot messages needs at least one argument; formatting with none
        /// throws FormatException.
        /// </summary>
        public string UpdateUnchangedFile => "Неизменённый файл: {0}";
        public string UpdateProcessingNewFile => "Добавление нового файла: {0}";
        public string UpdateProcessedNewFile => "Добавлен новый файл: {0}";
        public string UpdateProcessingDeletedFile => "Удаление файла: {0}";
        public string UpdateProcessedDeletedFile => "Удалён файл: {0}";
        public string UpdateProcessingUpdatedFile => "Обновление файла: {0}";
        public string UpdateProcessedUpdatedFile => "Обновлён файл: {0}";
        public string UpdateProcessingChangedAttributesFile => "Исправление атрибутов файла: {0}";
        public string UpdateProcessedChangedAttributesFile => "Исправлены атрибуты файла: {0}";
        public string UpdateCheckedFile => "Проверено {0}";
        public string UpdateFixedAttributes => "Исправлены атрибуты для {0}";
        public string UpdateFixedMetadata => "Исправлены метаданные для {0}";
        public string UpdateDownloadingFile => "Загрузка {0}";
        public string UpdateRepairedFile => "Восстановлено {0}";
        /// <summary>
        /// From here on the messages contain no braces, so composite formatting leaves the text
        /// unchanged and ignores any arguments passed.
        /// </summary>
        public string CheckingForNetworkAvailability => "Проверка подключения к сети…";

        public string NotAvailableNetwork => "Сеть недоступна или связь низкая/слабая... Проверьте подключение!";

        public string CheckingForServerAvailability => "Попытка связаться с удалённым сервером…";

        public string NotAvailableServers => "Наши серверы не отвечают... Подождите несколько минут и повторите попытку!";

        /// <summary>
        /// Worded as a question about continuing, so it reads correctly only where a choice to
        /// continue or stop is offered.
        /// </summary>
        public string LogsFileNotWritable => "Невозможно записать в файл журналов. Возможно, у Launcher недостаточно привилегий. Всё равно продолжить?";

        public string UpdateProcessProgressing => "Идёт процесс обновления…";

        public string UpdateProcessCompleted => "Процесс обновления успешно завершён!";

        public string UpdateProcessFailed => "Сбой процесса обновления!";

        public string UpdateRestartNeeded => "Необходим перезапуск!";

        public string UpdateUnableToStartTargetApplication => "Процесс обновления завершён, но невозможно запустить целевое приложение!";

        public string CollectingIndexMetadata => "Сбор метаданных с удалённого сервера…";

        public string CollectingCurrentBuildInfo => "Идёт сбор информации о текущей версии…";

        public string CalculatingPatchesShortestPath => "Расчёт кратчайшего пути обновления…";
    }
}
