/*
 * Lets the user pick profiles for an immediate content update. When the window loads, the grid is
 * bound to _gridSource and filled with one UpdateData row per profile from the profile manager. On
 * a button click, the checked rows, or all rows, are mapped back to profiles and passed together
 * to the manager's UpdateNow. Rows are linked to profiles only by their position, so the manager's
 * collection order has to stay the same between loading and clicking.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using ModuleClient.Core;

namespace UpdateServer
{
    /// <summary>
    /// Класс UpdateNow, отображает окно выбора профили для ручного обновления
    /// </summary>
    public partial class UpdateNow
    {
        private readonly ModuleClient.Core.System _system;
        /// <summary>
        /// These are the rows shown in the grid. They are cleared and refilled each time
        /// UpdateProfTable runs.
        /// </summary>
        private readonly ObservableCollection<UpdateData> _gridSource = new ObservableCollection<UpdateData>();

        /// <summary>
        /// Конструктор, Создаёт окно UpdateNow.
        /// </summary>
        public UpdateNow(ModuleClient.Core.System system)
        {
            _system = system;
            InitializeComponent();
        }

        /// <summary>
        /// Подготавливает список профилей для отображения в окне UpdateNow.
        /// </summary>
        private void UpdateProfTable()
        {
            _gridSource.Clear();

            // Numbering starts at 1, so the third profile enumerated gets Id 3. The click handlers
            // subtract 1 to request position 2 from GetProfile.
            int i = 1;
            foreach (var itr in _system.GetManagerProfile().GetProfileCollection())
            {
                var update = new UpdateData(i, itr.GetName());
                ++i;
                _gridSource.Add(update);
            }
            UpdateTable.Items.Refresh();
        }

        /// <summary>
        /// Обработчик события старта окна UpdateNow.
        /// </summary>
        private void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            // The source is bound before it is filled, so the rows added by UpdateProfTable appear
            // in the grid.
            UpdateTable.ItemsSource = _gridSource;
            UpdateProfTable();
        }

        /// <summary>
        /// Обработчик соыбытия вызова ручного обновления контента, для выбранных профилей.
        /// </summary>
        private void UpdateNowClick(object sender, RoutedEventArgs e)
        {
            var profileList = new List<ModuleClient.Profile.Profile>();
            foreach (var itr in _gridSource)
            {
                if (!itr.Update) continue;
                // A null result, meaning no profile at that position, is skipped rather than sent.
                var profile = _system.GetManagerProfile().GetProfile(itr.Id - 1);
                if (profile != null) profileList.Add(profile);
                // The tick is cleared once the row is handled. UpdateData raises no change
                // notification, so the grid does not redraw it.
                itr.Update = false;
            }
            if (profileList.Count > 0)
            {
                _system.GetManagerProfile().UpdateNow(profileList);
            }
            else
            {
                MessageBox.Show("Не выбран ни один профиль для обновления.");
                // Returning here keeps the window open, so the user can tick a profile and try
                // again.
                return;
            }
            MessageBox.Show("Запрос обновления контента отправлен на сервер.");
            Close();
        }

        /// <summary>
        /// Обработчик события вызова ручного обновления для всех профилей.
        /// </summary>
        private void ButtonAllClick(object sender, RoutedEventArgs e)
        {
            var profileList = new List<ModuleClient.Profile.Profile>();
            foreach (var itr in _gridSource)
            {
                var profile = _system.GetManagerProfile().GetProfile(itr.Id - 1);
                if (profile != null) profileList.Add(profile);
                itr.Update = false;
            }
            if (profileList.Count > 0)
            {
                _system.GetManagerProfile().UpdateNow(profileList);
                MessageBox.Show("Запрос обновления контента отправлен на сервер.");
            }
            else
            {
                MessageBox.Show("Список пуст.");
            }
            // Unlike the selective update, this closes the window even when no profiles were
            // found.
            Close();
        }
    }
}
