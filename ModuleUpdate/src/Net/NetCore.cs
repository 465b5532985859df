/*
 * Gives derived network classes shared TCP message helpers and a logger that tags messages as
 * coming from the network module. Every message is acknowledged: NetWrite sends the text and then
 * blocks until the peer returns one byte, while NetRead collects the text and answers with a
 * single byte of value 1. Each write on one side must therefore be matched by a read on the other.
 * Both sides turn text into bytes with Encoding.Default.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ModuleUpdate.Core;

namespace ModuleUpdate.Net
{
    public class NetCore 
    {
        protected const string MagicWord = "LanraZo";
        protected const int BufferLength = 4096;

        protected void WriteLog(string message, int level = 0)
        {
            Log.WriteLog("Network module (server): " + message, level);
        }

        #region NetFunctions
        /// <summary>
        /// Polls until data is readable, throwing after the given number of seconds or once the
        /// socket reports it is no longer connected. The zero-length send in each pass lets
        /// Connected reflect a dropped peer.
        /// </summary>
        protected void NetWaitData(TcpClient client, int timeInSeconds)
        {
            // The sleep begins at 10 ms and grows by 1 ms on each pass; the timeout is judged by
            // the time passed since the wait began.
            int counter = 10;
            DateTime start = DateTime.Now;
            while(client.Available == 0)
            {
                var bytes = new byte[1];
                client.Client.Send(bytes, 0, SocketFlags.None);
                if (!client.Connected || (DateTime.Now - start).TotalSeconds > timeInSeconds)
                {
                    WriteLog("Время ожидания данных истекло.", Log.LogWarning);
                    throw new Exception();
                }
                Thread.Sleep(counter);
                counter ++;
            }
        }

        protected void NetWrite(TcpClient client, string writeData)
        {
            try
            {
                // An empty string sends nothing and waits for no acknowledgement.
                if (writeData.Length > 0)
                {
                    var bytes = Encoding.Default.GetBytes(writeData);
                    client.Client.Send(bytes);
                    // Waits up to 120 seconds for the peer's one-byte acknowledgement, then reads
                    // it and discards its value.
                    NetWaitData(client, 120);
                    var answer = new byte[1];
                    client.Client.Receive(answer);
                }
            }
            catch (Exception ex)
            {
                WriteLog("Ошибка при отправке сообщения: " + ex.Message, Log.LogError);
                throw;
            }
        }

        protected string NetRead(TcpClient client)
        {
            try
            {
                // Waits up to 1800 seconds for the first bytes of a message before giving up.
                NetWaitData(client, 1800);

                var readData = new byte[1024];
                var data = new StringBuilder();
                // Reads until no bytes are left and none follow within 50 ms, so a long message
                // that arrives in pieces is read whole.
                while(client.Available > 0 || (client.Client.Poll(50000, SelectMode.SelectRead) && client.Available > 0))
                {
                    NetWaitData(client, 120);
                    var bytes = client.Client.Receive(readData);
                    data.Append(Encoding.Default.GetString(readData, 0, bytes));
                }
                
                var answer = new byte[1];
                answer[0] = 1;
                client.Client.Send(answer);
                return data.ToString();
            }
            catch (Exception ex)
            {
                WriteLog("Ошибка при принятии сообщения: " + ex.Message, Log.LogError);
                throw;
            }
        }

        /// <summary>
        /// Errors while closing are logged and not rethrown.
        /// </summary>
        protected void NetCloseConnection(TcpClient client)
        {
            try
            {
                client.Client.Close();
            }
            catch (Exception)
            {
                WriteLog("Ошибка закрытия соединения клиента " + client.Client.RemoteEndPoint + ".", Log.LogError);
            }
        }
        #endregion
    }
}
