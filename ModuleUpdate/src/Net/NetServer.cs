/*
 * Accepts client TCP connections for the sync service and turns each one into a separate
 * NetSendFiles session. Start opens a listener on the configured address and port and runs the
 * accept loop on a background thread. Stop clears the shared _started flag and stops the listener,
 * which ends that loop. Each accepted connection first goes through a handshake that checks the
 * magic word and settles the client's numeric id, registering and saving a new client when needed.
 * The connection is then handed to its own background thread.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ModuleUpdate.Client;
using ModuleUpdate.Core;

namespace ModuleUpdate.Net
{
    public class NetServer : NetCore
    {
        private readonly Core.System _system;
        private Thread _thread;
        private TcpListener _listener;
        /// <summary>
        /// Holds only the connection that is in the handshake. It is set to null after hand-off, so
        /// the catch in WorkWithClients does not close a connection a session thread owns.
        /// </summary>
        private TcpClient _netClient;

        private bool _started;

        public NetServer(Core.System system)
        {
            _system = system;
        }

        /// <summary>
        /// A second Start while running does nothing. A bad address or port, or a listener that
        /// cannot start, is logged and leaves the server stopped.
        /// </summary>
        public void Start()
        {
            try
            {
                if (!_started)
                {
                    string sAddress = _system.GetConfig().Address;
                    int sPort = int.Parse(_system.GetConfig().Port);
                    _listener = new TcpListener(IPAddress.Parse(sAddress), sPort);
                    _listener.Start();
                    _started = true;
                    // поток приема клиентов создается при каждом запуске, чтобы сервер можно было запустить снова после остановки
                    _thread = new Thread(WorkWithClientsThread)
                                  {
                                      IsBackground = true
                                  };
                    _thread.Start();
                    WriteLog("Сервер синхронизации файлов запущен. Адрес сервера: " + sAddress + ":" + sPort + ".", 0);
                }
            }
            catch (Exception e)
            {
                WriteLog("Ошибка при запуске сервера: " + e.Message, Log.LogError);
            }
        }

        /// <summary>
        /// Stopping the listener makes the pending AcceptTcpClient throw. The loop logs that as an
        /// error and then exits, because _started is now false.
        /// </summary>
        public void Stop()
        {
            try
            {
                if (_started)
                {
                    _started = false;
                    _listener.Stop();
                    WriteLog("Сервер синхронизации файлов остановлен.", 0);
                }
            }
            catch (Exception e)
            {
                WriteLog("Ошибка при остановке сервера: " + e.Message, Log.LogError);
            }
        }

        private void WorkWithClients()
        {
            while (_started)
            {
                try
                {
                    _netClient = _listener.AcceptTcpClient();
                    string strCommand = NetRead(_netClient);
                    // A connection whose first message is not MagicWord is closed without a reply.
                    if (strCommand == MagicWord)
                    {
                        // The second message is the client's stored id, and 0 asks for a new one.
                        // A non-numeric value throws, and the catch closes the connection.
                        uint clientId = uint.Parse(NetRead(_netClient));
                        Client.Client client;
                        if (clientId == 0)
                        {
                            // A new client is saved to the FileClients file straight away, so the
                            // issued id survives a restart.
                            client = _system.GetClientCollection().CreateClient(_netClient.Client.RemoteEndPoint.ToString());
                            _system.GetClientCollection().Save(_system.GetConfig().FileClients);
                            NetWrite(_netClient, client.Id.ToString());
                            WriteLog("Новый клиент с адресом: " + _netClient.Client.RemoteEndPoint + " и номером " + client.Id + ".", 0);
                        }
                        else
                        {
                            client = _system.GetClient(clientId);
                            if (client == null) // клиент задан конфигуртором неверно, принудительно обновляем номер
                            {
                                // An unknown id is answered with "0" followed by a newly issued
                                // id, while a known or new client receives a single id message.
                                NetWrite(_netClient, "0");
                                client = _system.GetClientCollection().CreateClient(_netClient.Client.RemoteEndPoint.ToString());
                                _system.GetClientCollection().Save(_system.GetConfig().FileClients);
                                NetWrite(_netClient, client.Id.ToString());
                                WriteLog("Новый клиент с адресом: " + _netClient.Client.RemoteEndPoint + " и номером " + client.Id + ".", 0);
                            }
                            else
                            {
                                NetWrite(_netClient, client.Id.ToString());
                                // A known client's stored Ip is refreshed from the remote
                                // endpoint, which includes the port.
                                client.Ip = _netClient.Client.RemoteEndPoint.ToString();
                            }
                        }
                        // Connection stays true until the NetSendFiles session clears it.
                        client.Connection = true;
                        client.LastConnect = DateTime.Now;
                        var thread = new Thread(SendFilesThread) {IsBackground = true};
                        thread.Start(new ClientAndId(_netClient, _system, client));                    
                        _netClient = null; // соединение передано потоку клиента
                    }
                    else NetCloseConnection(_netClient);
                    // A 50 ms pause follows every handled connection before the next accept.
                    Thread.Sleep(50);
                }
                catch (Exception e)
                {
                    WriteLog("Ошибка работы сервера: " + e.Message, Log.LogError);
                    if (_netClient != null) NetCloseConnection(_netClient);
                }
            }
        }


        /// <summary>
        /// The NetSendFiles constructor runs the whole session, so this thread ends when the
        /// session does.
        /// </summary>
        private static void SendFilesThread(object stateInfo)
        {
            new NetSendFiles((ClientAndId) stateInfo);
        }
        private void WorkWithClientsThread(object stateInfo)
        {
            WorkWithClients();
        }


        /// <summary>
        /// Bundles the accepted connection, the system and the registry client into the single
        /// object that a thread start accepts.
        /// </summary>
        internal class ClientAndId
        {
            public readonly TcpClient NetClient;
            public readonly Core.System System;
            public readonly Client.Client SystemClient;

            public ClientAndId(TcpClient netClient, Core.System system, Client.Client systemClient)
            {
                NetClient = netClient;
                SystemClient = systemClient;
                System = system;
            }
        }
    }
}
