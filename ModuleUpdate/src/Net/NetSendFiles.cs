/*
 * Runs one client's whole synchronisation session inside the constructor, over an already accepted
 * TCP connection, using NetCore's NetRead and NetWrite text messages. The client's first command
 * picks the flow. UpdateNowPlease registers the profiles the client names and is followed by a
 * second command. GiveMeUpdatePlease sends the scenario for those profiles, serves files the
 * client asks for from the profiles folder, then for each profile sends its .scn file and the
 * files it lists. PushNewFiles receives the client's scenario and then the changed files it lists.
 * Files travel in both directions as a "name|length|" header followed by raw bytes. ResolvePath,
 * IsInside and IsListed decide whether a path may be served or written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using ModuleUpdate.Client;
using ModuleUpdate.Core;
using ModuleUpdate.Profile;

namespace ModuleUpdate.Net
{
    internal class NetSendFiles : NetCore
    {
        private readonly string _clientAddress;
        private readonly TcpClient _netClient;
        private readonly Core.System _system;
        /// <summary>
        /// The registry entry for this connection; its Connection flag is cleared when the session
        /// ends, whether it succeeds or fails.
        /// </summary>
        private readonly Client.Client _systemClient;

        public NetSendFiles(NetServer.ClientAndId idAndClient)
        {
            try
            {
                // адрес клиента
                _clientAddress = idAndClient.NetClient.Client.RemoteEndPoint.ToString();
                _netClient = idAndClient.NetClient;
                _systemClient = idAndClient.SystemClient;
                _system = idAndClient.System;
                // This first command selects the flow. A command other than the ones handled below
                // skips straight to clearing the Connection flag, and no reply is sent.
                string strCommand = NetRead(_netClient); //проверяем профили для клиента
                if (strCommand == "UpdateNowPlease")
                {
                    //читаем пока клиент не вернет EndList
                    string filename = "";
                    // режим синхронизации
                    while (filename != "EndList")
                    {
                        // Each name is looked up in the profile manager. Known profiles are queued
                        // on the client through PushProfile, and unknown names are dropped without
                        // telling the client.
                        filename = NetRead(_netClient);
                        if (filename != "EndList")
                        {
                            Profile.Profile profile = _system.GetManagerProfile().GetProfile(filename);
                            if(profile != null)_systemClient.PushProfile(profile);
                        }
                    }
                    // это слово говорит о том, что список профилей получен
                    NetWrite(_netClient, "OK");
                    // 1) запрос на то чтобы клиент прислал изменения для профиля
                    strCommand = NetRead(_netClient);
                }

                if (strCommand == "GiveMeUpdatePlease")
                {
                    // 3) говорим какие профили подлежат синхронизации, файл сценария!
                    // строим сценарии из просмотренных профилей
                    string profileScenario = _systemClient.GetFileProfiles(); // запрашиваем файл сценария по выбранным из ранее профилям
                    // если обновлять нечего
                    if (profileScenario != null)
                    {
                        // 4) Принимаем ответы
                        SendFile(_netClient, "", profileScenario);
                        // 5) Отправляем необходимые файлы
                        NetRead(_netClient); // в ответ получаем ThankYou! что файл принят на той стороне

                        string str = "";
                        File.Delete(profileScenario); //удаляем файл сценария
                        // Serves requests until the client sends "Enough.". Each name is resolved
                        // against the profiles folder and sent only if its full path lies inside
                        // that folder; otherwise it is only logged. One acknowledgement is read
                        // after every request, whether or not a file was sent.
                        while (str != "Enough.")
                        {
                            str = NetRead(_netClient); // просим сценарий файла который следует передать
                            // если кому либо нужны файлы
                            if (str != "Enough.")
                            {
                                // Example: with ProfilesPath C:\P, the request sub\a.xml becomes
                                // C:\P\sub\a.xml and is sent. The request ..\x.cfg becomes
                                // C:\P\..\x.cfg, which resolves to C:\x.cfg and is refused.
                                string profilesPath = _system.GetConfig().ProfilesPath + "\\";
                                string requested = ResolvePath(profilesPath, str);
                                if (IsInside(profilesPath, requested))
                                    SendFile(_netClient, profilesPath, str);
                                else
                                    WriteLog("[" + _systemClient.Id + "]: Файла " + str + " нет в папке профилей.", Log.LogError);
                                NetRead(_netClient); // в ответ получаем ThankYou! что файл принят на той стороне
                            }
                        }
                    }
                    else
                    {
                        NetWrite(_netClient, "ThankYouToo!");
                    }


                    // 6) отправляем синхронизируем все профили клиента
                    // для профилей которые следует обновить, обновляем по дифференциальному сценарию
                    var fileScenarios = new Queue<Profile.Profile>();
                    Profile.Profile profileFromClient = _systemClient.PopProfile();
                    //в очередь добавляем профили подлежащие обновлению
                    while (profileFromClient != null)
                    {
                        fileScenarios.Enqueue(profileFromClient);
                        profileFromClient = _systemClient.PopProfile();
                    }

                    if (fileScenarios.Count > 0)
                    {
                        while (fileScenarios.Count > 0)
                        {
                            profileFromClient = fileScenarios.Dequeue();
                            string filesPath = idAndClient.System.GetConfig().MainDir + "\\";
                            string fileScenariosPath = _system.GetConfig().ProfilesPath + "\\";
                            // For each queued profile, ProfilesPath\<profile file name>.scn is
                            // sent and then the files it lists are served from MainDir. A profile
                            // without such a file is skipped without any message.
                            string scenarioName = profileFromClient.GetFilename() + ".scn";
                            // сценарий на раздачу должен существовать для успешной работы
                            if (File.Exists(fileScenariosPath + scenarioName)) //проверяем на существования сценария
                                SendFiles(_netClient, filesPath, scenarioName, profileFromClient);
                        }
                    }
                    // Closing marker for the GiveMeUpdatePlease flow, sent after all profiles; the
                    // connection is then closed here.
                    NetWrite(_netClient, "ThankYouToo!");
                    NetCloseConnection(_netClient);
                }
                // при желании клиента передать новые файлы с его профилей
                else if (strCommand == "PushNewFiles")
                {
                    NetWrite(_netClient, "givemescript");
                    // сценарий клиента принимаем в его временную папку, чтобы он не заменил сценарии профилей
                    string clientTemp = "tmp\\" + _systemClient.Id;
                    // GetFile receives the client's scenario under tmp\<client id>, a path taken
                    // relative to the process's current directory, and returns the name the client
                    // sent for it.
                    string scenarioName = GetFile(clientTemp);
                    var profileScenario = new FileScript();
                    profileScenario.Load(clientTemp + "/" + scenarioName); //загружаем сценарий клиента сформированный им самим
                    ManagerProfile managerProfile = _system.GetManagerProfile();
                    // The scenario's Profile element names the target profile. An unknown or
                    // read-only profile gets only the closing marker, and no files are received.
                    Profile.Profile profile = managerProfile.GetProfile(profileScenario.ProFilename);
                    if (profile != null && !profile.ReadOnly) // если профиль известен и доступен для записи
                    {
                        // The server's current state of the profile is rebuilt from disk.
                        // Difference then keeps the client entries whose Filename matches no
                        // ClientPath here, or whose hash differs, so only new or changed files are
                        // requested.
                        var fileScenariosOld = new FileScript(profile); //получаем название сценария клиента из которого забираем файлы клиента
                        fileScenariosOld.ReGenerate();
                        FileScript diff = profileScenario.Difference(fileScenariosOld);           //создаем дифференциальный для отправки
                        List <SFile> fileCollection = diff.GetFileCollection(); //рассчитываем разницу файлов 
                        foreach (SFile file in fileCollection)
                        {
                            // Each file is requested by the client's Filename and received into
                            // MainDir, because GetFile gets a null base. The server entry with
                            // that ClientPath then takes the client's hash, so the saved scenario
                            // reflects the new content.
                            NetWrite(_netClient, file.Filename);
                            GetFile(null);
                            SFile fileOld = fileScenariosOld.GetFileFromClient(file.Filename);
                            //обновляем hash файлов на старом сценарии
                            if (fileOld != null) fileOld.SetHash(file.GetHash());
                        }
                        NetWrite(_netClient, "ThankYouToo!");
                        NetCloseConnection(_netClient);
                        //сохраняем обновленный сценарий
                        fileScenariosOld.Save(_system.GetConfig().ProfilesPath + "/" + profile.GetFilename() + ".scn");
                        //проверяем на пропавшие файлы из оригинального сценария, в тех что прислал клиент
                        List<SFile> fileCollection2 = fileScenariosOld.GetFileCollection();
                        // A server entry whose ClientPath does not appear as a Filename in the
                        // client's scenario has its server-side file deleted.
                        foreach (SFile file in fileCollection2)
                        {
                            SFile fileSync = profileScenario.GetFile(file.ClientPath);
                            //если файла нет, то следует его удалить
                            if(fileSync == null)File.Delete(file.Filename);
                        }
                    }
                    else
                    {
                        NetWrite(_netClient, "ThankYouToo!");
                        NetCloseConnection(_netClient);
                    }
                }
                _systemClient.Connection = false; // говорим что клиент закончил текущие операции с сервером
            }
            catch (Exception e)
            {
                // Any failure, including one rethrown from SendFiles, SendFile or GetFile, ends
                // the session. It is logged, the connection is closed and the client is marked as
                // no longer connected.
                WriteLog("[" + _systemClient.Id + "]: Ошибка обновления клиента: " + e.Message, Log.LogError);
                NetCloseConnection(_netClient);
                _systemClient.Connection = false; // говорим что клиент закончил текущие операции с сервером
            }
        }

        /// <summary>
        /// Sends a profile's scenario from ProfilesPath, then serves requested files until the
        /// client answers "ThankYou!". A request is resolved against filesPath and sent only if its
        /// full path equals, ignoring case, the Filename of some scenario entry; other requests are
        /// only logged. The client then reports an error flag, and int.Parse throws on a
        /// non-numeric reply. A nonzero flag is followed by error text, which is written to
        /// ProfilesPath\Errors\&lt;scenario name&gt;&lt;client id&gt; and recorded through
        /// AddResult. Example: base.scn for client 7 gives Errors\base.scn7.
        /// </summary>
        private void SendFiles(TcpClient client, string filesPath, string scriptName, Profile.Profile profile)
        {
            try
            {
                SendFile(client, _system.GetConfig().ProfilesPath + "\\", scriptName);
                var script = new FileScript();
                script.Load(_system.GetConfig().ProfilesPath + "\\" + scriptName);
                // передаем сценарий
                string fileName;
                do
                {
                    fileName = NetRead(client); // если клиент запросил созданный файл, то передаем его
                    if (fileName != "ThankYou!")
                    {
                        if (IsListed(script, ResolvePath(filesPath, fileName)))
                            SendFile(client, filesPath, fileName);
                        else
                            WriteLog("[" + _systemClient.Id + "]: Файла " + fileName + " нет в сценарии " + scriptName + ".", Log.LogError);
                    }
                } while (fileName != "ThankYou!"); // заканчиваем после завершения отдачи файлов
                // если была ошибка при синхронизации
                int haveErrors = int.Parse(NetRead(client));
                if (haveErrors != 0)
                {
                    // создаем файл с ошибками и сохраняем результат клиента
                    string errorsFilePath = _system.GetConfig().ProfilesPath + "\\Errors\\";
                    if(!Directory.Exists(errorsFilePath)) Directory.CreateDirectory(errorsFilePath);
                    string content = NetRead(client);
                    string name = errorsFilePath + scriptName + _systemClient.Id;
                    File.WriteAllText(name, content);
                    _systemClient.AddResult(profile, name);
                }
            }
            catch (Exception e)
            {
                WriteLog("[" + _systemClient.Id + "]: Ошибка обновления клиента: " + e.Message, Log.LogError);
                throw;
            }
        }

        /// <summary>
        /// Sends one file as the header "&lt;name as requested&gt;|&lt;length&gt;|" followed by its
        /// raw bytes in BufferLength chunks. The header carries the caller's name, not the resolved
        /// path. An empty file sends only the header. A missing file sends nothing and is only
        /// logged. Errors close the stream and are rethrown.
        /// </summary>
        private void SendFile(TcpClient client, string filesPath, string filename)
        {
            FileStream fileStream = null;
            try
            {
                string sFile = ResolvePath(filesPath, filename);


                if (File.Exists(sFile))
                {
                    fileStream = new FileStream(sFile, FileMode.Open, FileAccess.Read, FileShare.Read);
                    string message = String.Concat(filename, "|", fileStream.Length, "|");

                    NetWrite(client, message);
                    var buffer = new byte[BufferLength];
                    long current = 0, lenght = fileStream.Length;
                    if (lenght != 0)
                    {
                        do
                        {
                            int read = fileStream.Read(buffer, 0, BufferLength);
                            client.Client.Send(buffer, read, SocketFlags.None);
                            // The loop stops once the bytes read reach the length taken when the
                            // file was opened.
                            current += read;
                        } while (current < lenght);
                    }
                    fileStream.Close();
                }
                else
                {
                    WriteLog("[" + _systemClient.Id + "]: Файла " + sFile + " нет на сервере.", Log.LogError);
                }
            }
            catch (Exception e)
            {
                WriteLog("[" + _systemClient.Id + "]: Ошибка отправки файла " + filename + " клиенту: " + e.Message, Log.LogError);
                if (fileStream != null) fileStream.Close();
                throw;
            }
        }
        /// <summary>
        /// Receives one file in SendFile's format, or returns "ThankYouToo!" when the peer sends
        /// that instead of a header. The file is written under fileName when one is given,
        /// otherwise under MainDir. The call throws before writing if the joined path falls outside
        /// that folder. It returns the name from the header.
        /// </summary>
        private string GetFile(string fileName)
        {
            FileStream fs = null;
            try
            {
                NetWaitData(_netClient,120);
                var buffer = new byte[BufferLength];
                // читаем сообщение
                string message = NetRead(_netClient);

                //означает конец приема файлов
                if (message == "ThankYouToo!") return "ThankYouToo!";

                // Example: "bin\a.dll|2048|" splits into bin\a.dll, 2048 and an empty last part. A
                // header without '|' makes dataIn[1] throw.
                string[] dataIn = message.Split('|'); // Filename + | + strLenght + |
                string newFileName;

                if (String.IsNullOrEmpty(fileName)) newFileName = _system.GetConfig().MainDir;
                else newFileName = fileName;

                fileName = newFileName + "\\" + dataIn[0];
                // IsInside compares full paths, so a name such as ..\x.dll that climbs out of the
                // folder is refused.
                if (!IsInside(newFileName, fileName))
                    throw new UnauthorizedAccessException("Путь вне рабочей папки: " + dataIn[0]);

                long lenght = Convert.ToInt64(dataIn[1]); // длина данных 
                long current = 0; // текущий размер данных

                // папки может не быть, тогда её следует создать заходим анализируем есть ли такие диры.
                if (!Directory.Exists(fileName + "_t")) Directory.CreateDirectory(fileName + "_t");
                // Creating the target-plus-_t directory above and deleting it here leaves every
                // missing parent folder of the target in place, because Directory.CreateDirectory
                // builds the whole chain.
                Directory.Delete(fileName + "_t"); //удаляем временную

                //обнуляем файл
                fs = new FileStream(fileName, FileMode.Create, FileAccess.Write);
                // Opening with FileMode.Create and closing at once truncates an existing file, so
                // a zero-length transfer still leaves an empty file.
                fs.Close();
                //работаем с файлом.
                if (lenght != 0)
                {
                    fs = new FileStream(fileName, FileMode.Append, FileAccess.Write);
                    do
                    {
                        NetWaitData(_netClient,120); // ожидаем получения
                        // Receive returns whatever has arrived, up to the buffer size, and the
                        // loop runs until at least the announced length has been written.
                        int read = _netClient.Client.Receive(buffer);
                        fs.Write(buffer, 0, read);
                        current += read;
                    } while (current < lenght);
                    fs.Close();
                }
                return dataIn[0];
            }
            catch (Exception e)
            {
                WriteLog("Ошибка принятия файла: " + e.Message, Log.LogError);
                if (fs != null) fs.Close();
                throw;
            }
        }

        /// <summary>
        /// Joins filename onto filesPath only when the name looks relative: it is non-empty,
        /// contains no ':', and neither its first nor its second character is a backslash.
        /// Otherwise filename is returned unchanged. Example with filesPath C:\Main\: bin\a.dll
        /// gives C:\Main\bin\a.dll, while D:\a.dll and \\host\a.dll are returned as they are. No
        /// separator is inserted, so filesPath must end with one.
        /// </summary>
        private static string ResolvePath(string filesPath, string filename)
        {
            if (filename.IndexOf(":") == -1 && filename.Length > 0 && filename[0] != '\\' && (filename.Length < 2 || filename[1] != '\\'))
                return filesPath + filename;
            return filename;
        }

        /// <summary>
        /// True when path's full form starts, ignoring case, with baseDir's full form plus one
        /// trailing backslash; an empty baseDir means the root of the current drive. The added
        /// backslash keeps C:\MainX\a.dll from counting as inside C:\Main. Relative inputs are made
        /// absolute against the process's current directory, and an empty path gives false.
        /// </summary>
        private static bool IsInside(string baseDir, string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "\\" : baseDir).TrimEnd('\\', '/') + "\\";
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True only when some scenario entry's Filename has the same full path as path, ignoring
        /// case. Entries with an empty Filename are skipped, and an empty path gives false.
        /// </summary>
        private static bool IsListed(FileScript script, string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            string full = Path.GetFullPath(path);
            foreach (SFile file in script.GetFileCollection())
            {
                if (!string.IsNullOrEmpty(file.Filename) &&
                    string.Equals(Path.GetFullPath(file.Filename), full, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
    }
}
