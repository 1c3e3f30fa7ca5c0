/*
 * Serves one SMTP client at a time on a background thread, listening on a loopback port the system
 * picks. It greets, answers every command with 250, and after DATA collects lines up to a lone '.'
 * as one message. Tests read Port to point the service at it and Messages to see what arrived.
 * Dispose stops the listener, which ends the thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace MeridianMailService.Tests
{
    // A loopback SMTP server for the tests: answers each command and keeps the DATA of each message.
    sealed class SmtpSink : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, and Port reads it back after Start.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly List<string> messages = new List<string>();

        public SmtpSink()
        {
            listener.Start();
            // The thread is a background thread, so a blocked accept never keeps the test process
            // alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public List<string> Messages
        {
            // Returns a copy made under the lock, because Serve appends from its own thread while
            // tests enumerate the list.
            get { lock (messages) return new List<string>(messages); }
        }

        private void Serve()
        {
            while (true)
            {
                TcpClient client;
                // After Stop the blocked accept throws, and returning here is how the thread ends.
                try { client = listener.AcceptTcpClient(); }
                catch (Exception) { return; }

                using (client)
                {
                    try
                    {
                        var reader = new StreamReader(client.GetStream(), Encoding.ASCII);
                        var writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
                        writer.WriteLine("220 sink");
                        string line;
                        while ((line = reader.ReadLine()) != null && !line.Equals("QUIT", StringComparison.OrdinalIgnoreCase))
                        {
                            if (!line.Equals("DATA", StringComparison.OrdinalIgnoreCase))
                            {
                                // Every command other than DATA and QUIT, EHLO and MAIL FROM
                                // included, gets the same 250 reply.
                                writer.WriteLine("250 ok");
                                continue;
                            }
                            writer.WriteLine("354 end with .");
                            var data = new StringBuilder();
                            while ((line = reader.ReadLine()) != null && line != ".")
                            {
                                // Lines are kept exactly as received, so a leading dot doubled by
                                // the client stays doubled.
                                data.AppendLine(line);
                            }
                            lock (messages) messages.Add(data.ToString());
                            writer.WriteLine("250 queued");
                        }
                        writer.WriteLine("221 bye");
                    }
                    catch (IOException) { }
                }
            }
        }

        public void Dispose() => listener.Stop();
    }
}
