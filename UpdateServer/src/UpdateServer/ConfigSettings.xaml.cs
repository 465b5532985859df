/*
 * Settings dialog that shows the values of a Config object in editable fields and lets the user
 * fill in folders and a profile XML file through browse dialogs. The constructor only stores the
 * Config, WindowLoaded copies its values into the controls, and each edit handler raises the
 * Changed flag. Save closes the dialog with a result equal to Changed, so a dialog with no edits
 * reports false, just like Cancel. Nothing here writes to the Config; the edited values stay in
 * the controls and in the public fields.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ModuleClient.Core;

namespace UpdateServer
{
    public partial class ConfigSettings
    {
        /// <summary>
        /// Values are read from _config only when the window loads; this class never writes
        /// them back.
        /// </summary>
        private readonly Config _config;
        /// <summary>
        /// Set by the edit handlers and reset at the end of WindowLoaded; it decides the result
        /// returned by Save.
        /// </summary>
        public bool Changed=false;
        /// <summary>
        /// Mirrors the check box as a plain bool, because IsChecked is nullable.
        /// </summary>
        public bool FoneCheck=false;

        /// <summary>
        /// Controls are not filled here; that waits for WindowLoaded.
        /// </summary>
        public ConfigSettings(Config config)
        {
            InitializeComponent();
            _config=config;
        }

        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
            RootFolder.Text =_config.MainDir;
            ProfileFolder.Text =_config.ProfilesPath;
            ProfileFile.Text =_config.FileProfiles;
            ServerIP.Text =_config.Address;
            ServerPort.Text =_config.Port;
            textBoxTempFiles.Text=_config.TempDir;
            checkBoxFone.IsChecked=_config.FoneStart;
            FoneCheck=_config.FoneStart;
            textBoxInterval.Text=_config.TimeoutFiles.ToString();

            // Filling the controls above fires their TextChanged and Checked handlers, which set
            // Changed; resetting it here keeps the initial load from counting as an edit.
            Changed =false;
        }

        private void RootFolderButClick(object sender, RoutedEventArgs e)
        {

            System.Windows.Forms.FolderBrowserDialog folderBrowserDialog1 = new System.Windows.Forms.FolderBrowserDialog()
            {
                Description = "Укажите корневой каталог:"
            };
               
            var result = folderBrowserDialog1.ShowDialog();
            // The chosen path replaces the text box contents only on OK; cancelling leaves the
            // current value untouched.
            if (result == System.Windows.Forms.DialogResult.OK)
            {
                RootFolder.Text=folderBrowserDialog1.SelectedPath;
            }
        }

        private void ProfileFolderButClick(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog folderBrowserDialog1 =
                new System.Windows.Forms.FolderBrowserDialog()
                {
                    Description = "Укажите каталог с файлами профилей:"

                };

            var result = folderBrowserDialog1.ShowDialog();
            if (result == System.Windows.Forms.DialogResult.OK)
            {
                ProfileFolder.Text=folderBrowserDialog1.SelectedPath;
            }
        }

        private void ProfileFileButClick(object sender, RoutedEventArgs e)
        {
            // Configure open file dialog box
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.FileName = "Document"; // Default file name
            dlg.DefaultExt = ".xml"; // Default file extension
            dlg.Filter = "Xml file (.xml)|*.xml"; // Filter files by extension

            // Show open file dialog box
            Nullable<bool> result = dlg.ShowDialog();

            // ShowDialog returns a nullable bool, and only an explicit true counts as a confirmed
            // file choice.
            if (result == true)
            {
                ProfileFile.Text=dlg.FileName;
            }
        }

        private void SaveButtonClick(object sender, RoutedEventArgs e)
        {
            // Assigning DialogResult closes a window shown with ShowDialog; with no edits this
            // yields false, the same result as Cancel.
            DialogResult = Changed;
        }

        private void CancelButtonClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            Changed=true;
        }

        private void TempFilesButtonClick(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog folderBrowserDialog1 =
                new System.Windows.Forms.FolderBrowserDialog()
                {
                    Description = "Укажите путь к каталогу временных файлов:",
                };

            var result = folderBrowserDialog1.ShowDialog();
            if (result == System.Windows.Forms.DialogResult.OK)
            {
                textBoxTempFiles.Text=folderBrowserDialog1.SelectedPath;
            }
        }

        private void comboBoxFiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Changed=true;
        }

        private void textBoxTempFiles_TextChanged(object sender, TextChangedEventArgs e)
        {
            Changed=true;
        }

        private void ProfileFile_TextChanged(object sender, TextChangedEventArgs e)
        {
            Changed=true;

        }

        private void RootFolder_TextChanged_1(object sender, TextChangedEventArgs e)
        {
            Changed=true;

        }

        private void ProfileFolder_TextChanged_1(object sender, TextChangedEventArgs e)
        {
            Changed=true;
        }

        private void checkBoxFone_Checked(object sender, RoutedEventArgs e)
        {
            Changed=true;
            // A null, indeterminate state leaves FoneCheck at its previous value.
            if (checkBoxFone.IsChecked != null)
                FoneCheck = (bool) checkBoxFone.IsChecked;
        }

        private void checkBoxFone_Unchecked(object sender, RoutedEventArgs e)
        {
            Changed = true;
            // Same rule as the Checked handler, so FoneCheck follows the box in both directions.
            if (checkBoxFone.IsChecked != null)
                FoneCheck = (bool)checkBoxFone.IsChecked;
        }

        private void textBox1_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Only the first character of the composed text is tested; a non-digit is swallowed by
            // marking the event handled, yet Changed is still set either way.
            char c=  e.Text[0];

            if (!char.IsDigit(c))
                e.Handled = true;
            Changed=true;
        }
    }
}
