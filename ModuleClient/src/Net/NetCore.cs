using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ModuleClient.Core;

namespace ModuleClient.Net
{
    /// <summary>
    /// Функции для работы с сетью.
    /// </summary>
    public class NetCore
    {
        protected const string MagicWord = "LanraZo"; //Волшебные слова. Нужно прочитать, чтобы поговорить с сервером.
        protected const int BufferLength = 4096; //Размер файлового обработчика

        /// <summary>
        /// Записать лог.
        /// </summary>
        /// <param name="message">Сообщение</param>
        /// <param name="level">Уровень ошибки</param>
        protected void WriteLog(string message, int level = 0)
        {
            Log.WriteLog("Network module (client): " + message, level);
        }

        /// <summary>
        /// Ждать данных по сети.
        /// </summary>
        /// <param name="client">Клиент</param>
        /// <param name="timeInSeconds">Таймаут. В секундах.</param>
        protected void NetWaitData(TcpClient client, int timeInSeconds)
        {
            int sleepTime = 10;
            DateTime start = DateTime.Now;
            while(client.Available == 0)
            {
                byte[] buffer = new byte[1];
                client.Client.Send(buffer, 0, SocketFlags.None);

                if (client.Connected == false || (DateTime.Now - start).TotalSeconds > timeInSeconds)
                {
                    WriteLog("Время ожидания данных истекло.", Log.LogType.Warning);
                    throw new Exception();
                }
                Thread.Sleep(sleepTime); 
                sleepTime++;
            }
        }

        /// <summary>
        /// Записать сообщение.
        /// </summary>
        /// <param name="client">Клиент</param>
        /// <param name="writeData">Сообщение</param>
        protected void NetWrite(TcpClient client, string writeData)
        {
            //Пытаемся послать сообщение.
            try
            {
                if (writeData.Length > 0)
                {
                    //Формируем сообщение из строки.
                    byte[] bytes = Encoding.Default.GetBytes(writeData);
                    //Посылаем данные.
                    client.Client.Send(bytes);
                    //Ожидаем данные до 30 сек, иначе таймаут
                    NetWaitData(client, 30);

                    //Читаем подтверждение сервера.
                    byte[] answer = new Byte[1];
                    client.Client.Receive(answer);
                }
            }
            catch (Exception ex)
            {
                WriteLog("Ошибка при отправке сообщения: " + ex.Message, Log.LogType.Error);
                throw;
            }
        }

        /// <summary>
        /// Прочитать сообщение.
        /// </summary>
        /// <param name="client">Клиент</param>
        /// <returns>Сообщение</returns>
        protected string NetRead(TcpClient client)
        {
            try
            {
                //Ждем данные 60 сек, иначе таймаут.
                NetWaitData(client, 60);

                //Создаем буфер для получения данных.
                byte[] readData = new Byte[1024];
                
                StringBuilder sb = new StringBuilder();

                //Если данные есть, то читаем их. Длинное сообщение приходит частями: ждем продолжения до 50 мс.
                while (client.Available > 0 || (client.Client.Poll(50000, SelectMode.SelectRead) && client.Available > 0))
                {
                    //Ждем данные 30 сек, иначе таймаут.
                    NetWaitData(client, 30);

                    //Записываем их в буфер.
                    int bytes = client.Client.Receive(readData);
                    sb.Append(Encoding.Default.GetString(readData, 0, bytes));
                }

                //И отвечаем, что данные получены.
                byte[] answer = new Byte[1];
                answer[0] = 1;
                client.Client.Send(answer); //Отвечаем на сообщение, чтобы сервер не ждал

                return sb.ToString();
            }
            catch (Exception ex)
            {
                WriteLog("Ошибка при принятии сообщения: " + ex.Message, Log.LogType.Error);
                throw;
            }
        }

        /// <summary>
        /// Закрыть соединение с клиентом.
        /// </summary>
        /// <param name="client">Клиент для закрытия.</param>
        protected void NetCloseConnection(TcpClient client)
        {
            try
            {
                client.Client.Close();
            }
            catch (Exception)
            {
                WriteLog("Ошибка закрытия соединения клиента " + client.Client.RemoteEndPoint + ".", Log.LogType.Error);
                //Проблемы с клиентом.
            }
        }
    }
}
