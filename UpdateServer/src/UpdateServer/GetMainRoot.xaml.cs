using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;

namespace UpdateServer
{
    /// <summary>
    /// Окно ввода корневой директории
    /// </summary>
    public partial class GetMainRoot
    {
        /// <summary>
        /// Set by typing and also by the folder picker, because assigning RootAdr.Text raises
        /// TextChanged.
        /// </summary>
        public bool Changed;

        public GetMainRoot()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Обработчик события выбора корневой директории
        /// </summary>
        private void SetRootClick(object sender, RoutedEventArgs e)
        {
            var folderBrowserDialog = new FolderBrowserDialog {Description = "Укажите путь к корневому каталогу:"};
            var result = folderBrowserDialog.ShowDialog();
            // On cancel the previous text is kept unchanged.
            if (result == System.Windows.Forms.DialogResult.OK)
            {
                RootAdr.Text = folderBrowserDialog.SelectedPath;
            }
        }

        /// <summary>
        /// Обработчик события подтверждения выбора корневой директории
        /// </summary>
        private void OkButtonClick(object sender, RoutedEventArgs e)
        {
            // Only an empty string is rejected; whitespace or a path that does not exist passes.
            // Setting DialogResult closes a window opened with ShowDialog.
            if (RootAdr.Text != "")
            {
                DialogResult = true;
                return;
            }
            System.Windows.MessageBox.Show("Введите корневой каталог!", "ERROR");
        }

        /// <summary>
        /// Обработчик события отмены выбора корневой директории
        /// </summary>
        private void CanButtonClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        // отметить, что строка пути отредактирована
        private void RootAdrTextChanged(object sender, TextChangedEventArgs e)
        {
            Changed = true;
        }
    }
}
