// Stand-in for the bug-report relay server: a loopback HTTP endpoint that stores each posted report and answers with its number.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace BugReportRelay
{
    // POST (any path): the body is stored; 201 {"number":N,"url":"<Url base>/reports/N"}.
    // GET /reports/N: 200 with the stored body. Anything else: 404 {"error":...}.
    public sealed class Relay
    {
        private const int MaxBody = 4 * 1024 * 1024;
        private readonly TcpListener _listener;
        private readonly Thread _acceptor;
        private readonly List<string> _reports = new List<string>();
        private volatile bool _stopped;

        private Relay(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _acceptor = new Thread(Accept) { IsBackground = true, Name = "BugReportRelay" };
            _acceptor.Start();
        }

        public int Port { get; }

        // The address to put in the plug-in's RelayUrl setting.
        public string Url => "http://127.0.0.1:" + Port + "/report";

        // The stored bodies, in the order they arrived; report N is Reports[N - 1].
        public IReadOnlyList<string> Reports
        {
            get { lock (_reports) return _reports.ToArray(); }
        }

        // Port 0 picks any free port.
        public static Relay Start(int port) => new Relay(port);

        public void Stop()
        {
            _stopped = true;
            _listener.Stop();
            _acceptor.Join(2000);
        }

        private void Accept()
        {
            while (!_stopped)
            {
                TcpClient client;
                try { client = _listener.AcceptTcpClient(); }
                catch (SocketException) { return; }
                catch (ObjectDisposedException) { return; }
                // One request per connection, answered in turn.
                try { using (client) Handle(client.GetStream()); }
                catch (IOException) { }
                catch (SocketException) { }
            }
        }

        private void Handle(NetworkStream stream)
        {
            stream.ReadTimeout = 10000;
            string request = ReadLine(stream);
            if (request == null) return;
            int length = 0;
            string line;
            while (!string.IsNullOrEmpty(line = ReadLine(stream)))
            {
                int colon = line.IndexOf(':');
                if (colon > 0 && line.Substring(0, colon).Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                    int.TryParse(line.Substring(colon + 1).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out length);
            }
            string[] parts = request.Split(' ');
            string method = parts[0], path = parts.Length > 1 ? parts[1] : "/";
            if (length < 0 || length > MaxBody)
            {
                Answer(stream, 413, "{\"error\":\"Report too large.\"}");
                return;
            }
            byte[] body = new byte[length];
            for (int read = 0; read < length;)
            {
                int got = stream.Read(body, read, length - read);
                if (got <= 0) return;
                read += got;
            }

            if (method == "POST")
            {
                int number;
                lock (_reports)
                {
                    _reports.Add(Encoding.UTF8.GetString(body));
                    number = _reports.Count;
                }
                Answer(stream, 201, JsonSerializer.Serialize(new Dictionary<string, object>
                {
                    ["number"] = number,
                    ["url"] = "http://127.0.0.1:" + Port + "/reports/" + number,
                }));
                return;
            }
            if (method == "GET" && path.StartsWith("/reports/", StringComparison.Ordinal) &&
                int.TryParse(path.Substring(9), NumberStyles.None, CultureInfo.InvariantCulture, out int asked))
            {
                string stored = null;
                lock (_reports) if (asked >= 1 && asked <= _reports.Count) stored = _reports[asked - 1];
                if (stored != null) { Answer(stream, 200, stored); return; }
            }
            Answer(stream, 404, "{\"error\":\"Not found.\"}");
        }

        // Reads one CRLF-ended header line as ASCII; null when the connection closes first.
        private static string ReadLine(NetworkStream stream)
        {
            var line = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) >= 0)
            {
                if (b == '\n') return line.ToString().TrimEnd('\r');
                if (line.Length > 8192) return null;
                line.Append((char)b);
            }
            return line.Length > 0 ? line.ToString() : null;
        }

        private static void Answer(NetworkStream stream, int status, string json)
        {
            byte[] body = Encoding.UTF8.GetBytes(json);
            string reason = status == 200 ? "OK" : status == 201 ? "Created" : status == 404 ? "Not Found" : "Payload Too Large";
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " " + reason + "\r\nContent-Type: application/json; charset=utf-8\r\n" +
                "Content-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
            stream.Write(head, 0, head.Length);
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }
    }
}
