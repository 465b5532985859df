using System;
using System.IO;
using ModuleClient.Core;

namespace ModuleClient.Profile
{
    public class UpdateProcess
    {
        /// <summary>
        /// final файл скрипта
        /// </summary>
        private readonly FileScript _fileScript;

        /// <summary>
        /// Файл скрипта по новой сгенерированый.
        /// </summary>
        private FileScript _currentScript;

        /// <summary>
        /// Файлы, которые требуют обновления.
        /// </summary>
        private FileScript _mainScript;

        /// <summary>
        /// Файлы, которые обновлены.
        /// </summary>
        private FileScript _fixedScript;

        /// <summary>
        /// Файлы, которые нуждаются в копировании из временной папки в основную.
        /// </summary>
        private FileScript _copyScript;

        /// <summary>
        /// Ссылка на систему обновления.
        /// </summary>
        private readonly ModuleClient.Core.System _system;

        /// <summary>
        /// путь и имя файла скрипта.
        /// Это имя и путь и для временной папки.
        /// </summary>
        private string _pathName;

        /// <summary>
        /// Имя файла скрипта.
        /// </summary>
        private string _fileNameScript;

        private Profile _currentProfile;

        /// <summary>
        /// Конструктор класса.
        /// </summary>
        /// <param name="system">Указатель на систему.</param>
        public UpdateProcess(ModuleClient.Core.System system)
        {
            _system = system;
            _fileScript = new FileScript(this);
        }

        /// <summary>
        /// Возвращает указатель на UpdateSystem.
        /// </summary>
        /// <returns> Указатель на UpdateSystem.</returns>
        public ModuleClient.Core.System GetSystem()
        {
            return _system;
        }

        /// <summary>
        /// Возвращает имя файла описани потока обновления.
        /// </summary>
        /// <returns>Имя файла описания потока обновления</returns>
        public string GetName()
        {
            return _pathName;
        }

        /// <summary>
        /// Загружает файл описния процесса обнлвления.
        /// </summary>
        /// <param name="filename">Имя и путь к файлу.</param>
        public void Load(string filename)
        {
            if (string.IsNullOrEmpty(filename))
            {
                return;
            }
            _fileNameScript = filename;
            // The working folder for this script is the script name plus "_data" inside the temp
            // directory.
            _pathName = filename + "_data";
            // проверка пути на случай, если были совершены манипуляции с контентом во время обновления.
            string fullName = _system.GetConfig().TempDir + "\\" + _pathName;
            // Existence is tested on the relative name but the folder is created under the temp
            // directory. CreateDirectory does nothing if the folder already exists.
            if (!Directory.Exists(_pathName))
            { 
                // if it doesn't exist, create
                try
                {
                    Directory.CreateDirectory(fullName);
                }
                catch (Exception e)
                {
                    Log.WriteLog(string.Format("Directory {0} не создана. {1}", fullName, e.Message), (int)Log.MessageType.Critical);
                    throw;
                }
            }
            _fileScript.Load(_system.GetConfig().TempDir + "\\" + filename);
            ManagerProfile managerProfile = _system.GetManagerProfile();
            // The profile is looked up by the name stored in the script; the result may be null.
            _currentProfile = managerProfile.GetProfile(_fileScript.ProFilename);
        }

        /// <summary>
        /// Генерация
        /// Сравнить две последоватльности скриптов, и найти расхождения в них, 
        /// на основе чего делается новый файл скрипта, в котором содержатся 
        /// только расхождения в файлах.
        /// </summary>
        public bool ReGenerate()
        {
            // A profile without auto-update stops regeneration; a missing profile does not.
            if (_currentProfile != null && !_currentProfile.AutoUpdate) return false;
            // создаем новый скрипт из данных файлов
            _currentScript = new FileScript(this, _fileScript);
            _mainScript = new FileScript(this);
            _copyScript = new FileScript(this);
            _currentScript.ReGenerate(_fileScript, _copyScript, _mainScript);
            _copyScript.AddFilesCopy(_mainScript);
            _fixedScript = new FileScript(this);
            // True means at least one file still needs updating.
            if (_mainScript.GetFileCollection().Count > 0) return true;
            return false;
        }

        /// <summary>
        /// Сравнить два файла скрипта.
        /// </summary>
        /// <param name="a">Первый файл.</param>
        /// <param name="b">Второй файл.</param>
        public void Refresh(FileScript a, FileScript b)
        {
            // b is regenerated first, so the difference reflects the files as they are now.
            b.ReGenerate();
            _mainScript = a.Difference(b);
            _fixedScript = new FileScript(this);
        }

        /// <summary>
        /// Получить имя следующего файла обновлени и вписать его в список готовых.
        /// </summary>
        /// <returns>Имя файла обновления</returns>
        public string PopFileName()
        {
            SFile file = _mainScript.PopFile();
            if (file == null) return null;
            // Popped files move to the fixed list, so the count of files waiting plus the count of
            // fixed files stays the same.
            _fixedScript.AddFile(file);
            return file.Filename;
        }

        /// <summary>
        /// Убирает и возвращает последний файл из списка.
        /// </summary>
        /// <returns>Последний файл.</returns>
        public SFile PopFile()
        {
            SFile file = _mainScript.PopFile();
            if (file == null) return null;
            _fixedScript.AddFile(file);
            return file;
        }

        /// <summary>
        /// Проверка, и фиксация обновление.
        /// Если все файлы обновлены, копирует их из временной папки в основную.
        /// </summary>
        /// <returns>Количество файлов, ожидающих обновления.</returns>
        public int Fixed()
        {
            //файлы подсвечиваемые для обновлениия скопировать в файлы для обновления
            _fixedScript.AddFiles(_mainScript);
            //обновить список, удалить из файлов обновления файлы уже обновившиеся
            Refresh(_copyScript, _fixedScript);
            //список файлов для проверкм на обновление пуст =>процесс обновления завершен.
            if (_mainScript.GetFileCollection().Count > 0) return _mainScript.GetFileCollection().Count;
            // Files are copied only once nothing is waiting. The unlock request is sent before the
            // copy and the release after, even if the copy throws.
            _system.GetKiller().UnlockUTS();
            int i = 0;
            try
            {
                i = _copyScript.TmpToMain();
            }
            catch (Exception)
            {
                // If TmpToMain throws, none of the files is counted as copied.
                i = _copyScript.GetFileCollection().Count;
                Log.WriteLog("Не удалось скопировать файл. Убедителсь что файла не заблокированы другой программой: " + i, (int)Log.MessageType.Mandatory);
            }
            _system.GetKiller().DeUnlockUTS();
            if (i != 0)
                Log.WriteLog("Файлов не скопировано: " + i, (int)Log.MessageType.Mandatory);
            // Удаление директорий после обновления
            var fullname = string.Format("{0}\\{1}", _system.GetConfig().TempDir, GetName());
            try
            {
                // The temp data is kept when some files were not copied, so the next update
                // copies them without downloading them again.
                if (i == 0) Directory.Delete(fullname, true);
            }
            catch (Exception e)
            {
                Log.WriteLog(string.Format("Не удалось удалить директорию: {0}. {1}", fullname, e.Message), (int)Log.MessageType.Critical);
            }

            fullname = _system.GetConfig().TempDir + "\\" + _fileNameScript;
            if (File.Exists(fullname))
            {
                try
                {
                    File.Delete(fullname);
                }
                catch
                {
                    Log.WriteLog(string.Format("Не удалось удалить директорию: {0}.", fullname), (int)Log.MessageType.Warning);
                }
            }
            // Zero means the process is finished, whatever the copy result.
            return 0;
        }

        /// <summary>
        /// Сохранить список не обновившихся файлов.
        /// </summary>
        /// <returns>Имя файла</returns>
        public string GetResult()
        {
            // With nothing left, an empty string is returned and no error file is written.
            if (_mainScript.GetFileCollection().Count == 0) return "";

            var path = string.Format("{0}\\{1}.error", _system.GetConfig().TempDir, GetName());
            _mainScript.Save(path);
            return path;
        }
    }
}
