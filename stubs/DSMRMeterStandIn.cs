/*
 * Stand-in for a DSMR smart meter's P1 feed, which is a device and can't be had here. It listens on
 * a TCP address and port, accepts readers and sends them telegrams framed with their CRC16.
 */
namespace SOLNOTEC.Devices
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;

    public class DSMRMeterStandIn : IDisposable
    {
        private readonly TcpListener m_listener;
        private readonly List<TcpClient> m_clients = new List<TcpClient>();
        private readonly SemaphoreSlim m_accepted = new SemaphoreSlim(0);

        public DSMRMeterStandIn(IPAddress address, int port)
        {
            m_listener = new TcpListener(address, port);
            m_listener.Start();
            accept();
        }

        /// <summary>
        /// The port listened on.
        /// </summary>
        public int Port => ((IPEndPoint)m_listener.LocalEndpoint).Port;

        /// <summary>
        /// Waits until a reader connects.
        /// </summary>
        public bool waitClient(int milliseconds) => m_accepted.Wait(milliseconds);

        /// <summary>
        /// Builds a three phase telegram with a gas channel for the given readings.
        /// </summary>
        public static string Telegram(double importKW, double gasM3)
        {
            var c = CultureInfo.InvariantCulture;
            return Frame(string.Format(c, "/ISk5\\2MT382-1000\r\n\r\n1-3:0.2.8(50)\r\n0-0:96.1.1(4B384547)\r\n" +
                "1-0:1.8.1(001234.500*kWh)\r\n1-0:1.8.2(000100.250*kWh)\r\n1-0:2.8.1(000010.000*kWh)\r\n1-0:2.8.2(000000.000*kWh)\r\n" +
                "0-0:96.14.0(0002)\r\n1-0:1.7.0({0:00.000}*kW)\r\n1-0:2.7.0(00.000*kW)\r\n0-0:96.7.21(00004)\r\n" +
                "1-0:32.7.0(230.1*V)\r\n1-0:31.7.0(002*A)\r\n1-0:21.7.0({0:00.000}*kW)\r\n1-0:22.7.0(00.000*kW)\r\n" +
                "1-0:52.7.0(229.8*V)\r\n1-0:72.7.0(231.0*V)\r\n" +
                "0-1:24.1.0(003)\r\n0-1:24.2.1(101209112500W)({1:00000.000}*m3)\r\n", importKW, gasM3));
        }

        /// <summary>
        /// Ends a telegram body with "!", its CRC16 and the line end.
        /// </summary>
        public static string Frame(string body)
        {
            var text = body + "!";
            return text + DSMRTelegram.crc16(text, 0, text.Length).ToString("X4") + "\r\n";
        }

        /// <summary>
        /// Sends text, one byte per character, to every connected reader.
        /// </summary>
        public void Send(string text)
        {
            var bytes = Encoding.Latin1.GetBytes(text);
            lock (m_clients)
                foreach (var client in m_clients.ToArray())
                {
                    try
                    {
                        client.GetStream().Write(bytes, 0, bytes.Length);
                    }
                    catch (Exception)
                    {
                        m_clients.Remove(client);
                    }
                }
        }

        public void Dispose()
        {
            m_listener.Stop();
            lock (m_clients)
                foreach (var client in m_clients)
                    client.Dispose();
        }

        async void accept()
        {
            try
            {
                while (true)
                {
                    var client = await m_listener.AcceptTcpClientAsync();
                    lock (m_clients)
                        m_clients.Add(client);
                    m_accepted.Release();
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }
    }
}
