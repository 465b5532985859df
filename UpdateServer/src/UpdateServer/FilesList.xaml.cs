using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;

namespace UpdateServer
{
    /// <summary>
    /// Класс FilesList, отображает каталоги профилей и позволяет исключить их из обновления.
    /// </summary>
    public partial class FilesList
    {
        private readonly ModuleClient.Core.System _system;
        private readonly ObservableCollection<FileData> _gridSource = new ObservableCollection<FileData>();

        /// <summary>
        /// Конструктор, Создаёт окно FilesList.
        /// </summary>
        public FilesList(ModuleClient.Core.System system)
        {
            _system = system;
            InitializeComponent();
        }

        /// <summary>
        /// Подготавливает список каталогов для отображения в окне FilesList.
        /// </summary>
        private void UpdateFilesTable()
        {
            _gridSource.Clear();
            _system.GetManagerProfile().RefreshFiles();
            foreach (var dir in _system.GetManagerProfile().GetFileList().GetAllDirs())
            {
                var file = new FileData(dir.Id, dir.Path, dir.CurrentProfile.GetName(), dir.Active);
                file.PropertyChanged += OnActiveChanged;
                _gridSource.Add(file);
            }
            FilesTable.Items.Refresh();
        }

        /// <summary>
        /// Обработчик события старта окна FilesList.
        /// </summary>
        private void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            FilesTable.ItemsSource = _gridSource;
            UpdateFilesTable();
        }

        /// <summary>
        /// Обработчик отметки каталога: отмеченный обновляется, снятый исключается из обновления.
        /// </summary>
        private void OnActiveChanged(object sender, PropertyChangedEventArgs e)
        {
            var file = (FileData)sender;
            var fileList = _system.GetManagerProfile().GetFileList();
            if (file.Active)
                fileList.AddActiveDir(fileList.GetDir(file.Id));
            else
                fileList.AddDeActiveDir(fileList.GetDir(file.Id));
        }

        /// <summary>
        /// Обработчик события закрытия окна FilesList: сохраняет список каталогов.
        /// </summary>
        private void OnWindowClosing(object sender, CancelEventArgs e)
        {
            _system.GetManagerProfile().SaveFileList();
        }
    }
}
