// Stand-in for the update server that WeltaTra's Updater asks (it can't be had). A small HTTP
// server on 127.0.0.1 that WeltaTra reaches as its proxy (update.config: UseProxy true,
// ProxyServer 127.0.0.1, ProxyPort <port>), so the updater's own URLs come here unchanged:
//   .../version?channel=<channel>       the version XML of that channel
//   .../updates/<application>.xml       the version XML of the "test" channel
//   /files/<path>                       an update zip from the folder
// The version XML, <Version><Update From To [Min] Path/>...</Version>, lists the zips of
// <folder>/<channel>/ (or of <folder> when there is no such subfolder) named
// <From>-<To>.zip or <From>-<To>-<Min>.zip, e.g. 4.1.2-4.2.zip.
// Usage: UpdateServer.exe <port> <folder>
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml.Linq;

namespace UpdateServer
{
    public static class Program
    {
        private static string _folder;
        private static Uri _baseUri;

        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: UpdateServer.exe <port> <folder>");
                Environment.Exit(1);
            }
            var port = int.Parse(args[0]);
            _folder = Path.GetFullPath(args[1]);
            _baseUri = new Uri($"http://127.0.0.1:{port}/");
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine($"Update server stand-in on {_baseUri} serving {_folder}");
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() =>
                {
                    try
                    {
                        Serve(client);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Request failed: " + e.Message);
                    }
                }) { IsBackground = true }.Start();
            }
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.ASCII);
                var requestLine = reader.ReadLine();
                while (!string.IsNullOrEmpty(reader.ReadLine()))
                {
                }
                if (requestLine == null)
                    return;

                var uri = new Uri(_baseUri, requestLine.Split(' ')[1]);
                var file = uri.AbsolutePath.StartsWith("/files/") ? FileInFolder(uri.AbsolutePath.Substring("/files/".Length)) : null;
                var status = "200 OK";
                var contentType = "text/xml; charset=utf-8";
                byte[] body;
                if (uri.AbsolutePath.EndsWith("/version"))
                    body = Encoding.UTF8.GetBytes(VersionXml(HttpUtility.ParseQueryString(uri.Query)["channel"]));
                else if (uri.AbsolutePath.StartsWith("/updates/") && uri.AbsolutePath.EndsWith(".xml"))
                    body = Encoding.UTF8.GetBytes(VersionXml("test"));
                else if (file != null)
                {
                    contentType = "application/zip";
                    body = File.ReadAllBytes(file);
                }
                else
                {
                    status = "404 Not Found";
                    body = new byte[0];
                }

                Console.WriteLine($"{requestLine} -> {status}, {body.Length} bytes");
                var head = Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Type: {contentType}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
                stream.Write(head, 0, head.Length);
                stream.Write(body, 0, body.Length);
            }
        }

        private static string FileInFolder(string relativePath)
        {
            var file = Path.GetFullPath(Path.Combine(_folder, Uri.UnescapeDataString(relativePath)));
            return file.StartsWith(_folder + Path.DirectorySeparatorChar) && File.Exists(file) ? file : null;
        }

        private static string VersionXml(string channel)
        {
            var channelFolder = string.IsNullOrEmpty(channel) ? _folder : Path.Combine(_folder, channel);
            if (!Directory.Exists(channelFolder))
                channelFolder = _folder;

            var updates = Directory.GetFiles(channelFolder, "*.zip")
                .Select(file => new { File = file, Parts = Path.GetFileNameWithoutExtension(file).Split('-') })
                .Where(c => (c.Parts.Length == 2 || c.Parts.Length == 3) && c.Parts.All(part => Version.TryParse(part, out _)))
                .Select(c => new XElement("Update",
                    new XAttribute("From", c.Parts[0]),
                    new XAttribute("To", c.Parts[1]),
                    c.Parts.Length == 3 ? new XAttribute("Min", c.Parts[2]) : null,
                    new XAttribute("Path", new Uri(_baseUri, "files/" + c.File.Substring(_folder.Length + 1).Replace('\\', '/')))));
            return new XElement("Version", updates).ToString();
        }
    }
}
