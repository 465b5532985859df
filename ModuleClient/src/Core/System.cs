using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ModuleClient.Client;
using ModuleClient.Net;
using ModuleClient.Profile;
using ModuleClient.ProcessKiller;

namespace ModuleClient.Core
{
    /// <summary>
    /// Клиентская система. Осуществляет контроль над DLL библиотекой и клиентской Application.
    /// </summary>
    public class System
    {
        private Config _config; //Объект конфигурации клиента. Подгружается и создается.
        private string _fileConfig; //Имя файла конфигурации. 

        private NetClient _netClient; //Объект, отвечающий за сетевое взаимодействие с оригинальным сервером.
        private UpdateProcess _updateProcess; //Объект, отвечающий за анализ и формирование процесса обновления.
        private Client.Client _client; //Объект, отвечающий за данные клиента.
        private ManagerProfile _managerProfile;
        //Объект, что собирает, обрабатывает и управляет профилями обновлений клиентских файлов.

        private readonly Killer _killer;
        //Объект, убивающий процессы. Процесс, при запущенном экземпляре, не будет обновлен.


        public System()
        {
            _netClient = null;
            _config = null;
            _killer = new Killer(this);
        }

        /// <summary>
        /// Старт модуля аутодобвления.
        /// </summary>
        /// <param name="filename">Имя файла конфигурации модуля.</param>
        /// <returns>
        /// True - если успешно
        /// False - если ошибка. </returns>
        public bool Start(string filename = "config.xml")
        {
            Initialise(filename);
            //Загружаем настройки. При неудачной загрузке - расскажем, что системы не изменены для загрузки настроек.
            try
            {
                _config.Load(_fileConfig);
            }
            catch
            {
                Log.WriteLog(String.Format("Конфиг системы загружен с базовыми параметрами."), 0);
            }
            //Загружаем менеджер профилей. При неудачной загрузке - расскажем, что системы не изменены для загрузки менеджера.
            try
            {
                _managerProfile.Load(_config.FileProfiles);
            }
            catch
            {
                Log.WriteLog(String.Format("Менеджер профилей загружен с базовыми параметрами."), 0);
            }

            //Запускаем обновитель в цикле.
            try
            {
                _netClient.UpdateLoop(_config.TimeoutFiles);
                return true;
            }
            catch
            {
                Log.WriteLog("Ошибка старта системы.", 0);
                throw;
            }
        }

        /// <summary>
        /// Остановка модуля аутодобвления.
        /// </summary>
        /// <returns>
        /// True - если успешно
        /// False - если ошибка. 
        /// </returns>
        public bool Stop()
        {
            Save();
            bool error = false;

            //Останавливаем поток обновителя.
            try
            {
                _netClient.UpdateLoopStop();
            }
            catch
            {
                error = true;
                Log.WriteLog("Сетевая система не остановлена. ", 0);
            }

            if (error)
                throw new Exception();
            return true;
        }

        /// <summary>
        /// Сохранить все данные.
        /// </summary>
        public void Save()
        {
            _config.Save(_fileConfig);   
            _managerProfile.Save();
            _managerProfile.SaveProfiles();
            _client.Save();
            SaveConfig();
        }

        /// <summary>
        /// Сохраняем клиента.
        /// </summary>
        public void SaveClient()
        {
            _client.Save();    
        }

        /// <summary>
        /// Сохраняем конфигурации.
        /// </summary>
        public void SaveConfig()
        {
            _config.Save(_fileConfig);
        }

        /// <summary>
        /// Рассчитать md5 хеш для файла.
        /// </summary>
        /// <param name="filename">Путь к файлу</param>
        /// <returns>Возвращает md5 хеш</returns>
        public string CalculateMd5(string filename)
        {
            Stream file = null;
            string result;
            try
            {
                file = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read);

                byte[] block;
                MD5 md5 = MD5.Create();
                //Порции байт
                const int size = 65536;

                block = new byte[0];

                byte[] buffer = new byte[size];
                int read;
                //Используя блоки будет гораздо стабильнее чем байт в байт,
                //В 4-5 раз быстрее и не потребует много памяти.
                while ((read = file.Read(buffer, 0, size)) > 0)
                {
                    md5.TransformBlock(buffer, 0, read, buffer, 0);
                }

                md5.TransformFinalBlock(block, 0, 0);
                file.Close();

                //Конвертирование их в строку
                StringBuilder sb = new StringBuilder();
                foreach (byte i in md5.Hash)
                {
                    sb.Append(i.ToString("x2").ToLower());
                }
                result = sb.ToString();
            }
            catch (Exception e)
            {
                Log.WriteLog("Ошибка подсчета md5 хеша: " + e.Message, 0);
                result = "";
                if (file != null) file.Close();
            }
            return result;
        }

        private void Initialise(string filename)
        {
            _fileConfig = filename;
            _config = new Config();
            _netClient = new NetClient(this);
            _updateProcess = new UpdateProcess(this);
            _managerProfile = new ManagerProfile(this);
            _client = new Client.Client();
            _client.Load(); 
        }

        
        /// <summary>
        /// Получить данные об обновлении процесса.
        /// </summary>
        /// <returns>Данные об обновлениии процесса.</returns>
        public UpdateProcess GetUpdateProcess()
        {
            return _updateProcess;
        }

        /// <summary>
        /// Получить данные конфигурации.
        /// </summary>
        /// <returns>Данные конфигурации.</returns>
        public Config GetConfig()
        {
            return _config;
        }

        /// <summary>
        /// Получить данные о клиенте.
        /// </summary>
        /// <returns>Данные о клиенте.</returns>
        public Client.Client GetClient()
        {
            return _client;
        }

        /// <summary>
        /// Получить данные сетевого модуля.
        /// </summary>
        /// <returns>Данные сетевого модуля.</returns>
        public NetClient GetNetWork()
        {
            return _netClient;
        }

        /// <summary>
        /// Получить данные менеджера профилей.
        /// </summary>
        /// <returns>Данные менеджера профилей.</returns>
        public ManagerProfile GetManagerProfile()
        {
            return _managerProfile;
        }

        /// <summary>
        /// Получить данные из системы процесс киллера.
        /// </summary>
        /// <returns>Данные из системы процесс киллера.</returns>
        public Killer GetKiller()
        {
            return _killer;
        }

    }
}
