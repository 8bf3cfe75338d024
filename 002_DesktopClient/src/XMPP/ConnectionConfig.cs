/*
 * Holds the server and proxy settings for a connection, and picks which of several fixed
 * server/port candidates can be reached. SearchConfigurationAvailableForConnection passes a probe
 * for every entry in Configs to Miscalenious.Async, and each probe's callback records its result
 * in that entry's Success. Get starts the probes if they have not been started, then polls Configs
 * until one has succeeded or all have answered, and falls back to Default. A probe counts as
 * successful when the server answers an XMPP stream header with a reply that mentions a stream and
 * not an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using DesktopClient.Model;
using static DesktopClient.Model.App;

namespace DesktopClient.XMPP
{
    /// <summary>
    /// Конфигурация подключения к серверу
    /// </summary>
    [DataContract]
    public class ConnectionConfig
    {
        /// <summary>
        /// Результат попытки подключения с данной конфигурацией (null - не проверяли)
        /// </summary>
        [IgnoreDataMember]
        public bool? Success;

        /// <summary>
        /// Сервер
        /// </summary>
        [DataMember]
        public string Server;

        /// <summary>
        /// Порт
        /// </summary>
        [DataMember]
        public int Port;

        /// <summary>
        /// Прокси-сервер
        /// </summary>
        [DataMember]
        public string ProxyServer;

        /// <summary>
        /// Прокси-порт
        /// </summary>
        [DataMember]
        public int ProxyPort;

        /// <summary>
        /// Прокси-логин
        /// </summary>
        [DataMember]
        public string ProxyLogin;

        /// <summary>
        /// Прокси-пароль
        /// </summary>
        [DataMember]
        public string ProxyPassword;
        /// <summary>
        /// Set when the probes are launched and never reset, so only the first call to Get can
        /// start them; later calls reuse the recorded results.
        /// </summary>
        private static bool _started = false;

        #region Default

        public static readonly ConnectionConfig Default = new ConnectionConfig
        {
            Server = "xmpp.chatservice.example",
            Port = 443
        };

        /// <summary>
        /// List order decides the winner when several probes have succeeded by the time Get looks.
        /// Default is the same instance as the first entry, so its Success is probed too.
        /// </summary>
        public static readonly List<ConnectionConfig> Configs = new List<ConnectionConfig>
        {
            Default,
            new ConnectionConfig
            {
                Server = "xmpp.chatservice.example",
                Port = 5222
            },
            new ConnectionConfig
            {
                Server = "203.0.113.29",
                Port = 443
            },
            new ConnectionConfig
            {
                Server = "203.0.113.29",
                Port = 5222
            }
        };

        #endregion

        /// <summary>
        /// Десериализация из строки
        /// </summary>
        public static ConnectionConfig Deserialize(string value)
        {
            return DesktopClient.Model.App.Serialization.Deserialize<ConnectionConfig>(value, Default, false);
        }

        /// <summary>
        /// Сериализация в строку
        /// </summary>
        public string Serialize()
        {
            return DesktopClient.Model.App.Serialization.Serialize(this, false);
        }

        /// <summary>
        /// Проверяет все конфигурации и ищет подходящую под подключение
        /// </summary>
        public static void SearchConfigurationAvailableForConnection()
        {
            // The flag is set before the probes are launched, so Get does not start a second
            // round.
            _started = true;
            foreach (var config in Configs)
            {
                // Each lambda captures its own loop variable, so every probe writes to its own
                // config.
                config.CheckConnection(ok => config.Success = ok);
            }
        }

        /// <summary>
        /// Ожидание успешного подключения и выбор конфигурации
        /// </summary>
        public static ConnectionConfig Get()
        {
            try
            {
                if (!_started)
                    SearchConfigurationAvailableForConnection();
                // The sleep comes before the first check, so Get always takes at least 100 ms. If
                // the third entry succeeds first, Get returns it at once, even if Default succeeds
                // later.
                do
                {
                    Thread.Sleep(100);
                    var ok = Configs.FirstOrDefault(c => c.Success.HasValue && c.Success.Value);
                    if (ok != null)
                        return ok;
                } while (!Configs.All(c => c.Success.HasValue));
                // Catches a success recorded between the last check and the All test.
                return Configs.FirstOrDefault(c => c.Success.HasValue && c.Success.Value) ?? Default;
            }
            catch (Exception ex)
            {
                ExceptionManager.Error(ex, "ConnectionHelper", "Error while looking for available connection config");
                return Default;
            }
        }

        /// <summary>
        /// Проверка подключения
        /// </summary>
        public void CheckConnection(Action<bool> callback)
        {
            Miscalenious.Async(() =>
            {
                bool result;
                try
                {
                    using (var client = new TcpClient())
                    {
                        // 3000 ms bounds only the Read below, not Connect.
                        client.ReceiveTimeout = (int)TimeSpan.FromSeconds(3).TotalMilliseconds;
                        client.Connect(Server, Port);
                        var stream = client.GetStream();
                        var send = Encoding.UTF8.GetBytes(
                            "<stream:stream to=\"xmpp.chatservice.example\" xml:lang=\"ru-ru\" xmlns=\"jabber:client\" version=\"1.0\" xmlns:stream=\"http://etherx.jabber.org/streams\">");
                        stream.Write(send, 0, send.Length);
                        stream.Flush();
                        // A fixed three-second wait gives the server time to reply, so a probe
                        // that connects takes at least three seconds.
                        Thread.Sleep(TimeSpan.FromSeconds(3));
                        var buffer = new byte[10000];
                        // A single Read of up to 10000 bytes, so only the first part of a longer
                        // reply is examined.
                        var lenght = stream.Read(buffer, 0, buffer.Length);
                        var recv = Encoding.UTF8.GetString(buffer, 0, lenght);

                        // A reply such as "<stream:stream …>" passes, while one containing
                        // "stream:error" fails on the second test.
                        result = recv.Contains("stream") && !recv.Contains("error");
                    }
                }
                catch (Exception)
                {
                    // Any failure, such as a refused connection or a read timeout, still records a
                    // result, so Get's loop can end.
                    result = false;
                }
                // The callback sits outside the try, so it runs once, with either outcome.
                callback(result);
            }, null, 0, "Check connection");
        }
    }
}
