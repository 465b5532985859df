using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using ModuleClient.Core;
using ModuleClient.Profile;
using ModuleClient.ProcessKiller;

namespace ModuleClient.Net
{
    /// <summary>
    /// Клиент отвечающий за получение файлов с сервера!
    /// </summary>
    public class NetClient : NetCore
    {
        private readonly Core.System _system; //Объект клиентской системы
        private TcpClient _client; //Объект для связи с сервером

        private bool _loop; //Цикл обновления занят.
        private Thread _threadUpdate; //Поток клиентского обновления.
        private Thread _threadUpdateLoop; //Поток клиентского обновления в цикле.
        private DateTime _nextUpdate; //Следующее обновление

        private readonly List<Profile.Profile> _profileCollection;
        //Коллекция профилей для обновления. Обьем не большой, типа очередь но врятли потребуется.

        public NetClient(Core.System system)
        {
            _threadUpdate = new Thread(UpdateHandler)
                            {IsBackground = true};
            _threadUpdateLoop = new Thread(UpdateLoopHandler)
                                     {IsBackground = true};
            _profileCollection = new List<Profile.Profile>();
            _system = system;
        }

        /// <summary>
        /// Обновить немедленно указанные профили.
        /// </summary>
        /// <param name="profileCollection">Список профилей</param>
        public void UpdateNow(List<Profile.Profile> profileCollection)
        {
            //Добавляем переданные профили в очередь.
            lock (_profileCollection)
                foreach (Profile.Profile t in profileCollection)
                {
                    _profileCollection.Add(t);
                }
            //Назначить время проверки как текущее.
            _nextUpdate = DateTime.Now; 
        }

        /// <summary>
        /// Обновить все файлы определенные в конфиге.
        /// </summary>
        public void Update()
        {
            if (_threadUpdate.IsAlive || _threadUpdateLoop.IsAlive)
            {
                return;
            }

            if (_threadUpdate.ThreadState == ThreadState.Stopped)
                _threadUpdate = new Thread(UpdateHandler) {IsBackground = true};
            _threadUpdate.Start();
        }

        /// <summary>
        /// Обновить все файлы определенные в конфиге. В цикле.
        /// </summary>
        /// <param name="timeToSleepInMinutes">Время ожидания между проверками. В минутах.</param>
        public void UpdateLoop(int timeToSleepInMinutes)
        {
            if (_threadUpdate.IsAlive || _threadUpdateLoop.IsAlive)
            {
                return;
            }

            if (_threadUpdateLoop.ThreadState == ThreadState.Stopped)
                _threadUpdateLoop = new Thread(UpdateLoopHandler) {IsBackground = true};
            _loop = true;
            _threadUpdateLoop.Start(timeToSleepInMinutes);
        }

        /// <summary>
        /// Остановить цикл обновления.
        /// </summary>
        public void UpdateLoopStop()
        {
            _loop = false;
        }

        /// <summary>
        /// Управляющий поток обновитель.
        /// </summary>
        /// <param name="stateInfo">Не используется.</param>
        private void UpdateHandler(Object stateInfo)
        {
            UpdateWithoutThread();
        }

        /// <summary>
        /// Управляющий поток обновитель. Обновление в цикле.
        /// </summary>
        /// <param name="stateInfo">Интервал обновления в минутах</param>
        private void UpdateLoopHandler(Object stateInfo)
        {
            UpdateLoopWithoutThread((Int32) stateInfo);
        }

        
         /// <summary>
        /// Обновить все файлы клиенту определенные в конфиге. В цикле.
        /// </summary>
        private void UpdateLoopWithoutThread(int timeToSleepInMinutes)
         {
             //Проверяем интервал между проверками обновления.
             if (timeToSleepInMinutes < 1)
                 timeToSleepInMinutes = 1;
            
             //Подключаемся к серверу.
             UpdateWithoutThread();

             while (_loop)
             {
                 try
                 {
                     //Первым делом проверяем, есть ли очередь обновить. Если ее нет, то указываем интервал.
                     //Иначе мы обновим сразу же.
                     if(_profileCollection.Count == 0)
                         _nextUpdate = DateTime.Now.AddMinutes(timeToSleepInMinutes);

                     bool stopped = false;
                     //Ждем, пока не настанет время обновления.
                     while (DateTime.Now < _nextUpdate)
                     {
                         if (_loop == false)
                         {
                             stopped = true;
                             break;
                         }
                         Thread.Sleep(1000);
                     }
                     if (stopped)
                         break;
                     //Обновляемся
                     UpdateWithoutThread();
                 }
                 catch (Exception e)
                 {
                     WriteLog("Ошибка цикла обновления: " + e.Message, Log.LogType.Error);
                 }
             }
         }

        /// <summary>
        /// Обновить все файлы определенные в конфиге.
        /// </summary>
        private void UpdateWithoutThread()
        {
            try
            {
                //Для начала правильно создадим подключение к серверу.
                string address = _system.GetConfig().Address;
                int port = Int32.Parse(_system.GetConfig().Port);
                _client = new TcpClient(address, port);

                //Пишем волшебное слово.
                NetWrite(_client, MagicWord);

                //Записали ID.
                NetWrite(_client, _system.GetClient().Id.ToString());

                //Проверяем.
                //Читаем ID.
                if (_system.GetClient().Id == 0)
                {
                    //Если мы не знаем ID, берем его у сервера.
                    _system.GetClient().Id = UInt32.Parse(NetRead(_client));
                    _system.SaveClient();
                }
                else
                {
                    //Иначе читаем ID.
                    UInt32 id = UInt32.Parse(NetRead(_client));
                    
                    if (id == 0)
                    {
                        //Если пуст, значит происходит сбой в программе или БД, и нужно сделать ее заново.
                        //Берем ID с сервера.
                        _system.GetClient().Id = UInt32.Parse(NetRead(_client));   
                    }
                    else
                    {
                        //Если же проверка прошла успешно - залогинились.
                        _system.GetClient().Id = id;
                    }
                    _system.SaveClient();
                }

                //Если у нас есть профили - говорим серверу, мы хотим их обновления.
                if(_profileCollection.Count > 0)
                {
                    //Сообщаем, что есть запрос.
                    NetWrite(_client, "UpdateNowPlease");
                    //Снимок очереди: профили, добавленные во время отправки, остаются в ней.
                    Profile.Profile[] queued;
                    lock (_profileCollection) queued = _profileCollection.ToArray();
                    foreach (Profile.Profile t in queued)
                    {
                        NetWrite(_client, t.GetFilename());
                    }

                    lock (_profileCollection) _profileCollection.RemoveRange(0, queued.Length);
                    NetWrite(_client, "EndList");

                    NetRead(_client);
                }

                //Отправляем запрос для обновления.
                NetWrite(_client, "GiveMeUpdatePlease");

                //Проверяем необходимость создать нам небходимые каталоги.
                if(!Directory.Exists(_system.GetConfig().TempDir))
                    Directory.CreateDirectory(_system.GetConfig().TempDir);

                //Получаем файлы профилей. Это ведь начало обновления.
                string filename = GetFile(null, true);

                //Проверяем необходимость создать нам небходимые каталоги.
                if (!Directory.Exists(_system.GetConfig().TempDir))
                    Directory.CreateDirectory(_system.GetConfig().TempDir);

                //Проверяем, есть ли нужные файлы.
                if (filename != "ThankYouToo!")
                {
                    //Отвечаем серверу: готовы получить новые профили.
                    NetWrite(_client, "Profiles list received.");

                    //Получаем новые профили на основе полученного списка.
                    List<string> newProfiles = _system.GetManagerProfile().GetNewProfiles(filename);

                    //Удаляем полученный список.
                    File.Delete(filename);

                    //Проверяем необходимость создать нам небходимые каталоги.
                    if (!Directory.Exists(_system.GetConfig().ProfilesPath))
                        Directory.CreateDirectory(_system.GetConfig().ProfilesPath);

                    //Для каждого нового профиля.
                    foreach (string t in newProfiles)
                    {
                        //Профиль сохраняется только внутри каталога профилей.
                        if (!IsInsideDir(_system.GetConfig().ProfilesPath, _system.GetConfig().ProfilesPath + "\\" + t))
                        {
                            WriteLog("Недопустимое имя профиля: " + t, Log.LogType.Error);
                            continue;
                        }
                        //Отвечаем серверу: я хочу новый профиль.
                        NetWrite(_client, t);

                        //Получаем профиль с каталогом Profiles.
                        GetFile(_system.GetConfig().ProfilesPath + "\\" + t, false);
                        
                        //Отвечаем серверу: все нормально, новый профиль получен!
                        NetWrite(_client, "Profile received.");

                        //Добавляем профиль используя менеджер профилей.
                        _system.GetManagerProfile().AddProfile(t);
                    }
                    //Отвечаем серверу: это был последний, хватит проверять!
                    NetWrite(_client, "Enough.");

                }

                //Теперь начинается обновление файлов.
                string answer;
                do
                {
                    //Получаем файлы.
                    answer = GetFiles();

                } while (answer != "ThankYouToo!");
               
                //Обновление окончено, закрываем соединение.
                NetCloseConnection(_client);

                //Нужно проверить, а вдруг у нас есть какие файлы требующие немедленного последующего обновления. 
                if (_profileCollection.Count > 0)
                    //Если есть - обновляем.
                    UpdateWithoutThread();
            }
            catch (Exception e) // Если клиент отвалился - ничего страшного, мы просто пропускаем итерацию.
            {
                WriteLog("Ошибка обновления: " + e.Message, Log.LogType.Error);
                if (_client != null) _client.Close();
                lock (_profileCollection) _profileCollection.Clear(); // Если профили были, а обновитья не смогли - очищаем. 
            }
        }

        /// <summary>
        /// Получить файл скрипта и все перечисленные в нем файлы.
        /// </summary>
        /// <returns>Имя последнего полученного файла или признак окончания обновления</returns>
        private string GetFiles()
        {
            try
            {
                string filename = GetFile(null, false);
                if (filename == "ThankYouToo!")
                    return "ThankYouToo!";
                UpdateProcess mp = _system.GetUpdateProcess();

                string filenameTest = null;
                //Если появился новый файл скрипта - обрабатываем его.
                if (!String.IsNullOrEmpty(filename))
                {
                    //Загружаем его
                    mp.Load(filename);
                    //И пересчитываем - генерируем список файлов.
                    mp.ReGenerate();

                    //Берем файл из списка, посылаем его имя и получаем файл во временный каталог.
                    SFile file = mp.PopFile();
                    while (file != null)
                    {
                        NetWrite(_client, file.ClientPath);
                        filenameTest = GetFile(file.GetNameTemp(), false);
                        file = mp.PopFile();
                    }
                }
                else
                {
                    WriteLog("Нет файла скрипта.", Log.LogType.Error);
                }

                //Пишем сообщение, что процесс проверк и синхронизации файлов окончен.
                NetWrite(_client, "ThankYou!");

                //Формируем на основе результатов отсутствующие файлы. И других не замеченных ошибок.
                int fixn = mp.Fixed();

                NetWrite(_client, fixn.ToString()); // Сообщаем серверу число необновленных файлов

                if(fixn != 0)
                {
                    string filename2 = mp.GetResult(); // Передаем лог проблемных файлов
                    string strs = File.ReadAllText(filename2);
                    NetWrite(_client, strs);

                    //Удаляем его обратно, когда удостоверились, что он загружен.
                    if (File.Exists(filename2))
                        File.Delete(filename2);
                    
                    //Пишем о проблемах.
                    WriteLog("Обновлены не все файлы. Количество поврежденных файлов " + fixn, Log.LogType.Error);
                }
                
                    return filenameTest;
            }
            catch (Exception exc)
            {
                WriteLog("Ошибка принятия файлов: " + exc.Message, Log.LogType.Error);
                return "ThankYouToo!";
            }

        }
        /// <summary>
        /// Получить файл.
        /// </summary>
        /// <param name="fileName">Путь для сохранения. Если не задан - берется имя, присланное сервером.</param>
        /// <param name="fileProfiles">Принимается список профилей.</param>
        /// <returns>Возвращает имя полученного файла</returns>
        private string GetFile(string fileName, bool fileProfiles = false)
		{
			FileStream sr = null;
			try
			{
				NetWaitData(_client, 120);

				//Создаем буфер для получения входящих пакетов.
				byte[] b = new Byte[BufferLength];
				//Получаем имя и длину входящего файла.
				string str = NetRead(_client);
				if (str == "ThankYouToo!")
					return "ThankYouToo!";
				string[] args = str.Split('|');
                
				//Если имя не было задано, используем то что пришло.
				if (fileName == null)
				{
					if (fileProfiles)
					{
						FileInfo fTest = new FileInfo(args[0]);
						args[0] = fTest.Name;
						fileName = _system.GetConfig().TempDir + "\\" + args[0];
						args[0] = fileName;
					}
					else
					{
						fileName = _system.GetConfig().TempDir + "\\" + args[0];
						if (!IsInsideDir(_system.GetConfig().TempDir, fileName))
							throw new IOException("Недопустимое имя файла: " + args[0]);
					}
				}
                
                //Указывает размер файла. Получаем его из запроса.
				long sizeFile = Convert.ToInt64(args[1]);
				//Указывает, сколько байт уже получили.
				long numRead = 0;
                
				//Очищаем файл получения
				FileStream file0 = new FileStream(fileName, FileMode.Create, FileAccess.Write);
				file0.Close();
                
				//Если файл не пустой - заполняем его, иначе - ничего не делаем.
				if (sizeFile != 0)
				{
					sr = new FileStream(fileName, FileMode.Append, FileAccess.Write);
					do
					{   
						NetWaitData(_client, 120);
						//Получаем входящий трафик и сохраняем в переменную.
						int read = _client.Client.Receive(b);
						//Пишем его. Записывать лучше только сразу всю порцию. Потоково лучше не получается.
						sr.Write(b, 0, read);
						//Записывает число считанных байт.
						numRead += read;
						//Пока файл не дочитают до конца - продолжаем.
					} while (numRead < sizeFile);
					//Закрывается
					sr.Close();
				}
				return args[0];
			}
				//Если получили исключение, то пишем ошибку.
			catch (Exception exc)
			{
				WriteLog("Ошибка принятия файла: " + exc.Message, Log.LogType.Error);
				if (sr != null) sr.Close();
			}
			return null;
		}

        /// <summary>
        /// Проверить, что путь находится внутри указанного каталога.
        /// </summary>
        private static bool IsInsideDir(string baseDir, string path)
        {
            string root = Path.GetFullPath(baseDir + "\\");
            string full = Path.GetFullPath(path);
            return full.Length > root.Length && full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
    }
}
