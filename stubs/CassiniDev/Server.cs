// Stands in for the CassiniDev library, which no registry serves.
// A small web server that serves static files only (no ASP.NET pages).
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;

namespace CassiniDev
{
    /// <summary>
    /// Answers HTTP requests from a folder: Start resolves the root and runs a background thread
    /// that passes each accepted socket to the thread pool, where Answer reads the request line,
    /// skips headers up to the blank line, replies and closes the connection, then raises
    /// RequestComplete with the URL. Empty connections and malformed request lines raise no event.
    /// </summary>
    public class Server
    {
        private static readonly string[] DefaultDocuments = { "default.htm", "default.html", "index.htm", "index.html" };

        private readonly int port;
        private readonly string virtualPath;
        private readonly IPAddress ipAddress;
        private readonly bool disableDirectoryListing;
        private string root;
        private TcpListener listener;

        public event EventHandler<RequestEventArgs> RequestComplete;

        /// <summary>
        /// hostName, timeout and requireAuthentication are ignored in this stub, whereas CassiniDev
        /// shuts an idle server down after the timeout and can demand Windows authentication.
        /// </summary>
        public Server(int port, string virtualPath, string physicalPath, IPAddress ipAddress, string hostName,
                      int timeout, bool requireAuthentication, bool disableDirectoryListing)
        {
            this.port = port;
            this.virtualPath = virtualPath.TrimEnd('/') + "/";
            this.ipAddress = ipAddress;
            this.disableDirectoryListing = disableDirectoryListing;
            PhysicalPath = physicalPath;
        }

        public string PhysicalPath { get; private set; }

        public string RootUrl
        {
            get { return "http://localhost:" + port + virtualPath; }
        }

        // Resolves the root folder and listens on ipAddress:port; a bad root or a port in use throws here.
        public void Start()
        {
            PhysicalPath = Path.GetFullPath(PhysicalPath);
            root = PhysicalPath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            TcpListener listening = new TcpListener(ipAddress, port);
            listening.Start();
            listener = listening;
            Thread acceptThread = new Thread(delegate()
            {
                try
                {
                    while (true)
                    {
                        Socket socket = listening.AcceptSocket();
                        ThreadPool.QueueUserWorkItem(delegate { Answer(socket); });
                    }
                }
                catch (SocketException) { }      // ShutDown stopped the listener
                catch (ObjectDisposedException) { }
            });
            acceptThread.IsBackground = true;
            acceptThread.Start();
        }

        // Frees the port; requests being answered finish on their own threads.
        public void ShutDown()
        {
            if (listener != null)
            {
                listener.Stop();
            }
        }

        private void Answer(Socket socket)
        {
            string url;
            using (NetworkStream stream = new NetworkStream(socket, true))
            {
                StreamReader reader = new StreamReader(stream, Encoding.UTF8);
                string requestLine = reader.ReadLine();
                if (string.IsNullOrEmpty(requestLine))
                {
                    return;
                }
                string header = requestLine;
                while (!string.IsNullOrEmpty(header))
                {
                    header = reader.ReadLine();
                }

                string[] parts = requestLine.Split(' ');
                if (parts.Length != 3 || !parts[2].StartsWith("HTTP/1."))
                {
                    Send(stream, 400, "Bad Request", null, null);
                    return;
                }
                url = parts[1];
                // Every method but GET gets 405 here, while CassiniDev hands POST and other
                // methods on to ASP.NET.
                if (parts[0] != "GET")
                {
                    Send(stream, 405, "Method Not Allowed", "Allow: GET\r\n", null);
                }
                else
                {
                    AnswerGet(stream, url);
                }
            }

            EventHandler<RequestEventArgs> handler = RequestComplete;
            if (handler != null)
            {
                handler(this, new RequestEventArgs(new RequestLog(url)));
            }
        }

        private void AnswerGet(Stream stream, string url)
        {
            string rawPath = url.Split('?')[0];
            string path;
            try
            {
                path = MapPath(Uri.UnescapeDataString(rawPath));
            }
            catch (Exception)
            {
                path = null;    // a path that the file system refuses
            }

            if (path != null && File.Exists(path))
            {
                SendFile(stream, path);
                return;
            }
            if (path == null || !Directory.Exists(path))
            {
                Send(stream, 404, "Not Found", null, null);
                return;
            }
            foreach (string name in DefaultDocuments)
            {
                string document = Path.Combine(path, name);
                if (File.Exists(document))
                {
                    SendFile(stream, document);
                    return;
                }
            }
            if (disableDirectoryListing)
            {
                Send(stream, 403, "Forbidden", null, null);
                return;
            }

            string folderUrl = rawPath.TrimEnd('/') + "/";
            StringBuilder html = new StringBuilder("<html><body><h1>" + HttpUtility.HtmlEncode(folderUrl) + "</h1>\r\n");
            foreach (string entry in Directory.GetFileSystemEntries(path))
            {
                string name = Path.GetFileName(entry);
                string slash = Directory.Exists(entry) ? "/" : "";
                string href = folderUrl + Uri.EscapeDataString(name) + slash;
                html.Append("<a href=\"" + HttpUtility.HtmlAttributeEncode(href) + "\">"
                            + HttpUtility.HtmlEncode(name + slash) + "</a><br>\r\n");
            }
            html.Append("</body></html>");
            Send(stream, 200, "OK", "Content-Type: text/html; charset=utf-8\r\n", Encoding.UTF8.GetBytes(html.ToString()));
        }

        // The file or folder below the virtual path that the path names inside the root, else null.
        private string MapPath(string path)
        {
            if (path + "/" == virtualPath)
            {
                path = virtualPath;
            }
            if (!path.StartsWith(virtualPath, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            string relative = path.Substring(virtualPath.Length).Replace('/', Path.DirectorySeparatorChar);
            string full = Path.GetFullPath(Path.Combine(root, relative));
            return (full + Path.DirectorySeparatorChar).StartsWith(root, StringComparison.OrdinalIgnoreCase) ? full : null;
        }

        private static void SendFile(Stream stream, string path)
        {
            Send(stream, 200, "OK", "Content-Type: " + MimeMapping.GetMimeMapping(path) + "\r\n", File.ReadAllBytes(path));
        }

        private static void Send(Stream stream, int status, string reason, string headers, byte[] body)
        {
            if (body == null)
            {
                headers = "Content-Type: text/plain\r\n" + headers;
                body = Encoding.ASCII.GetBytes(status + " " + reason);
            }
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " " + reason + "\r\n" + headers
                                                  + "Content-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
            stream.Write(head, 0, head.Length);
            stream.Write(body, 0, body.Length);
        }
    }

    public class RequestEventArgs : EventArgs
    {
        public RequestEventArgs(RequestLog requestLog)
        {
            RequestLog = requestLog;
        }

        public RequestLog RequestLog { get; private set; }
    }

    public class RequestLog
    {
        public RequestLog(string url)
        {
            Url = url;
        }

        public string Url { get; private set; }
    }
}
