/*
 * Main window of an update client. It allows one running instance through a named mutex and loads
 * config.xml. It asks for a root folder when none is set, starts ModuleClient.Core.System, and
 * rebuilds the profile grid every five seconds. Checkbox edits in the grid are written back to the
 * matching profile. Closing the window hides it to the tray unless _shutdown was set first, so
 * every real exit path sets that flag before closing.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using ModuleClient.Core;
using ModuleClient.Profile;
using UpdateClient.Properties;
using UpdateServer;
using Application=System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

namespace UpdateClient
{
    ///------------------------------------------------------------------------
    /// <summary>
    #region Основной класс.
    /// </summary>
    ///------------------------------------------------------------------------
    public partial class MainWindow
    {
        ///------------------------------------------------------------------------
        /// <summary>
        #region Описание переменных класса.
        /// </summary>
        ///------------------------------------------------------------------------
        private readonly ObservableCollection<ProfileData> _gridSource = new ObservableCollection<ProfileData>();

        /// <summary>
        /// Tray icon that is shown only while the window is hidden; double-clicking it restores the
        /// window.
        /// </summary>
        private readonly System.Windows.Forms.NotifyIcon _notifyIcon;
        private readonly System.Windows.Threading.DispatcherTimer _timer = new System.Windows.Threading.DispatcherTimer();
        /// <summary>
        /// The mutex is named, so every process opening "AppNameClient" gets the same object; the
        /// constructor's WaitOne tells whether another instance holds it.
        /// </summary>
        private readonly Mutex _appMutex = new Mutex(true, "AppNameClient");
        /// <summary>
        /// Created in WindowLoaded; SystemStart later replaces _config and _mProf with the objects
        /// this instance hands out.
        /// </summary>
        private ModuleClient.Core.System _system;
        private ManagerProfile _mProf;
        private Config _config;
        /// <summary>
        /// Separates a real exit from a close that should only hide the window to the tray.
        /// </summary>
        private bool _shutdown;
        #endregion

        ///------------------------------------------------------------------------
        /// <summary>
        #region Подпрограмма инициализации основного класса.
        /// </summary>
        ///------------------------------------------------------------------------
        public MainWindow()
        {
            try
            {
                // A zero timeout makes WaitOne return at once, and false means another process
                // owns the mutex.
                if (!_appMutex.WaitOne(0, false))
                {
                    MessageBox.Show("Клиент уже запущен.");
                    Application.Current.MainWindow.Close();
                }
            }
            catch (Exception)
            {
                // Any exception from the wait is treated like a failed start.
                MessageBox.Show("Ошибка работы с памятью.");
                Application.Current.MainWindow.Close();
            }

            _notifyIcon = new System.Windows.Forms.NotifyIcon { Icon = Properties.Resources.app }; 
                                                                                        
            _notifyIcon.MouseDoubleClick += NotifyIconBalloonTipClicked;

            InitializeComponent();
            // This read only decides whether to start hidden; if the file can't be loaded the
            // window stays visible.
            Config tempConfig = new Config();
            try
            {
                tempConfig.Load("config.xml");
            }
            catch
            {
                return;
            }
            // FoneStart starts the app minimized to the tray, the same state WindowClosing
            // produces.
            if (tempConfig.FoneStart)
            {
                WindowState = WindowState.Minimized;
                _notifyIcon.Visible = true;
                Visibility = Visibility.Hidden;
            }
        }
        #endregion

        ///------------------------------------------------------------------------
        /// <summary>
        #region Подпрограммы главного окна.
        /// </summary>
        ///------------------------------------------------------------------------
        private void NotifyIconBalloonTipClicked(object sender, EventArgs e)
        {
            // Reverses the hide done by WindowClosing and by the FoneStart branch.
            Show();
            WindowState = WindowState.Normal;
            Visibility = Visibility.Visible;
            _notifyIcon.Visible = false;
        }

        /// <summary>
        /// Returns true when MainDir already holds a value other than the "NULL" marker, or when
        /// the user confirms a folder; otherwise it marks shutdown and closes, and the caller then
        /// neither saves nor starts anything.
        /// </summary>
        private bool ShowRootDialog()
        {
            if (_config.MainDir != "NULL")
                return true;

            var getmroot = new GetMainRoot{Owner = this};
            getmroot.ShowDialog();
            
            if (getmroot.DialogResult != null && getmroot.DialogResult.Value)
            {
                _config.MainDir = getmroot.RootAdr.Text;
                // The text starts empty and OK refuses an empty text, so a confirmed dialog always
                // has Changed set by typing or by the folder picker.
                return getmroot.Changed;
            }
            MessageBox.Show("Не указан корневой каталог! Приложение будет закрыто.", "Ошибка", MessageBoxButton.OK);
            // Set before Close so WindowClosing lets the window close instead of hiding it.
            _shutdown = true;
            Application.Current.MainWindow.Close();
            return false;
        }
        /// <summary>
        /// _config and _mProf are fetched only after Start, and UpdateProfTable reads _mProf, so it
        /// has to run after that fetch.
        /// </summary>
        private void SystemStart()
        {
            _system.Start("config.xml");
            _config = _system.GetConfig();
            _mProf = _system.GetManagerProfile();
            UpdateProfTable();
            _timer.Tick += DispatcherTimerTick;
            // The grid is rebuilt from the profiles on every tick, every 5 seconds.
            _timer.Interval = new TimeSpan(0, 0, 5);
            _timer.Start();
        }
        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
            ProfileTable.ItemsSource = _gridSource;

            _system = new ModuleClient.Core.System();
            Config tempConfig = new Config();

            // A missing or unreadable file is ignored, and a fresh Config is used so
            // ShowRootDialog can still ask for the root folder.
            try
            {
                tempConfig.Load("config.xml");
            }
            catch
            {}
            _config = tempConfig;
            if (ShowRootDialog())
            {
                // Saved before SystemStart, which loads config.xml again, so the folder chosen in
                // the dialog reaches the running system.
                _config.Save("config.xml");
                SystemStart();
            }
        }

        private void UpdateProfTable()
        {
            // Read before Clear, because clearing the source resets the selection. Example: with
            // three rows and index 2 selected, if the list drops to two rows, n becomes 1.
            var n = ProfileTable.SelectedIndex;
            _gridSource.Clear();
            // Row numbers start at 1 in collection order; OnAutoUpdateChanged maps a row back to
            // its profile with N - 1.
            int count = 1;
            foreach(Profile profile in _mProf.GetProfileCollection())
            {
                var profileData = new ProfileData(count, profile.GetName(), profile.GetAutoUpdate(), profile.GetPeriod().GetText(),
                                            profile.GetStatus(), profile.GetNextDate().ToString(),profile.GetDescription());
                // Each rebuilt row gets its own subscription, and any property change the row
                // raises writes back to its profile.
                profileData.PropertyChanged += OnAutoUpdateChanged;
                _gridSource.Add(profileData);
                count++;
            }
            ProfileTable.Items.Refresh();
            if (n >= _gridSource.Count)
                n--;
            ProfileTable.SelectedIndex = n;
        }

        private void OnAutoUpdateChanged(object sender, EventArgs eventArgs)
        {
            if (eventArgs == null) throw new ArgumentNullException("eventArgs");

            var profdata = (ProfileData)sender;

            // N - 1 is the profile's index in the collection. The profile is saved at once, so the
            // change is not lost when the next tick rebuilds the grid.
            _mProf.GetProfile(profdata.N - 1).SetAutoUpdate(profdata.AutoUpdate);
            _mProf.GetProfile(profdata.N - 1).Save();
        }

        private void UpdateClick(object sender, RoutedEventArgs e)
        {
            var tmp = _system.GetManagerProfile().GetProfileCollection();
            if (tmp.Count > 0)
            {
                // The whole profile collection is passed, so one request covers every profile.
                _system.GetManagerProfile().UpdateNow(tmp);
                MessageBox.Show("Запрос обновления контента отправлен на сервер.");
                return;
            }
            MessageBox.Show("Список пуст.");
        }

        private void WindowClosing(object sender, CancelEventArgs e)
        {
            // Only this main window, matched by its string form, is hidden while no shutdown is
            // requested; setting e.Cancel keeps it open.
            if (sender.ToString() == "UpdateClient.MainWindow" && !_shutdown)
            {
                WindowState = WindowState.Minimized;
                _notifyIcon.Visible = true;
                Visibility = Visibility.Hidden;
                e.Cancel = true;
            }
            else
            {
                // Reached only on a real close, where the mutex and the tray icon are released.
                _appMutex.Dispose();
                _notifyIcon.Dispose();
            }
        }

        private void DispatcherTimerTick(object sender, EventArgs e)
        {
            UpdateProfTable();
        }

        private void MenuItemClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var mi = e.OriginalSource as System.Windows.Controls.MenuItem;
                if (mi != null)
                {
                    ConfigSettings win;
                    // Items are matched by header text, so renaming a menu item in the markup
                    // stops its branch from running.
                    switch (mi.Header.ToString())
                    {
                        case "Настройки конфигурационного файла":
                            win = new ConfigSettings(_config){Owner = this};
                            win.ShowDialog();

                            // Settings are applied only when the dialog was confirmed and reports
                            // a change.
                            if (win.DialogResult != null && (win.DialogResult.Value && win.Changed))
                            {
                                // Применение настроек конфигурационного файла.
                                _config.FileProfiles = win.ProfileFile.Text;
                                _config.MainDir = win.RootFolder.Text;
                                _config.ProfilesPath = win.ProfileFolder.Text;
                                _config.Address = win.ServerIP.Text;
                                _config.Port = win.ServerPort.Text;
                                _config.TempDir = win.textBoxTempFiles.Text;
                                // TryParse writes 0 when the text isn't a number, so "abc" or an
                                // empty box gives 0, and the next line turns it into 1.
                                int.TryParse(win.textBoxInterval.Text, out _config.TimeoutFiles);
                                if (_config.TimeoutFiles == 0) _config.TimeoutFiles = 1;

                                _config.FoneStart = win.FoneCheck;
                                // Saving, stopping and then calling SystemStart lets the restarted
                                // system load the new values from the file.
                                _system.SaveConfig();
                                _system.Stop();
                                SystemStart();
                            }
                            break;

                        case "Выход":
                            var answer = MessageBox.Show("Вы уверены что хотите остановить обновление?",
                                                         "Внимание!", MessageBoxButton.YesNo);
                            if (answer == MessageBoxResult.Yes)
                            {
                                _gridSource.Clear();
                                // The timer stops before the system does, so no tick rebuilds the
                                // grid from a stopped system.
                                _timer.Stop();
                                _system.Stop();
                                // Set before Close so WindowClosing disposes the mutex and icon
                                // instead of hiding the window.
                                _shutdown = true;
                                Application.Current.MainWindow.Close();
                            }

                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from a menu action, including a restart or stop, ends up in this
                // message box.
                MessageBox.Show(ex.Message, "Ошибка", MessageBoxButton.OK);
            }
        }
        private void ButtonFilesClick(object sender, RoutedEventArgs e)
        {
            // The dialog gets this window's running system instance and opens modally.
            var flst = new FilesList(_system);
            flst.ShowDialog();
        }

        #region Bla
        private void button1_Click(object sender, RoutedEventArgs e)
        {
        }
        private void button2_Click(object sender, RoutedEventArgs e)
        {
            var flst = new FilesList(_system);
            flst.ShowDialog();
        }
        #endregion
        #endregion
    }
    #endregion
}
