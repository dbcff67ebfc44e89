/*
 * A TCP client that keeps a link to one host and port. Link resolves the host and starts a receive
 * loop that hands every received chunk to onRx and, with autoReconnect, connects again after a drop.
 * A heartbeat ticks every heartbeatInterval seconds and drops a link that received nothing for
 * heartbeatInterval + heartbeatTimeout seconds.
 */
namespace SOLNOTEC.Support
{
    #region Headers

    using System;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using System.Threading.Tasks;

    #endregion Headers

    /// <summary>
    /// Represents a TCP client link.
    /// </summary>
    public class SOLNOTECTcp : IDisposable
    {
        /// <summary>
        /// Milliseconds to wait before connecting again.
        /// </summary>
        public const int cReconnectDelay = 2000;

        public bool autoReconnect { get; set; }
        public bool traceRx { get; set; }
        /// <summary>Seconds between heartbeats.</summary>
        public int heartbeatInterval { get; set; } = 30;
        /// <summary>Seconds of silence, after a heartbeat interval, that drop the link.</summary>
        public int heartbeatTimeout { get; set; } = 30;

        public Action<string, Exception> onException;
        public Action<Exception> onInvalidAddress;
        public Action onConnected;
        public Action onDisconnected;
        public Action<byte[]> onRx;
        public Action onHeartbeat;
        public Action<string> onConsole;

        private readonly object m_lockObject = new object();
        private CancellationTokenSource m_cancel;
        private Timer m_heartbeat;
        private TcpClient m_client;
        private DateTime m_lastRx = DateTime.UtcNow;

        /// <summary>
        /// Links to a host; with listen the receive loop starts.
        /// </summary>
        /// <returns><c>true</c> if the host resolved and the link was started.</returns>
        public bool Link(string host, int port, bool listen)
        {
            onConsole?.Invoke($"SOLNOTECTcp.Link(host:{host} port:{port} listen:{listen})");
            UnLink();

            IPAddress[] addresses;
            try
            {
                addresses = Dns.GetHostAddresses(host);
            }
            catch (Exception ex)
            {
                onInvalidAddress?.Invoke(ex);
                return false;
            }

            if (!listen)
                return true;

            lock (m_lockObject)
            {
                m_cancel = new CancellationTokenSource();
                m_lastRx = DateTime.UtcNow;
                var seconds = Math.Max(1, heartbeatInterval);
                m_heartbeat = new Timer(_ => heartbeat(), null, seconds * 1000, seconds * 1000);
                var token = m_cancel.Token;
                Task.Run(() => run(addresses, port, token));
            }
            return true;
        }

        /// <summary>
        /// Stops the link.
        /// </summary>
        public void UnLink()
        {
            lock (m_lockObject)
            {
                m_cancel?.Cancel();
                m_cancel = null;
                m_heartbeat?.Dispose();
                m_heartbeat = null;
                m_client?.Dispose();
                m_client = null;
            }
        }

        public void Dispose()
        {
            UnLink();
        }

        async Task run(IPAddress[] addresses, int port, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                var connected = false;
                using (var client = new TcpClient())
                {
                    try
                    {
                        await client.ConnectAsync(addresses, port, token);
                        lock (m_lockObject)
                        {
                            if (token.IsCancellationRequested)
                                return;
                            m_client = client;
                            m_lastRx = DateTime.UtcNow;
                        }
                        connected = true;
                        onConnected?.Invoke();

                        var stream = client.GetStream();
                        var buffer = new byte[4096];
                        int count;
                        while ((count = await stream.ReadAsync(buffer.AsMemory(), token)) > 0)
                        {
                            m_lastRx = DateTime.UtcNow;
                            var rx = buffer.AsSpan(0, count).ToArray();
                            if (traceRx)
                                onConsole?.Invoke($"SOLNOTECTcp.rx({BitConverter.ToString(rx)})");
                            onRx?.Invoke(rx);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A link dropped by the heartbeat is no fault.
                        if (!token.IsCancellationRequested && (!connected || m_client == client))
                            onException?.Invoke("SOLNOTECTcp.run", ex);
                    }
                }

                lock (m_lockObject)
                {
                    // A link stopped by UnLink reports nothing more.
                    if (token.IsCancellationRequested)
                        break;
                    m_client = null;
                }
                if (connected)
                    onDisconnected?.Invoke();
                if (!autoReconnect)
                    break;

                try
                {
                    await Task.Delay(cReconnectDelay, token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        void heartbeat()
        {
            onHeartbeat?.Invoke();
            lock (m_lockObject)
            {
                if (m_client == null || (DateTime.UtcNow - m_lastRx).TotalSeconds < heartbeatInterval + heartbeatTimeout)
                    return;
                onConsole?.Invoke($"SOLNOTECTcp.heartbeat(timeout:{heartbeatTimeout})");
                m_client.Dispose();
                m_client = null;
            }
        }
    }
}
