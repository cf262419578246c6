/*
 * A WinForms window that drives installing, updating, checking and launching a game client in a
 * chosen folder, manages add-ons from a signed catalog, and backs up or restores the client's WTF
 * folder. Each long task goes through Run, which allows only one operation at a time: it disables
 * every registered action control, holds a cancellation source in active, and reports progress,
 * errors and cancellation to the log and status line. ClientEngine does the background work on
 * thread-pool tasks and calls Progress, which hands updates back to the UI thread. Closing, hiding
 * to the tray and self-update all go through exitPending, so an exit requested mid-operation waits
 * until Run finishes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BrabeRex.Lite
{
    /// <summary>
    /// All mutable state lives on the UI thread except progressTicks, which background progress
    /// callbacks update through Interlocked.
    /// </summary>
    sealed class LauncherForm : Form
    {
        /// <summary>
        /// Shared palette: background fills the window, log and list, panel fills pages and
        /// buttons, and gold is used for accents and the primary button.
        /// </summary>
        private readonly Color background = Color.FromArgb(23, 22, 20);
        private readonly Color panel = Color.FromArgb(36, 33, 29);
        private readonly Color gold = Color.FromArgb(218, 174, 90);
        private readonly TextBox folder = new TextBox { Dock = DockStyle.Fill, ReadOnly = true };
        private readonly TextBox log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, WordWrap = true };
        private readonly ListView addons = new ListView { View = View.Details, FullRowSelect = true, MultiSelect = false, Dock = DockStyle.Fill, HideSelection = false };
        private readonly Label status = new Label { Text = UiText.Get("Выберите папку игры и проверьте обновления"), Dock = DockStyle.Fill, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
        private readonly ProgressBar bar = new ProgressBar { Dock = DockStyle.Fill, Style = ProgressBarStyle.Marquee, Visible = false };
        private readonly ThemeTabs tabs = new ThemeTabs { Dock = DockStyle.Fill };
        /// <summary>
        /// Every control registered here is disabled while Run has an operation in progress and
        /// re-enabled when it ends; controls not added here, such as the preference check boxes,
        /// stay usable.
        /// </summary>
        private readonly System.Collections.Generic.List<Control> actions = new System.Collections.Generic.List<Control>();
        private readonly Button cancel = new ThemeButton { Text = UiText.Get("Отменить"), Width = 110, Height = 34, Enabled = false };
        /// <summary>
        /// Plain text file holding only the selected game folder path, written by SaveSettings and
        /// read once at startup.
        /// </summary>
        private readonly string settings = Path.Combine(Program.SettingsFolder, "settings.txt");
        /// <summary>
        /// Non-null exactly while an operation is running; it is both the single-operation lock and
        /// the cancellation handle used by the cancel button and by closing.
        /// </summary>
        private CancellationTokenSource active;
        /// <summary>
        /// Last signed add-on catalog; it starts empty, so RefreshAddons shows nothing until
        /// LoadAddons succeeds.
        /// </summary>
        private System.Collections.Generic.IReadOnlyList<AddonPackage> packages = new System.Collections.Generic.List<AddonPackage>();
        private readonly NotifyIcon tray = new NotifyIcon();
        /// <summary>
        /// 3,600,000 ms is one hour between automatic self-update checks; the timer is started only
        /// after the startup sequence in Shown.
        /// </summary>
        private readonly System.Windows.Forms.Timer updateTimer = new System.Windows.Forms.Timer { Interval = 3600000 };
        /// <summary>
        /// Once set, closing is a real exit rather than a hide to the tray, the startup and timer
        /// steps stop, and Run closes the form when the current operation ends.
        /// </summary>
        private bool exitPending;
        /// <summary>
        /// In smoke mode the tray behaviours are off and the startup network sequence in Shown is
        /// never wired up.
        /// </summary>
        private readonly bool smokeMode;
        private readonly LauncherPreferences preferences;
        private Button gameLocale;
        private Button gameAction;
        private ContextMenuStrip gameLanguageMenu;
        /// <summary>
        /// Null means the folder has not been inspected for the current folder and game language;
        /// RefreshGameLanguage picks the main button's label from it.
        /// </summary>
        private GameInspection gameInspection;

        /// <summary>
        /// Public entry point: default preferences and no load error.
        /// </summary>
        public LauncherForm(bool smoke = false) : this(smoke, new LauncherPreferences(), null)
        {
        }

        /// <summary>
        /// A preference load error is not fatal; it is only recorded in the log.
        /// </summary>
        internal LauncherForm(bool smoke, LauncherPreferences savedPreferences, Exception preferenceError)
        {
            smokeMode = smoke;
            preferences = savedPreferences;
            // Record writes into log, which is a field initializer and already exists here even
            // though the layout has not been built.
            if (preferenceError != null)
                Record(UiText.Get("Не удалось прочитать настройки: ") + preferenceError.Message);
            Text = "brabeRex Lite — " + LiteUpdater.CurrentVersion;
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            Size = new Size(1000, 740);
            MinimumSize = new Size(800, 620);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = background; ForeColor = Color.WhiteSmoke; Font = new Font("Segoe UI", 9.0f);
            AutoScaleMode = AutoScaleMode.Dpi;
            // Five rows from top to bottom: 155 px banner, 54 px folder row, the tab control
            // taking the remaining height, a 50 px status row and an 8 px progress bar.
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(16), BackColor = background };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 155));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 8));
            Panel hero = new Panel { Dock = DockStyle.Fill, BackgroundImageLayout = ImageLayout.Stretch, BackColor = panel };
            hero.BackgroundImage = Image.FromFile(Path.Combine(Application.StartupPath, "assets", "background.jpg"));
            // Draws a black fill at alpha 100 of 255 over the whole banner so the gold title stays
            // readable against the stretched background picture.
            hero.Paint += delegate(object s, PaintEventArgs e) { using (SolidBrush overlay = new SolidBrush(Color.FromArgb(100, 0, 0, 0))) e.Graphics.FillRectangle(overlay, hero.ClientRectangle); };
            PictureBox logo = new PictureBox { Image = Image.FromFile(Path.Combine(Application.StartupPath, "assets", "emblem.png")), SizeMode = PictureBoxSizeMode.Zoom, Width = 110, Dock = DockStyle.Left, BackColor = Color.Transparent };
            Label title = new Label { Text = UiText.Get("brabeRex  LITE\nБольше приключений. Меньше рутины."), Font = new Font("Segoe UI", 16.0f, FontStyle.Bold), ForeColor = gold, AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.Transparent };
            hero.Controls.Add(title); hero.Controls.Add(logo);
            TableLayoutPanel folderRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(0, 6, 0, 4) };
            folderRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            folderRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180));
            // After a folder is picked it is saved at once, and the new path inspected. Setting
            // folder.Text has already fired TextChanged, which clears the old inspection.
            Button choose = Button(UiText.Get("Папка игры"), async delegate
            {
                FolderBrowserDialog picker = new FolderBrowserDialog { Description = UiText.Get("Выберите папку клиента или отдельную пустую папку для установки"), ShowNewFolderButton = true };
                using (picker) { if (picker.ShowDialog(this) != DialogResult.OK) return; folder.Text = picker.SelectedPath; SaveSettings(); }
                // If another operation is running, Run returns without doing anything, so the new
                // folder stays uninspected until the main button is pressed.
                await Run(InspectSelectedGame);
            }); choose.Dock = DockStyle.Fill; choose.Margin = new Padding(4, 0, 4, 0);
            folderRow.Controls.Add(folder); folderRow.Controls.Add(choose, 1, 0);
            Panel gamePage = new Panel { Text = UiText.Get("Игра"), BackColor = panel, Padding = new Padding(12) };
            TableLayoutPanel gameLayout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, ColumnCount = 1 };
            gameLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 62)); gameLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44)); gameLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 94)); gameLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            gameLayout.Controls.Add(new Label { Text = UiText.Get("Установка и обновление клиента\nПроверенные файлы переиспользуются. Прерванная загрузка продолжается после повторного запуска."), Dock = DockStyle.Fill, ForeColor = Color.WhiteSmoke });
            FlowLayoutPanel localeRow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            gameLocale = Button("", ChooseGameLanguage, false); gameLocale.Width = 235; localeRow.Controls.Add(gameLocale);
            gameLayout.Controls.Add(localeRow);
            FlowLayoutPanel gameButtons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, WrapContents = true };
            // The main button has two roles: with no folder it just opens the folder picker;
            // otherwise RunGameAction decides, from the last inspection, whether to inspect,
            // update or play.
            gameAction = Button("", delegate { if (!string.IsNullOrWhiteSpace(folder.Text)) return Run(RunGameAction); choose.PerformClick(); return Task.CompletedTask; }, true);
            gameAction.Width = 260;
            gameButtons.Controls.Add(gameAction);
            // Full check passes true to UpdateGameAsync where the main action passes false.
            // Afterwards the inspection is replaced with a fresh GameInspection and the label is
            // rebuilt from it.
            gameButtons.Controls.Add(Button(UiText.Get("Полная проверка"), delegate { return Run(async delegate(CancellationToken token) { GameManifest manifest = await Manifest(token); ClientEngine engine = Engine(); await Task.Run(delegate { return engine.UpdateGameAsync(manifest, true, token); }, token); gameInspection = new GameInspection(); RefreshGameLanguage(); }); }, false));
            gameButtons.Controls.Add(Button(UiText.Get("Восстановить WTF"), RestoreWtf, false));
            // The backup runs on the thread pool so the window stays responsive; Engine() is
            // called first on the UI thread, so a blank folder fails before any work starts.
            gameButtons.Controls.Add(Button(UiText.Get("Копия WTF"), delegate { return Run(delegate(CancellationToken token) { ClientEngine engine = Engine(); return Task.Run(delegate { BackupWtf(engine, token); }, token); }); }, false));
            gameLayout.Controls.Add(gameButtons); gameLayout.Controls.Add(log); gamePage.Controls.Add(gameLayout);
            Panel addonPage = new Panel { Text = UiText.Get("Аддоны"), Padding = new Padding(10), BackColor = panel };
            TableLayoutPanel addonLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
            addonLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); addonLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 80));
            addons.Columns.Add(UiText.Get("Аддон"), 285); addons.Columns.Add(UiText.Get("Версия"), 110); addons.Columns.Add(UiText.Get("Состояние"), 220);
            // Keeps the state column filling the rest of the list: with a client width of 800, 800
            // − 285 − 110 = 405, and it never gets narrower than 180.
            addons.SizeChanged += delegate { addons.Columns[2].Width = Math.Max(180, addons.ClientSize.Width - addons.Columns[0].Width - addons.Columns[1].Width); };
            FlowLayoutPanel addonActions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true };
            addonActions.Controls.Add(Button(UiText.Get("Обновить каталог"), delegate { return Run(LoadAddons); }, false));
            addonActions.Controls.Add(Button(UiText.Get("Установить / обновить"), delegate { return ChangeAddon(false); }, false));
            addonActions.Controls.Add(Button(UiText.Get("Удалить аддон"), delegate { return ChangeAddon(true); }, false));
            addonLayout.Controls.Add(addons); addonLayout.Controls.Add(addonActions); addonPage.Controls.Add(addonLayout);
            Panel settingsPage = new Panel { Text = UiText.Get("Настройки"), Padding = new Padding(16), BackColor = panel };
            FlowLayoutPanel settingsContent = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
            settingsContent.Controls.Add(new Label { Text = UiText.Get("Служебные данные: LocalAppData → brabeRex Launcher Lite\nПеред изменениями закройте игру и основной лаунчер через трей.\nРезервные копии обновлений сохраняются; WTF и ручные аддоны вне выбранного пакета не удаляются."), Width = 700, Height = 85, ForeColor = Color.WhiteSmoke });
            AddLanguagePreference(settingsContent);
            // Each check box writes straight into the shared preferences object; AddPreference
            // saves the file on every change.
            AddPreference(settingsContent, UiText.Get("Крестик — свернуть в трей"), preferences.CloseToTray, delegate(bool value) { preferences.CloseToTray = value; });
            AddPreference(settingsContent, UiText.Get("Сворачивать в трей кнопкой сворачивания"), preferences.MinimizeToTray, delegate(bool value) { preferences.MinimizeToTray = value; });
            AddPreference(settingsContent, UiText.Get("Очищать Cache перед запуском игры"), preferences.ClearCache, delegate(bool value) { preferences.ClearCache = value; });
            AddPreference(settingsContent, UiText.Get("Автоматически проверять обновления Lite"), preferences.CheckUpdates, delegate(bool value) { preferences.CheckUpdates = value; });
            settingsContent.AutoScroll = true;
            // Goes through RequestExit so the close is a real exit even when close-to-tray is on.
            settingsContent.Controls.Add(Button(UiText.Get("Выход из лаунчера"), delegate { RequestExit(); return Task.CompletedTask; }, false));
            settingsContent.Controls.Add(Button(UiText.Get("Проверить обновление Lite"), delegate { return Run(CheckSelfUpdate); }, false));
            // Saves the log text as UTF-8 without a byte-order mark; the dialog does not go
            // through Run, so it can be used during an operation.
            settingsContent.Controls.Add(Button(UiText.Get("Сохранить диагностику"), delegate { SaveFileDialog dialog = new SaveFileDialog { Filter = "Markdown|*.md", FileName = "brabeRex-Lite-diagnostics.md" }; using (dialog) if (dialog.ShowDialog(this) == DialogResult.OK) File.WriteAllText(dialog.FileName, log.Text, new UTF8Encoding(false)); return Task.CompletedTask; }, false));
            settingsPage.Controls.Add(settingsContent);
            tabs.AddPages(gamePage, addonPage, settingsPage);
            TableLayoutPanel bottom = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 }; bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
            // Cancel only signals the token; the running engine call stops at its next
            // cancellation check, and Run then logs the cancellation and re-enables the controls.
            bottom.Controls.Add(status); bottom.Controls.Add(cancel, 1, 0); Style(cancel); cancel.Click += delegate { status.Text = UiText.Get("Отмена — завершение безопасного этапа…"); if (active != null) active.Cancel(); };
            layout.Controls.Add(hero); layout.Controls.Add(folderRow); layout.Controls.Add(tabs); layout.Controls.Add(bottom); layout.Controls.Add(bar);
            Controls.Add(layout);
            folder.BackColor = panel; folder.ForeColor = Color.Gainsboro; folder.BorderStyle = BorderStyle.FixedSingle;
            // A new folder invalidates the inspection and rebuilds the add-on states.
            // RefreshAddons can throw when the engine cannot be built, so the error is only logged
            // here.
            folder.TextChanged += delegate { gameInspection = null; RefreshGameLanguage(); try { RefreshAddons(); } catch (Exception problem) { Record(UiText.Get("Ошибка состояния аддонов: ") + problem.Message); } };
            // Index 1 is the add-on page; its states are rebuilt on entry only when idle, so the
            // list is not rebuilt during a running add-on change.
            tabs.SelectedIndexChanged += delegate { if (tabs.SelectedIndex == 1 && active == null) try { RefreshAddons(); } catch (Exception problem) { Record(UiText.Get("Ошибка состояния аддонов: ") + problem.Message); } };
            log.BackColor = background; log.ForeColor = Color.Gainsboro; log.BorderStyle = BorderStyle.None;
            addons.BackColor = background; addons.ForeColor = Color.Gainsboro; addons.BorderStyle = BorderStyle.None; addons.OwnerDraw = true;
            addons.DrawColumnHeader += delegate(object s, DrawListViewColumnHeaderEventArgs e) { using (SolidBrush header = new SolidBrush(panel)) e.Graphics.FillRectangle(header, e.Bounds); TextRenderer.DrawText(e.Graphics, e.Header.Text, Font, e.Bounds, gold, TextFormatFlags.VerticalCenter); };
            // Owner drawing paints each cell itself: selected rows get a dark amber fill, others
            // the window background, and long text is cut with an ellipsis.
            addons.DrawSubItem += delegate(object s, DrawListViewSubItemEventArgs e) { using (SolidBrush row = new SolidBrush(e.Item.Selected ? Color.FromArgb(75, 61, 39) : background)) e.Graphics.FillRectangle(row, e.Bounds); TextRenderer.DrawText(e.Graphics, e.SubItem.Text, Font, e.Bounds, Color.Gainsboro, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter); };
            // Diagnostic header line: IntPtr.Size * 8 gives the process bitness, for example 8 × 8
            // = 64 in a 64-bit process, shown next to the OS's own bitness.
            Record("brabeRex Lite " + LiteUpdater.CurrentVersion + " · " + Environment.OSVersion + UiText.Get(" · процесс ") + (IntPtr.Size * 8) + " bit · OS64=" + Environment.Is64BitOperatingSystem);
            // Only IOException is ignored, so the saved path, if readable, fills the folder box
            // and triggers the TextChanged refresh above.
            try { if (File.Exists(settings)) folder.Text = File.ReadAllText(settings); } catch (IOException) { }
            RefreshGameLanguage();
            System.Windows.Forms.Timer heartbeat = new System.Windows.Forms.Timer { Interval = 2000 };
            // Every 2 s, if an operation has reported progress but nothing new has reached the UI
            // for at least 5 s, the status line shows that last message with the elapsed seconds,
            // for example 7 after seven quiet seconds.
            heartbeat.Tick += delegate { if (active != null && lastProgress != null && (DateTime.UtcNow - lastActivity).TotalSeconds >= 5) status.Text = lastProgress + UiText.Get(" · ожидание данных ") + (int)(DateTime.UtcNow - lastActivity).TotalSeconds + UiText.Get(" с · можно отменить"); };
            heartbeat.Start();
            tray.Icon = Icon; tray.Text = "brabeRex Lite — " + LiteUpdater.CurrentVersion;
            ContextMenuStrip trayMenu = new ContextMenuStrip();
            trayMenu.Items.Add(UiText.Get("Открыть brabeRex Lite"), null, delegate { RestoreWindow(); });
            // BeginInvoke defers the exit until the tray menu's click handler has returned, so the
            // form is not closed from inside the menu's own event.
            trayMenu.Items.Add(UiText.Get("Выход"), null, delegate { BeginInvoke(new Action(RequestExit)); });
            tray.ContextMenuStrip = trayMenu;
            tray.DoubleClick += delegate { RestoreWindow(); };
            // Minimizing hides to the tray only when that preference is on and not in smoke mode.
            Resize += delegate { if (!smokeMode && WindowState == FormWindowState.Minimized && preferences.MinimizeToTray) HideToTray(); };
            // Closing order: a plain user close with close-to-tray on becomes a hide; otherwise
            // the exit is marked pending, and a running operation blocks the close until Run's
            // finally closes again.
            FormClosing += delegate(object s, FormClosingEventArgs e)
            {
                if (!smokeMode && !exitPending && e.CloseReason == CloseReason.UserClosing && preferences.CloseToTray)
                {
                    e.Cancel = true; HideToTray(); return;
                }
                // Setting this before the active check means the second Close issued by Run goes
                // straight through.
                exitPending = true;
                if (active != null) { e.Cancel = true; status.Text = UiText.Get("Завершение безопасного этапа и выход…"); active.Cancel(); }
            };
            // The heartbeat timer, tray icon and menus are not owned by the form's control tree,
            // so they are disposed here by hand; hiding the tray icon first removes it from the
            // notification area.
            FormClosed += delegate { heartbeat.Dispose(); updateTimer.Dispose(); tray.Visible = false; tray.Dispose(); trayMenu.Dispose(); if (gameLanguageMenu != null) gameLanguageMenu.Dispose(); };
            // Skipped while another operation runs or the exit is pending; it also rechecks the
            // preference, so turning automatic checks off takes effect without restarting the
            // timer.
            updateTimer.Tick += async delegate { if (preferences.CheckUpdates && active == null && !exitPending) await Run(CheckSelfUpdate); };
            // Startup sequence after the window is shown: self-update check, catalog load, then
            // inspection of a saved folder. Each step is skipped once an exit is pending, which
            // the self-update check can set.
            if (!smoke) Shown += async delegate
            {
                if (preferences.CheckUpdates) await Run(CheckSelfUpdate);
                if (!exitPending) await Run(LoadAddons);
                if (!exitPending && !string.IsNullOrWhiteSpace(folder.Text)) await Run(InspectSelectedGame);
                if (!exitPending) updateTimer.Start();
            };
        }

        /// <summary>
        /// The combo box items and the choices array share indexes: 0 = auto, 1 = ru, 2 = en.
        /// </summary>
        private void AddLanguagePreference(FlowLayoutPanel parent)
        {
            FlowLayoutPanel row = new FlowLayoutPanel { Width = 520, AutoSize = true, WrapContents = false };
            string label = UiText.Get("Язык лаунчера");
            row.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(4, 8, 12, 4) });
            ComboBox select = new ComboBox { AccessibleName = label, Width = 190, DropDownStyle = ComboBoxStyle.DropDownList };
            string[] choices = new[] { "auto", "ru", "en" };
            select.Items.AddRange(new object[] { UiText.Get("Автоматически"), "Русский", "English" });
            // A stored language outside the three choices gives index −1, which leaves the box
            // with no selection.
            select.SelectedIndex = Array.IndexOf(choices, preferences.Language);
            select.SelectionChangeCommitted += delegate
            {
                // SelectionChangeCommitted fires only for user choices, so resetting SelectedIndex
                // below does not re-enter this handler.
                string chosen = choices[select.SelectedIndex], old = preferences.Language;
                if (chosen == old) return;
                // Declining the restart puts the box back on the saved language and saves nothing.
                if (MessageBox.Show(this, UiText.Get("Перезапустить лаунчер, чтобы применить язык?"), label, MessageBoxButtons.YesNo) != DialogResult.Yes)
                {
                    select.SelectedIndex = Array.IndexOf(choices, old);
                    return;
                }
                // On a failed save the in-memory language and the box are both rolled back, so the
                // preference stays as it was.
                try { preferences.Language = chosen; preferences.Save(Program.PreferencesPath); }
                catch (Exception problem)
                {
                    preferences.Language = old;
                    select.SelectedIndex = Array.IndexOf(choices, old);
                    MessageBox.Show(this, problem.Message, UiText.Get("Не удалось сохранить настройки"));
                    return;
                }
                // The flag is set before the exit so whoever created the form can read it after
                // the form closes and start again in the new language.
                RestartForLanguage = true;
                RequestExit();
            };
            row.Controls.Add(select);
            parent.Controls.Add(row);
            // Registered in actions so the language cannot change while an operation is running.
            actions.Add(select);
        }

        /// <summary>
        /// True only when the user confirmed and saved a new launcher language; it is never set
        /// back to false.
        /// </summary>
        public bool RestartForLanguage { get; private set; }

        public void SelectTab(int index)
        {
            tabs.SelectedIndex = index;
        }

        /// <summary>
        /// change updates the preferences object first, and then the whole preferences file is
        /// saved; a failed save is shown in a message box and the check box keeps its new state.
        /// </summary>
        private void AddPreference(FlowLayoutPanel parent, string text, bool value, Action<bool> change)
        {
            CheckBox control = new CheckBox { Text = text, Checked = value, AutoSize = true, ForeColor = Color.Gainsboro, Margin = new Padding(4, 5, 4, 5) };
            // Saving on every toggle means no separate apply step exists for these settings.
            control.CheckedChanged += delegate { change(control.Checked); try { preferences.Save(Program.PreferencesPath); } catch (Exception problem) { MessageBox.Show(this, problem.Message, UiText.Get("Не удалось сохранить настройки")); } };
            parent.Controls.Add(control);
        }
        /// <summary>
        /// Showing the tray icon before hiding keeps a way back to the window; RestoreWindow undoes
        /// each step.
        /// </summary>
        private void HideToTray()
        {
            tray.Visible = true;
            ShowInTaskbar = false;
            Hide();
        }
        /// <summary>
        /// Normal state must be set after Show, because a window hidden while minimized would
        /// otherwise come back still minimized.
        /// </summary>
        private void RestoreWindow()
        {
            ShowInTaskbar = true;
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
            tray.Visible = false;
        }
        /// <summary>
        /// Marks the exit before Close so FormClosing does not turn it into a hide to the tray.
        /// </summary>
        private void RequestExit()
        {
            exitPending = true;
            Close();
        }
        /// <summary>
        /// Combines the saved game locale, the folder contents and whether the launcher UI is not
        /// in English into one locale code.
        /// </summary>
        private string SelectedGameLanguage()
        {
            return GameLanguage.Select(preferences.GameLocale, folder.Text, !UiText.IsEnglish);
        }

        /// <summary>
        /// Only ruRU maps to Russian; any other code, including enGB, is shown as English (UK).
        /// </summary>
        private static string LanguageName(string locale)
        {
            return locale == "ruRU" ? "Русский" : "English (UK)";
        }

        /// <summary>
        /// A locale counts as installed when its archive exists, for example
        /// Data/enGB/locale-enGB.MPQ under the game folder.
        /// </summary>
        private bool LocalePresent(string locale)
        {
            return !string.IsNullOrWhiteSpace(folder.Text) && File.Exists(Path.Combine(folder.Text, "Data", locale, "locale-" + locale + ".MPQ"));
        }

        /// <summary>
        /// Rebuilds both game buttons from current state; the main button's label follows the same
        /// order of cases that RunGameAction acts on.
        /// </summary>
        private void RefreshGameLanguage()
        {
            string locale = SelectedGameLanguage();
            gameLocale.Text = UiText.Get("Язык игры") + " · " + LanguageName(locale) + " ▾";
            gameLocale.AccessibleName = gameLocale.Text;
            // No folder: the main button only opens the folder picker.
            if (string.IsNullOrWhiteSpace(folder.Text))
            {
                gameAction.Text = UiText.Get("Выбрать папку");
                return;
            }
            // Inspection missing or cleared: pressing the button runs an inspection.
            if (gameInspection == null)
            {
                gameAction.Text = UiText.Get("Проверить файлы");
                return;
            }
            // Nothing to download means the client is ready, so the button launches the game.
            if (!gameInspection.NeedsUpdate)
            {
                gameAction.Text = UiText.Get("ИГРАТЬ");
                return;
            }
            // For a needed update the label names the kind of work: no Wow.exe means a fresh
            // install, a missing locale archive means downloading that language, anything else is
            // a plain update.
            if (!File.Exists(Path.Combine(folder.Text, "Wow.exe")))
                gameAction.Text = UiText.Get("Установить игру");
            else if (!LocalePresent(locale))
                gameAction.Text = string.Format(UiText.Get("Скачать {0}"), LanguageName(locale));
            else
                gameAction.Text = UiText.Get("Обновить");
            // The size uses binary units: 3,221,225,472 bytes is 3 GB, and 5,242,880 bytes is 5
            // MB.
            long bytes = gameInspection.DownloadBytes;
            string size = bytes >= 1024L * 1024L * 1024L
                ? (bytes / (1024.0 * 1024.0 * 1024.0)).ToString("0.##") + UiText.Get(" ГБ")
                : (bytes / (1024.0 * 1024.0)).ToString("0.##") + UiText.Get(" МБ");
            // Sizes under 1 MB are shown in whole KB rounded up, so 1,536 bytes shows as 2 KB;
            // zero bytes stays at 0 MB from the branch above.
            if (bytes > 0 && bytes < 1024L * 1024L) size = Math.Ceiling(bytes / 1024.0).ToString("0") + UiText.Get(" КБ");
            gameAction.Text += " · " + string.Format(UiText.Get("≈ {0}"), size);
        }

        /// <summary>
        /// Returns a completed task because the menu opens without blocking; the language change
        /// happens later in the item click handler.
        /// </summary>
        private Task ChooseGameLanguage()
        {
            if (gameLanguageMenu == null)
                gameLanguageMenu = new ContextMenuStrip { BackColor = panel, ForeColor = gold, ShowCheckMargin = true, ShowImageMargin = false };
            while (gameLanguageMenu.Items.Count > 0) gameLanguageMenu.Items[0].Dispose();
            string[] choices = new[] { "ruRU", "enGB" };
            for (int i = 0; i < choices.Length; i++)
            {
                string locale = choices[i];
                string name = LanguageName(locale);
                string state = LocalePresent(locale) ? UiText.Get("Установлен") : UiText.Get("Не установлен");
                // The check mark follows the resolved locale, not just the saved preference.
                ToolStripMenuItem item = new ToolStripMenuItem(name + " · " + state) { Checked = locale == SelectedGameLanguage() };
                // Changing the language saves first and rolls back on a failed save. It then
                // clears the inspection, because the manifest and download size depend on the
                // locale.
                item.Click += async delegate
                {
                    string old = preferences.GameLocale;
                    preferences.GameLocale = locale;
                    try { preferences.Save(Program.PreferencesPath); }
                    catch (Exception problem) { preferences.GameLocale = old; Record(UiText.Get("Ошибка: ") + problem.Message); return; }
                    gameInspection = null;
                    RefreshGameLanguage();
                    // Re-inspection goes through Run, so it is silently skipped if another
                    // operation is already in progress.
                    if (!string.IsNullOrWhiteSpace(folder.Text)) await Run(InspectSelectedGame);
                };
                gameLanguageMenu.Items.Add(item);
            }
            gameLanguageMenu.Show(gameLocale, new Point(0, gameLocale.Height));
            return Task.CompletedTask;
        }

        /// <summary>
        /// The inspection is cleared before the network work so the button shows the check-files
        /// label during the run, and is filled again only when InspectGameAsync succeeds.
        /// </summary>
        private async Task InspectSelectedGame(CancellationToken token)
        {
            gameInspection = null;
            RefreshGameLanguage();
            ClientEngine engine = Engine();
            GameManifest manifest = await Manifest(token);
            // The inspection runs on the thread pool; the await returns to the UI thread, so
            // gameInspection and the labels are updated there.
            gameInspection = await Task.Run(delegate { return engine.InspectGameAsync(manifest, token); }, token);
            RefreshGameLanguage();
        }

        /// <summary>
        /// Acts on the last inspection: with none it only inspects; with a pending update it
        /// updates; otherwise it launches the game, and the launch returns the next inspection.
        /// </summary>
        private async Task RunGameAction(CancellationToken token)
        {
            // An inspection here only refreshes the label; the user presses again to update or
            // play.
            if (gameInspection == null) { await InspectSelectedGame(token); return; }
            bool apply = gameInspection.NeedsUpdate;
            ClientEngine engine = Engine();
            GameManifest manifest = await Manifest(token);
            // The inspection is cleared before the update so a failed or cancelled update leaves
            // the check-files label rather than an outdated result.
            if (apply)
            {
                gameInspection = null;
                RefreshGameLanguage();
                await Task.Run(delegate { return engine.UpdateGameAsync(manifest, false, token); }, token);
                gameInspection = new GameInspection();
            }
            else
            {
                string locale = SelectedGameLanguage();
                // The locale is read on the UI thread before the background launch, and ClearCache
                // is passed so the cache-clearing preference is applied by the engine.
                gameInspection = await Task.Run(delegate { return engine.PlayAsync(manifest, token, null, preferences.ClearCache, locale); }, token);
            }
            RefreshGameLanguage();
        }

        /// <summary>
        /// Creates the settings folder first so the first save on a new machine does not fail.
        /// </summary>
        private void SaveSettings()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(settings));
            File.WriteAllText(settings, folder.Text);
        }
        private void Style(Button button) { button.FlatStyle = FlatStyle.Flat; button.BackColor = panel; button.ForeColor = gold; button.FlatAppearance.BorderColor = Color.FromArgb(85, 76, 56); }
        /// <summary>
        /// Builds a themed button whose click runs the async handler and shows any exception in a
        /// message box instead of letting it escape the event. Registering it in actions lets Run
        /// disable it.
        /// </summary>
        private Button Button(string text, Func<Task> click, bool primary = false)
        {
            Button result = new ThemeButton { Text = text, Width = 175, Height = 34, Margin = new Padding(4) };
            Style(result);
            if (primary) { result.BackColor = gold; result.ForeColor = background; result.Font = new Font(Font, FontStyle.Bold); }
            // Exceptions thrown inside Run are already caught there, so this mostly catches
            // failures before Run starts, such as Engine() on a blank folder in RestoreWtf.
            result.Click += async delegate { try { await click(); } catch (Exception problem) { MessageBox.Show(this, problem.Message, "brabeRex Lite"); } };
            actions.Add(result);
            return result;
        }

        /// <summary>
        /// Every operation builds its own engine for the current folder and routes its progress
        /// text into Progress; a blank folder throws IOException.
        /// </summary>
        private ClientEngine Engine()
        {
            if (string.IsNullOrWhiteSpace(folder.Text)) throw new IOException(UiText.Get("Выберите папку игры."));
            return new ClientEngine(folder.Text, Progress, null, null);
        }
        /// <summary>
        /// Progress bookkeeping: lastStage stops repeated stage lines in the log, lastProgress
        /// feeds the heartbeat and error messages, and progressName, progressBytes and progressAt
        /// hold the previous byte sample for the speed figure.
        /// </summary>
        private string lastStage, lastProgress;
        private long progressTicks;
        private string progressName;
        private long progressBytes;
        private DateTime progressAt, lastActivity;
        /// <summary>
        /// May be called from engine background threads. It throttles to one update every 150 ms,
        /// except for milestone messages, and posts the rest to the UI thread.
        /// </summary>
        private void Progress(string text)
        {
            // The operation is captured now so a message arriving after that operation has ended,
            // or after a new one has started, is dropped on the UI thread.
            CancellationTokenSource current = active;
            lastProgress = text;
            long now = DateTime.UtcNow.Ticks;
            // Messages starting with the download-preparation, add-on download, game-updated,
            // add-on installed or add-on removed prefixes always pass; any other message within
            // 150 ms of the last passed one is discarded.
            if (!(text.StartsWith(UiText.Get("Подготовка загрузки:")) || text.StartsWith(UiText.Get("Скачивание аддона:")) || text.StartsWith(UiText.Get("Игра обновлена")) || text.StartsWith(UiText.Get("Аддон установлен")) || text.StartsWith(UiText.Get("Аддон удалён"))) &&
                now - Interlocked.Read(ref progressTicks) < TimeSpan.TicksPerMillisecond * 150) return;
            Interlocked.Exchange(ref progressTicks, now);
            if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(delegate
            {
                // Any update that reaches the UI counts as activity, which resets the heartbeat's
                // quiet timer.
                if (active == null || !ReferenceEquals(active, current)) return;
                lastActivity = DateTime.UtcNow;
                // Byte progress has the form "name — value / size"; any other text is treated as a
                // stage and logged once per distinct text.
                Match metric = Regex.Match(text, "^(.*) — ([0-9]+) / ([0-9]+)$");
                if (!metric.Success)
                {
                    status.Text = text; bar.Style = ProgressBarStyle.Marquee; if (lastStage != text) { lastStage = text; log.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + text + Environment.NewLine); }
                    return;
                }
                long value = long.Parse(metric.Groups[2].Value), size = long.Parse(metric.Groups[3].Value);
                string name = metric.Groups[1].Value;
                DateTime time = DateTime.UtcNow;
                double seconds = (time - progressAt).TotalSeconds;
                // Speed counts only when the same file is still growing: 5,242,880 new bytes over
                // 0.5 s gives 5 / 0.5 = 10.0 MB/s; a new file or a restarted count shows 0.
                double speed = name == progressName && value >= progressBytes && seconds > 0 ? (value - progressBytes) / seconds / 1048576.0 : 0;
                progressName = name; progressBytes = value; progressAt = time;
                bar.Style = ProgressBarStyle.Continuous; bar.Maximum = 1000;
                // The bar works in tenths of a percent: 250 of 1,000 bytes gives 250, and a zero
                // size gives 0 instead of dividing by zero.
                bar.Value = size == 0 ? 0 : (int)Math.Min(1000.0, value * 1000.0 / size);
                status.Text = name + " — " + (size == 0 ? 0 : value * 100.0 / size).ToString("F1") + UiText.Get("% файла · ") + (value / 1048576.0).ToString("F1") + " / " + (size / 1048576.0).ToString("F1") + UiText.Get(" МБ · ") + speed.ToString("F1") + UiText.Get(" МБ/с");
            }));
        }
        /// <summary>
        /// Writes a time-stamped line to the log and mirrors it in the status line; it must run on
        /// the UI thread.
        /// </summary>
        private void Record(string text) { log.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + text + Environment.NewLine); status.Text = text; }
        /// <summary>
        /// Reads keys/&lt;name&gt;.xml from the program folder; a missing file throws, and the
        /// error reaches the caller's Run.
        /// </summary>
        private string Key(string name) { return File.ReadAllText(Path.Combine(Application.StartupPath, "keys", name + ".xml")); }
        /// <summary>
        /// Downloads the game manifest for the resolved locale and loads it with the manifest key,
        /// passing 8 MiB to the reader. CheckProfile then checks it against the language, so a
        /// mismatch fails before any engine work.
        /// </summary>
        private async Task<GameManifest> Manifest(CancellationToken token)
        {
            Record(UiText.Get("Получение и проверка подписи игрового манифеста…"));
            string language = SelectedGameLanguage();
            using (CdnReader http = new CdnReader())
            {
                GameManifest result = GameManifest.Load(await http.ReadAsync(GameLanguage.ManifestUrl(language), 8 * 1024 * 1024, token), Key("manifest"));
                GameLanguage.CheckProfile(result, language);
                return result;
            }
        }
        /// <summary>
        /// Loading the catalog replaces packages before the list is rebuilt; if loading fails,
        /// packages keeps its previous contents.
        /// </summary>
        private async Task LoadAddons(CancellationToken token)
        {
            using (CdnReader http = new CdnReader()) packages = AddonCatalog.Load(await http.ReadAsync("https://launcher.example/addons/catalog.json", 2 * 1024 * 1024, token), Key("addons"));
            RefreshAddons(); Record(UiText.Get("Подпись каталога проверена. Аддонов: ") + packages.Count);
        }
        /// <summary>
        /// Rebuilds the add-on list. Without a folder it shows only catalog entries with a
        /// choose-folder state. With a folder it also lists retired add-ons the engine reports and
        /// asks the engine for each package's state.
        /// </summary>
        private void RefreshAddons()
        {
            addons.Items.Clear();
            // Each row's Tag keeps the AddonPackage, so ChangeAddon gets the package straight from
            // the selected row.
            foreach (AddonPackage package in folder.Text.Length == 0 ? packages : packages.Concat(Engine().RetiredAddons(packages)))
            {
                string state = package.Retired ? UiText.Get("Доступно удаление") : folder.Text.Length == 0 ? UiText.Get("Выберите папку игры") : Engine().AddonStatus(package);
                addons.Items.Add(new ListViewItem(new[] { package.Title, package.Version, state }) { Tag = package });
            }
        }
        /// <summary>
        /// Needs a selected row and a yes to the confirmation; the change runs on the thread pool
        /// and the list is rebuilt afterwards on the UI thread.
        /// </summary>
        private Task ChangeAddon(bool uninstall)
        {
            if (addons.SelectedItems.Count == 0) { MessageBox.Show(this, UiText.Get("Выберите аддон в списке.")); return Task.CompletedTask; }
            AddonPackage package = (AddonPackage)addons.SelectedItems[0].Tag;
            if (MessageBox.Show(this, (uninstall ? UiText.Get("Удалить ") : UiText.Get("Установить / обновить ")) + package.Title + UiText.Get("? Существующие файлы пакета будут сохранены в резервной копии. Настройки WTF сохраняются."), UiText.Get("Аддоны"), MessageBoxButtons.YesNo) != DialogResult.Yes) return Task.CompletedTask;
            // The engine is built inside the operation, so a blank folder is reported by Run as an
            // error.
            return Run(async delegate(CancellationToken token) { ClientEngine engine = Engine(); await Task.Run(delegate { return engine.ChangeAddonAsync(package, uninstall, token); }, token); RefreshAddons(); });
        }
        /// <summary>
        /// Both dialogs come before Run, so a cancelled picker or a declined confirmation changes
        /// nothing.
        /// </summary>
        private Task RestoreWtf()
        {
            // Built before the dialogs so the picker can open inside the folder's WTF_backups; a
            // blank folder throws here.
            ClientEngine engine = Engine();
            FolderBrowserDialog picker = new FolderBrowserDialog { Description = UiText.Get("Выберите папку снимка внутри WTF_backups"), SelectedPath = Path.Combine(engine.Root, "WTF_backups"), ShowNewFolderButton = false };
            string snapshot;
            using (picker) { if (picker.ShowDialog(this) != DialogResult.OK) return Task.CompletedTask; snapshot = picker.SelectedPath; if (MessageBox.Show(this, UiText.Get("Заменить текущие настройки WTF выбранной копией? Текущие файлы сохранятся для отката."), UiText.Get("Восстановление WTF"), MessageBoxButtons.YesNo) != DialogResult.Yes) return Task.CompletedTask; }
            return Run(delegate(CancellationToken token) { return Task.Run(delegate { engine.RestoreWtf(snapshot, token); }, token); });
        }
        /// <summary>
        /// Copies WTF into a new folder under WTF_backups while holding a ClientLease on the
        /// engine's store for the whole copy.
        /// </summary>
        private void BackupWtf(ClientEngine engine, CancellationToken token)
        {
            using (new ClientLease(engine.Store))
            {
                string source = FileInspection.Resolve(engine.Root, "WTF");
                if (!Directory.Exists(source)) throw new IOException(UiText.Get("Папка WTF отсутствует."));
                // The UTC time stamp sorts backups by time, and the GUID in hex keeps two backups
                // made in the same second apart.
                string copy = FileInspection.Resolve(engine.Root, "WTF_backups/" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N"));
                CopyFolder(source, copy, token);
            }
        }
        /// <summary>
        /// Recursive copy that checks for cancellation before each file and after each 64 KiB
        /// chunk; a cancelled copy leaves the files already written in the target.
        /// </summary>
        private static void CopyFolder(string source, string target, CancellationToken token)
        {
            FileInspection.Resolve(Path.GetDirectoryName(source), Path.GetFileName(source));
            Directory.CreateDirectory(target);
            // Each file is streamed in 64 KiB chunks rather than read whole, so large files use a
            // fixed buffer; the Resolve results are not used.
            foreach (string file in Directory.GetFiles(source)) { token.ThrowIfCancellationRequested(); FileInspection.Resolve(source, Path.GetFileName(file)); using (FileStream input = File.OpenRead(file)) using (FileStream output = File.Create(Path.Combine(target, Path.GetFileName(file)))) { byte[] copyBuffer = new byte[64 * 1024]; int copied; while ((copied = input.Read(copyBuffer, 0, copyBuffer.Length)) > 0) { token.ThrowIfCancellationRequested(); output.Write(copyBuffer, 0, copied); } } }
            // Subfolders are copied depth-first with the same token.
            foreach (string child in Directory.GetDirectories(source)) CopyFolder(child, Path.Combine(target, Path.GetFileName(child)), token);
        }
        /// <summary>
        /// Prepares a self-update checked with the manifest key; if one is ready and the user
        /// agrees, starts the updater and marks the exit, so Run closes the launcher when the check
        /// ends.
        /// </summary>
        private async Task CheckSelfUpdate(CancellationToken token)
        {
            LiteUpdater updater = new LiteUpdater(Key("manifest"));
            bool available;
            try { available = await updater.Prepare(token, Progress); }
            catch (InvalidDataException problem) when (problem.Message.Contains("404")) { Record(UiText.Get("Канал обновления Lite ещё не опубликован. Игра и аддоны обновляются независимо.")); return; }
            if (!available) { Record(UiText.Get("Новых версий Lite нет.")); return; }
            // The confirmation needs a visible owner, so a window hidden in the tray is restored
            // first.
            if (!Visible) RestoreWindow();
            // Only the exit flag is set here; the close itself happens in Run's finally block.
            if (MessageBox.Show(this, UiText.Get("Обновление Lite проверено. Установить и перезапустить?"), UiText.Get("Обновление"), MessageBoxButtons.YesNo) == DialogResult.Yes) { updater.Start(); exitPending = true; }
        }
        /// <summary>
        /// The single way long work starts: it rejects overlap, disables the actions, resets the
        /// progress bookkeeping and turns the result into log lines, with the last stage reported
        /// on failure or cancel.
        /// </summary>
        private async Task Run(Func<CancellationToken, Task> action)
        {
            // A second request while one is running is dropped without any message.
            if (active != null) return;
            lastStage = null; lastProgress = null; Interlocked.Exchange(ref progressTicks, 0);
            // A new token source for each operation lets Progress tell its own messages from those
            // of an earlier operation.
            active = new CancellationTokenSource(); actions.ForEach(c => c.Enabled = false); cancel.Enabled = true; bar.Visible = true;
            try { lastActivity = DateTime.UtcNow; Record(UiText.Get("Операция начата")); await action(active.Token); Record(UiText.Get("Операция завершена успешно.")); }
            catch (OperationCanceledException) { if (lastProgress != null) Record(UiText.Get("Последний этап: ") + lastProgress); Record(UiText.Get("Отменено. Докачка и резервные копии сохранены.")); }
            catch (Exception problem) { if (lastProgress != null) Record(UiText.Get("Последний этап: ") + lastProgress); Record(UiText.Get("Ошибка: ") + problem.Message); log.AppendText(UiText.Get("Тип: ") + problem.GetType().Name + UiText.Get("; код: ") + problem.HResult + Environment.NewLine); }
            finally
            {
                // Disposing and clearing active re-enables everything and makes any late progress
                // messages for this operation be discarded.
                active.Dispose(); active = null; actions.ForEach(c => c.Enabled = true); cancel.Enabled = false; bar.Visible = false;
                // A close requested during the operation was cancelled in FormClosing; it is
                // issued again through BeginInvoke once the operation has fully ended.
                if (exitPending) BeginInvoke(new Action(Close));
            }
        }
    }
}
