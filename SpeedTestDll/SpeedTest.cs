using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SpeedTestDll
{
    /// <summary>
    /// A speed-test server: every byte a TCP client sends is echoed back until the client closes,
    /// so the client can time the round trip. Each finished connection writes one line (client,
    /// bytes, milliseconds) to the debug file, "NAME.PORT.log" in the temp folder.
    /// </summary>
    public class SpeedTest
    {
        private int port;
        private string name;
        private string debugPath;
        private StreamWriter debugFile;
        private TcpListener listener;
        // Guards the open connections, the served count and the debug file.
        private List<TcpClient> open = new List<TcpClient>();
        private long served;
        private long bytes;
        private volatile bool shuttingDown;

        public SpeedTest(int port, string name)
        {
            this.port = port;
            this.name = name;
            debugPath = Path.Combine(Path.GetTempPath(), name + "." + port + ".log");
        }

        /// <summary>
        /// Listens on the port (all addresses) and returns; each connection is served on a
        /// background thread.
        /// </summary>
        public void Start()
        {
            listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            debugFile = new StreamWriter(new FileStream(debugPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
            new Thread(Accept) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Stops listening and closes the open connections.
        /// </summary>
        public void Stop()
        {
            shuttingDown = true;
            if (listener != null)
                listener.Stop();
            lock (open)
            {
                foreach (TcpClient client in open)
                    client.Close();
            }
        }

        public bool GetShuttingDown()
        {
            return shuttingDown;
        }

        public void PrintState()
        {
            lock (open)
            {
                Console.WriteLine(name + " on port " + port + ": " + (shuttingDown ? "shutting down" : listener != null ? "running" : "not started"));
                Console.WriteLine("connections served: " + served + ", open: " + open.Count + ", bytes: " + Interlocked.Read(ref bytes));
            }
        }

        public void PrintConfig()
        {
            Console.WriteLine(name);
            Console.WriteLine("port: " + port);
            Console.WriteLine("debug file: " + debugPath);
        }

        public void CloseDebugFile()
        {
            lock (open)
            {
                if (debugFile != null)
                    debugFile.Close();
                debugFile = null;
            }
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return; // Stop closed the listener
                }
                lock (open)
                {
                    if (shuttingDown)
                    {
                        client.Close();
                        return;
                    }
                    open.Add(client);
                }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            string who = "?";
            Stopwatch watch = Stopwatch.StartNew();
            long count = 0;
            try
            {
                who = client.Client.RemoteEndPoint.ToString(); // throws once the client has reset
                NetworkStream stream = client.GetStream();
                byte[] buffer = new byte[65536];
                int n;
                while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    stream.Write(buffer, 0, n);
                    count += n;
                    Interlocked.Add(ref bytes, n);
                }
            }
            catch (Exception)
            {
                // the client went away, or Stop closed the connection
            }
            // Counted and logged before the close, so a client that sees the close sees the count.
            lock (open)
            {
                open.Remove(client);
                served++;
                if (debugFile != null)
                    debugFile.WriteLine(who + " " + count + " bytes " + watch.ElapsedMilliseconds + " ms");
            }
            client.Close();
        }
    }
}
