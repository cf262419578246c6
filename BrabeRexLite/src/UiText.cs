/*
 * Translates Russian interface strings into English when English is selected, and otherwise
 * returns them unchanged. Initialize decides the language once from a stored preference and the
 * system language, and sets a static flag. Get reads that flag on every call and looks up the
 * exact Russian text in a fixed table. IsPreference tells which preference strings the class
 * recognizes. Until Initialize runs, the flag is false, so Get returns the Russian text as passed.
 */
using System;
using System.Collections.Generic;

namespace BrabeRex.Lite
{
    public static class UiText
    {
        /// <summary>
        /// Keys are the Russian source strings and must match character for character under ordinal
        /// comparison, including leading and trailing spaces and punctuation. For example, " МБ"
        /// and " МБ · " are separate entries, and "Установить / обновить" with and without a
        /// trailing space are two different keys. Placeholders such as {0} are kept in the English
        /// values so the result can still be formatted after lookup. The collection initializer
        /// calls Add, so a repeated key would throw during type initialization and make the whole
        /// class unusable.
        /// </summary>
        private static readonly Dictionary<string,string> English = new Dictionary<string,string>(StringComparer.Ordinal){
{"Выбрать папку","Choose folder"},
{"Проверить файлы","Check files"},
{"Установить игру","Install game"},
{"Скачать {0}","Download {0}"},
{"Обновить","Update"},
{"≈ {0}","≈ {0}"},{" ГБ"," GB"},{" МБ"," MB"},{" КБ"," KB"},
{" (убран из каталога)"," (removed from the catalogue)"},
{" · ожидание данных "," · waiting for data for "},{" · процесс "," · process "},{" МБ · "," MB · "},
{" МБ/с"," MB/s"},{" с · можно отменить"," s · you can cancel"},{" символов): "," characters): "},
{"% файла · ","% of file · "},{"; код: ","; code: "},
{"? Существующие файлы пакета будут сохранены в резервной копии. Настройки WTF сохраняются.","? Existing package files will be backed up. Your WTF settings are kept."},
{"Cache очищен.","Cache cleared."},
{"brabeRex  LITE\nБольше приключений. Меньше рутины.","brabeRex  LITE\nMore adventures. Less waiting."},
{"brabeRex Lite уже запущен.","brabeRex Lite is already running."},
{"Автоматически","Automatic"},
{"Автоматически проверять обновления Lite","Automatically check for Lite updates"},
{"Аддон","Addon"},
{"Аддон удалён","Addon removed"},
{"Аддон удалён. Настройки WTF сохранены.","Addon removed. WTF settings saved."},
{"Аддон установлен","Addon installed"},
{"Аддон установлен: ","Addon installed: "},
{"Аддоны","Addons"},
{"Версия","Version"},
{"Восстановить WTF","Restore WTF"},
{"Восстановление WTF","Restore WTF"},
{"Восстановление незавершённых операций…","Recovery of uncompleted operations…"},
{"Выберите аддон в списке.","Select the addon in the list."},
{"Выберите отдельную папку игры.","Select a separate folder for the game."},
{"Выберите папку игры","Select the game folder"},
{"Выберите папку игры и проверьте обновления","Select the game folder and check for updates"},
{"Выберите папку игры.","Select the game folder."},
{"Выберите папку клиента или отдельную пустую папку для установки","Select a client folder or a separate empty folder to install"},
{"Выберите папку снимка внутри WTF_backups","Select a backup folder inside WTF_backups"},
{"Выберите снимок внутри WTF_backups.","Select a backup inside WTF_backups."},
{"Выберите целую папку снимка.","Select the entire backup folder."},
{"Выход","Exit"},
{"Выход из лаунчера","Exit launcher"},
{"Доступно удаление","Removal available"},
{"Есть обновление","Update available"},
{"Завершение безопасного этапа и выход…","Finishing the current step before exiting…"},
{"Закройте игру и основной лаунчер, включая значок в трее.","Close the game and exit the main launcher from its tray menu."},
{"Заменить текущие настройки WTF выбранной копией? Текущие файлы сохранятся для отката.","Replace the current WTF settings with a selected copy? Current files will be saved for rollback."},
{"ИГРАТЬ","PLAY"},
{"Игра","Game"},
{"Игра обновлена","Game updated"},
{"Игра обновлена. Версия ","Game updated to version "},
{"Канал обновления Lite ещё не опубликован. Игра и аддоны обновляются независимо.","Lite updates are unavailable. You can still update the game and addons."},
{"Копия WTF","Back up WTF"},
{"Крестик — свернуть в трей","Close button hides Lite in the tray"},
{"Настройки","Settings"},
{"Настройки WTF восстановлены.","WTF settings restored."},
{"Не удалось прочитать настройки: ","Could not read settings: "},
{"Не удалось сохранить настройки","Could not save settings"},
{"Не установлен","Not installed"},
{"Недостаточно свободного места для загрузки и безопасной установки.","There is not enough free space to download and install safely."},
{"Некорректная настройка: ","Invalid setting: "},
{"Новых версий Lite нет.","Lite is up to date."},
{"Обнаружено незавершённое обновление основного лаунчера. Сначала завершите восстановление в нём.","The main launcher has an unfinished update. Open it and complete recovery first."},
{"Обновить каталог","Refresh catalogue"},
{"Обновление","Update"},
{"Обновление Lite не завершено","Lite update did not finish"},
{"Обновление Lite проверено. Установить и перезапустить?","The Lite update has been verified. Install and restart now?"},
{"Обновление Lite: ","Lite update: "},
{"Обновление не новее установленной версии Lite.","The update is not newer than the installed Lite version."},
{"Операция завершена успешно.","Operation completed successfully."},
{"Язык игры","Game language"},
{"Получен неверный манифест английского клиента","The English game manifest has the wrong contents"},
{"Операция начата","Operation started"},
{"Основной лаунчер должен сначала завершить восстановление или перенос файлов.","The main launcher must first complete file recovery or transfer."},
{"Открыть brabeRex Lite","Open brabeRex Lite"},
{"Отмена — завершение безопасного этапа…","Cancelling after the current step…"},
{"Отменено. Докачка и резервные копии сохранены.","Cancelled. Download progress and backups are saved."},
{"Отменить","Cancel"},
{"Очистка Cache перед запуском…","Cleaning up Cache before launch…"},
{"Очищать Cache перед запуском игры","Clean Cache before launching the game"},
{"Ошибка состояния аддонов: ","Addon state error: "},
{"Ошибка: ","Error: "},
{"Папка WTF отсутствует.","The WTF folder is missing."},
{"Папка игры","Game folder"},
{"Папка игры выбрана. Состояние аддонов обновлено.","Game folder selected. Add-on status updated."},
{"Перезапустить лаунчер, чтобы применить язык?","Restart the launcher to apply the language change?"},
{"Перенос старых служебных данных: ","Moving existing launcher data: "},
{"Подготовка загрузки:","Preparing download:"},
{"Подготовка загрузки: ","Preparing download: "},
{"Подпись каталога проверена. Аддонов: ","Catalogue signature verified. Addons: "},
{"Полная проверка","Full verification"},
{"Получение и проверка подписи игрового манифеста…","Fetching the game manifest and checking its signature…"},
{"Последний этап: ","Last step: "},
{"Применение аддона с резервной копией…","Backing up and applying the addon…"},
{"Проверить / обновить","Check for updates"},
{"Проверить обновление Lite","Check for Lite updates"},
{"Проверка ","Verification "},
{"Проверка архива перед переносом: ","Checking the archive before transfer: "},
{"Проверка архива: ","Verifying archive: "},
{"Сворачивать в трей кнопкой сворачивания","Minimise button hides Lite in the tray"},
{"Системная папка Windows не подходит для игры.","The Windows system folder is not suitable for the game."},
{"Скачивание аддона:","Downloading addon:"},
{"Скачивание аддона: ","Downloading addon: "},
{"Скачивание: ","Downloading: "},
{"Слишком большой файл настроек.","The settings file is too large."},
{"Слишком длинный путь для Windows 7 (","Path too long for Windows 7 ("},
{"Служебные данные: LocalAppData → brabeRex Launcher Lite\nПеред изменениями закройте игру и основной лаунчер через трей.\nРезервные копии обновлений сохраняются; WTF и ручные аддоны вне выбранного пакета не удаляются.","Launcher data: LocalAppData → brabeRex Launcher Lite\nBefore making changes, close the game and exit the main launcher from the tray.\nUpdates keep backups, WTF settings and manually installed addons outside the selected package."},
{"Сначала установите или обновите игру.","Install or update the game first."},
{"Снимок пуст; восстановление остановлено.","The backup is empty. Restore cancelled."},
{"Состояние","Status"},
{"Сохранение резервных копий и применение обновления…","Saving backups and applying updates…"},
{"Сохранить диагностику","Save diagnostics"},
{"Старый Lite ещё работает.","The previous Lite process is still running."},
{"Тип: ","Type: "},
{"Удалить ","Remove "},
{"Удалить аддон","Remove addon"},
{"Удалять можно только аддон, установленный через Lite. Настройки WTF не затрагиваются.","You can remove addons installed through Lite. Your WTF settings are kept."},
{"Установить / обновить","Install / update"},
{"Установить / обновить ","Install / update "},
{"Установка и обновление клиента\nПроверенные файлы переиспользуются. Прерванная загрузка продолжается после повторного запуска.","Install and update the game\nVerified files are reused. Downloads resume when you start them again."},
{"Установлен","Installed"},
{"Установлен вручную","Manually installed"},
{"Этот аддон убран из каталога; доступно только удаление.","This addon has been removed from the catalogue. You can uninstall it."},
{"Язык лаунчера","Launcher language"}
        };
        /// <summary>
        /// The field defaults to false, which means Russian. Only Initialize changes it, and the
        /// last call wins.
        /// </summary>
        private static bool useEnglish;

        public static bool IsEnglish { get { return useEnglish; } }

        /// <summary>
        /// Accepts exactly "auto", "ru" and "en", compared case-sensitively. "EN", "Ru" or null
        /// give false. Initialize does not call this check, so validating a stored setting is left
        /// to the caller.
        /// </summary>
        public static bool IsPreference(string value)
        {
            return value == "auto" || value == "ru" || value == "en";
        }

        /// <summary>
        /// Any preference other than "en" or "ru", including "auto", null or an unknown value,
        /// defers to the system language. Traced cases: ("auto", "ru-RU") gives Russian; ("auto",
        /// "uk") gives English; ("ru", "en-US") gives Russian; ("en", "ru") gives English; ("auto",
        /// null) gives English.
        /// </summary>
        public static void Initialize(string preference, string systemLanguage)
        {
            // The static string.Equals accepts a null systemLanguage. StartsWith is only reached
            // after the null check. Only "ru" or a "ru-" prefix counts as Russian, in any letter
            // case, so a value such as "rus" or "ru_RU" is treated as non-Russian.
            bool systemIsRussian = string.Equals(systemLanguage, "ru", StringComparison.OrdinalIgnoreCase) ||
                (systemLanguage != null &&
                 systemLanguage.StartsWith("ru-", StringComparison.OrdinalIgnoreCase));
            // "en" forces English and "ru" forces Russian. Any other preference chooses English
            // exactly when the system language is not Russian.
            useEnglish = preference == "en" || (preference != "ru" && !systemIsRussian);
        }

        /// <summary>
        /// Returns either the given Russian text or its English entry. It never throws for a string
        /// that is missing from the table.
        /// </summary>
        public static string Get(string message)
        {
            // In Russian mode the input is returned as is, without a lookup, so a null message
            // comes back as null here.
            if (!useEnglish) return message;
            string translated;
            // A message with no entry falls back to the original Russian text, so untranslated
            // strings still appear, only in Russian. In English mode a null message would make
            // Dictionary.TryGetValue throw ArgumentNullException.
            return English.TryGetValue(message, out translated) ? translated : message;
        }
    }
}
