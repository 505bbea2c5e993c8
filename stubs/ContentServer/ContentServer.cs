// Stand-in for the content server: serves one folder over plain HTTP on 127.0.0.1 at a free port, or a given one
// (GET of a file under the root gives 200 and its bytes, anything else 404). Every connection gets
// its own thread, so it answers even while the caller blocks in a synchronous request.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

public sealed class ContentServer : IDisposable
{
    private readonly string root;
    private readonly TcpListener listener;

    public string BaseUrl { get; }

    public ContentServer(string rootFolder, int port = 0)
    {
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootFolder)) + Path.DirectorySeparatorChar;
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        BaseUrl = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
        new Thread(Accept) { IsBackground = true, Name = "ContentServer" }.Start();
    }

    public void Dispose()
    {
        listener.Stop();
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
                return;
            }
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    private void Serve(TcpClient client)
    {
        using (client)
        {
            try
            {
                client.ReceiveTimeout = client.SendTimeout = 10000;
                NetworkStream s = client.GetStream();
                string[] request = ReadHead(s).Split("\r\n")[0].Split(' ');
                byte[] body = request.Length >= 2 && request[0] == "GET" ? Find(request[1]) : null;
                string status = body != null ? "200 OK" : "404 Not Found";
                body ??= Encoding.ASCII.GetBytes("Not Found");
                s.Write(Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Type: application/octet-stream\r\n" +
                    $"Content-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
                s.Write(body);
            }
            catch (Exception)
            {
            }
        }
    }

    private static string ReadHead(NetworkStream s)
    {
        var head = new StringBuilder();
        int b;
        while (head.Length < 65536 && (b = s.ReadByte()) >= 0)
        {
            head.Append((char)b);
            if (b == '\n' && head.Length >= 4 && head.ToString(head.Length - 4, 4) == "\r\n\r\n")
                break;
        }
        return head.ToString();
    }

    // The file under the root that the request target names, or null.
    private byte[] Find(string target)
    {
        try
        {
            int end = target.IndexOfAny(new[] { '?', '#' });
            string relative = Uri.UnescapeDataString(end >= 0 ? target.Substring(0, end) : target).TrimStart('/');
            string full = Path.GetFullPath(Path.Combine(root, relative));
            return full.StartsWith(root, StringComparison.Ordinal) && File.Exists(full) ? File.ReadAllBytes(full) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
