/*
 * Keeps the server's in-memory register of clients, hands out numeric ids for new ones and stores
 * the register in an XML file. Clients enter the list through CreateClient or Load, and both go
 * through Push, so an id already present is not added a second time. Load and Save share the
 * running id counter with GetNewId: Save writes it to a Config element and Load restores it, so
 * numbering carries on across restarts. Lookups are linear scans by Id over one list, and
 * Collection hands out that same list rather than a copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using ModuleUpdate.Core;

namespace ModuleUpdate.Client
{
    public class ClientList
    {
        private readonly Core.System _system;
        private readonly List<Client> _clientCollection = new List<Client>();
        /// <summary>
        /// Next id to try. It starts at 1, and Load turns a stored 0 into 1, because NetServer
        /// treats an incoming id of 0 as a request for a new id.
        /// </summary>
        private uint _clientCounter = 1;

        public ClientList(Core.System system)
        {
            _system = system;
        }

        /// <summary>
        /// Builds a client with the id from GetNewId and registers it through Push; the client is
        /// returned even if Push declines it.
        /// </summary>
        public Client CreateClient(string name, string description, bool connection, string ip, int status)
        {
            var client = new Client(_system, GetNewId(), name, description, connection, ip, status);
            Push(client);
            return client;
        }

        /// <summary>
        /// Used for a client that connects without a known id. Name and description stay null, the
        /// connection flag starts true and the status is Profile.Status_.Sync. NetServer passes the
        /// remote endpoint text, which includes the port.
        /// </summary>
        public Client CreateClient(string ip)
        {
            var client = new Client(_system, GetNewId(), null, null, true, ip, Profile.Status_.Sync);
            Push(client);
            return client;
        }
        /// <summary>
        /// Adds the client only when no entry has the same Id. A duplicate returns false and leaves
        /// the list unchanged, so a second object with an existing id is dropped. A null client
        /// throws when its Id is read.
        /// </summary>
        public bool Push(Client client)
        {
            if (GetClient(client.Id) == null)
            {
                _clientCollection.Add(client);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Removes by reference, so a different object with the same Id stays in the list.
        /// </summary>
        public void Remove(Client client)
        {
            _clientCollection.Remove(client);
        }

        /// <summary>
        /// Looks the client up by Id first; an unknown id is ignored.
        /// </summary>
        public void Remove(uint id)
        {
            Client client = GetClient(id);
            if (client != null) _clientCollection.Remove(client);
        }

        public int Size()
        {
            return _clientCollection.Count;
        }
        /// <summary>
        /// Returns null instead of throwing for an index outside 0..Count-1.
        /// </summary>
        public Client At(int index)
        {
            return index < _clientCollection.Count && index >= 0 ? _clientCollection[index] : null;
        }
        /// <summary>
        /// Merges clients from an XML file into the current list without clearing it first, and
        /// Push drops any loaded id that is already present. A null or empty file name is logged
        /// and ignored. A failure to load the file itself is logged and rethrown.
        /// </summary>
        public void Load(string filename)
        {
            if (string.IsNullOrEmpty(filename)) { Log.WriteLog("Не правильный файл списка клиентов.", Log.LogError); return; }
            var doc = new XmlDocument();
            try
            {
                doc.Load(filename);
            }
            catch (Exception e)
            {
                Log.WriteLog(string.Format("Xml document. Exception. Ошибка загрузки файла: {0}. {1}", filename, e.Message), Log.LogError);
                throw;
            }
            if (doc.DocumentElement != null)
            {
                XmlNodeList nodeList = doc.DocumentElement.ChildNodes;
                foreach (XmlNode node in nodeList)
                {
                    if (node.Name == "Client")
                    {
                        try
                        {
                            if (node.Attributes != null)
                            {
                                // A missing attribute makes the indexer return null, so .Value
                                // throws, and a non-numeric id or status makes Parse throw. In
                                // both cases the catch below logs a warning and skips only this
                                // element.
                                uint id = uint.Parse(node.Attributes["id"].Value);
                                string description = node.Attributes["description"].Value;
                                string name = node.Attributes["name"].Value;
                                string ip = node.Attributes["ip"].Value;
                                int status = int.Parse(node.Attributes["status"].Value);
                                // Loaded clients start disconnected; NetServer sets Connection
                                // again when they next connect.
                                var client = new Client(_system, id, name, description, false, ip, status);
                                Push(client);
                            }
                            continue;
                        }
                        catch
                        {
                            Log.WriteLog("Xml document. Exception: " + node.Name + ": Атрибут не найден.", Log.LogWarning);
                            continue;
                        }
                    }
                    // Only the Config element carries the counter; elements with any other name
                    // are passed over.
                    if (node.Name != "Config") continue;
                    try
                    {
                        // The stored counter replaces the current one outright, even if it is
                        // lower than ids already in use; GetNewId then skips the occupied ids. A
                        // missing or non-numeric counter attribute throws before the assignment,
                        // so the counter keeps its old value.
                        if (node.Attributes != null) _clientCounter = uint.Parse(node.Attributes["counter"].Value);
                        if (_clientCounter == 0) _clientCounter = 1; //со 0 никогда не встретимся
                    }
                    catch
                    {
                        Log.WriteLog("Xml document. Exception: " + node.Name + ": Атрибут counter не найден.", Log.LogWarning);
                    }
                }
            }
        }
        /// <summary>
        /// Rebuilds the whole file: a Config element holding the counter, then one Client element
        /// per entry with id, name, description, ip and status. Errors while building a node are
        /// logged and that node is left out, while a failure to write the file is logged and
        /// rethrown. The Connection flag is not written, and Load restores every client as
        /// disconnected.
        /// </summary>
        public void Save(string filename)
        {
            if (string.IsNullOrEmpty(filename)) { Log.WriteLog("Save client collection: неверное имя файла.", Log.LogError); return; }
            var doc = new XmlDocument(); //создаем экземпляр
            // AppendChild needs an existing root, so the document is seeded with an empty
            // ClientCollection element.
            doc.LoadXml("<ClientCollection></ClientCollection>");
            XmlNode element = doc.CreateElement("Config"); //создаем элемент
            XmlAttribute attr = doc.CreateAttribute("counter"); //создаем атрибут
            attr.Value = _clientCounter.ToString();
            try
            {
                if (element.Attributes != null) element.Attributes.Append(attr); //добавляем атрибут в элемент
            }
            catch
            {
                Log.WriteLog("Save client collection:" + filename + ". Ошибка типа атрибута.", Log.LogWarning);
            }
            try
            {
                if (doc.DocumentElement != null) doc.DocumentElement.AppendChild(element);//создаем и добавляем элемент на прямую 
            }
            catch (Exception)
            {
                Log.WriteLog("Xml document. Exception: Save client collection:" + filename + ". Элемент не создан.", Log.LogWarning);
            }

            foreach (Client client in _clientCollection)
            {
                XmlNode xmlClient = doc.CreateElement("Client");
                XmlAttribute xmlClientId = doc.CreateAttribute("id");
                xmlClientId.Value = client.Id.ToString();
                XmlAttribute xmlClientName = doc.CreateAttribute("name");
                xmlClientName.Value = client.Name;
                XmlAttribute xmlClientDescription = doc.CreateAttribute("description");
                xmlClientDescription.Value = client.Description;
                XmlAttribute xmlClientIp = doc.CreateAttribute("ip");
                xmlClientIp.Value = client.Ip;
                XmlAttribute xmlClientStatus = doc.CreateAttribute("status");
                xmlClientStatus.Value = client.Status.ToString();

                try
                {
                    if (xmlClient.Attributes != null)
                    {
                        xmlClient.Attributes.Append(xmlClientId); //добавляем атрибут в элемент
                        xmlClient.Attributes.Append(xmlClientName); //добавляем атрибут в элемент
                        xmlClient.Attributes.Append(xmlClientDescription); //добавляем атрибут в элемент
                        xmlClient.Attributes.Append(xmlClientIp); //добавляем атрибут в элемент
                        xmlClient.Attributes.Append(xmlClientStatus); //добавляем атрибут в элемент
                    }
                }
                catch
                {
                    Log.WriteLog("Save client collection:" + filename + ". Ошибка типа атрибута.", Log.LogWarning);
                }

                try
                {
                    if (doc.DocumentElement != null) doc.DocumentElement.AppendChild(xmlClient);//создаем и добавляем элемент на прямую 
                }
                catch (Exception)
                {
                    Log.WriteLog("Xml document. Exception: Save client collection:" + filename + ". Элемент не создан.", Log.LogWarning);
                }

            }
            try
            {
                doc.Save(filename); //сохраняем в файл
            }
            catch (Exception e)
            {
                Log.WriteLog(string.Format("Xml document. Exception: Save client collection: {0}. Cохранение файла не возможно. {1}", filename, e.Message), Log.LogError);
                throw;
            }
        }
        /// <summary>
        /// Returns the live list, so a caller that adds items directly bypasses Push's duplicate
        /// check.
        /// </summary>
        public List<Client> Collection()
        {
            return _clientCollection;
        }

        /// <summary>
        /// Linear search that returns the first match, or null when no client has this id.
        /// </summary>
        public Client GetClient(uint id)
        {
            return _clientCollection.FirstOrDefault(client => client.Id == id);
        }
        /// <summary>
        /// Matches by Id rather than by reference, so it finds the stored client for any object
        /// carrying the same id.
        /// </summary>
        public Client GetClient(Client client)
        {
            return _clientCollection.FirstOrDefault(client1 => client1.Id == client.Id);
        }

        /// <summary>
        /// Skips ids already in use, returns the counter's value and leaves the counter one past
        /// it. Example: with the counter at 1 and clients 1 and 2 present, the loop moves to 3, the
        /// counter becomes 4 and 3 is returned.
        /// </summary>
        public uint GetNewId()
        {
            while (GetClient(_clientCounter) != null) _clientCounter++; //номера, уже занятые клиентами, пропускаем
            // When the counter reaches int.MaxValue, numbering restarts: the counter is set to 1,
            // so this call returns 1.
            if (int.MaxValue == _clientCounter) //если достигнуто максимальное количество, то начинаем нумерацию сначала
            {
                _clientCounter = 1;
            }
            _clientCounter++;
            return _clientCounter - 1;
        }
    }
}
