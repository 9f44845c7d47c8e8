/*
 * One connection to a POP3 server for PopClient, over TCP or TLS. The constructor connects and
 * reads the server's greeting. Send writes a command and gives back the line sent, for the log;
 * Read then gives the whole answer: one line for most commands, and for LIST and UIDL without an
 * argument, RETR, TOP and CAPA (when the status is +OK) the status line with the lines after it,
 * up to the closing "." line, which is left out, dot-stuffed lines unstuffed. Lock is true while
 * an answer is due. TryRead and ReadResponseString take what the server sent unasked.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Calnodex
{
    public class PopConnection
    {
        private TcpClient client;
        private Stream stream;
        private MemoryStream pending = new MemoryStream();
        private byte[] buffer = new byte[8192];
        private bool multiLine = false;

        /// <summary>
        /// True from a Send until its answer has been read.
        /// </summary>
        public bool Lock = false;

        public PopConnection(string host, int port, bool ssl)
        {
            client = new TcpClient();
            client.Connect(host, port);
            client.ReceiveTimeout = 30000;
            stream = client.GetStream();
            if (ssl)
            {
                SslStream s = new SslStream(stream, false);
                s.AuthenticateAsClient(host);
                stream = s;
            }
            string greeting = ReadLine();
            if (!greeting.StartsWith("+OK"))
            {
                throw new IOException("POP3 server refused: " + greeting);
            }
        }

        public string Send(string command)
        {
            string c = command.Trim().ToUpperInvariant();
            string[] parts = c.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string verb = parts.Length > 0 ? parts[0] : "";
            multiLine = verb == "RETR" || verb == "TOP" || verb == "CAPA" || ((verb == "LIST" || verb == "UIDL") && parts.Length == 1);
            Lock = true;
            byte[] data = Encoding.ASCII.GetBytes(command);
            stream.Write(data, 0, data.Length);
            stream.Flush();
            return command;
        }

        public byte[] Read()
        {
            try
            {
                string status = ReadLine();
                MemoryStream ms = new MemoryStream();
                byte[] b = Encoding.ASCII.GetBytes(status + "\r\n");
                ms.Write(b, 0, b.Length);
                if (multiLine && status.StartsWith("+OK"))
                {
                    while (true)
                    {
                        byte[] line = ReadLineBytes();
                        if (line.Length == 1 && line[0] == '.')
                        {
                            break;
                        }
                        int start = line.Length > 1 && line[0] == '.' ? 1 : 0;
                        ms.Write(line, start, line.Length - start);
                        ms.WriteByte(13);
                        ms.WriteByte(10);
                    }
                }
                return ms.ToArray();
            }
            finally
            {
                Lock = false;
            }
        }

        /// <summary>
        /// Takes whatever the server has sent and nobody read, waiting up to half a second for
        /// it to start; "" when nothing came.
        /// </summary>
        public string TryRead()
        {
            StringBuilder sb = new StringBuilder();
            if (pending.Length > 0)
            {
                sb.Append(Encoding.ASCII.GetString(pending.ToArray()));
                pending.SetLength(0);
            }
            for (int i = 0; i < 50 && client.Available == 0 && sb.Length == 0; i++)
            {
                Thread.Sleep(10);
            }
            while (client.Available > 0)
            {
                int n = stream.Read(buffer, 0, buffer.Length);
                if (n <= 0)
                {
                    break;
                }
                sb.Append(Encoding.ASCII.GetString(buffer, 0, n));
            }
            return sb.ToString();
        }

        /// <summary>
        /// The next line the server sent unasked, without its line break, or "" when none is
        /// waiting.
        /// </summary>
        public string ReadResponseString()
        {
            if (pending.Length == 0 && client.Available == 0)
            {
                return "";
            }
            return ReadLine();
        }

        /// <summary>
        /// Says QUIT and closes the connection.
        /// </summary>
        public void Disposing()
        {
            try
            {
                if (client.Connected)
                {
                    Send("QUIT\r\n");
                    multiLine = false;
                    Read();
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                stream.Close();
                client.Close();
            }
        }

        private string ReadLine()
        {
            return Encoding.ASCII.GetString(ReadLineBytes());
        }

        private byte[] ReadLineBytes()
        {
            while (true)
            {
                byte[] data = pending.ToArray();
                int p = Bytes.IndexOf(data, NetData.WebLineBreak, 0);
                if (p >= 0)
                {
                    pending.SetLength(0);
                    pending.Write(data, p + 2, data.Length - p - 2);
                    return Bytes.SubBytes(data, 0, p);
                }
                int n = stream.Read(buffer, 0, buffer.Length);
                if (n <= 0)
                {
                    throw new IOException("POP3 connection closed");
                }
                pending.Write(buffer, 0, n);
            }
        }
    }
}
