// Stand-in for the Wombat ad server (sessions, ad requests, the house-ad image, click reports),
// answering on 127.0.0.1 only, in the line format WombatLib.cs parses.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace AdServer
{
    public sealed class WombatAdServer
    {
        /// <summary>The type: line of every ad answer (2 hidden, 3 house banner, 4 house banner after the network).</summary>
        public int AdType { get; set; } = 3;
        /// <summary>Answer ad requests with an error: line only.</summary>
        public bool AnswerError { get; set; }
        /// <summary>Leave the image: line out of ad answers.</summary>
        public bool OmitImage { get; set; }
        public string MarketId { get; set; } = "com.example.houseadgame";
        public string BaseUrl { get; }
        /// <summary>One "METHOD /path?query" line per request, in arrival order.</summary>
        public ConcurrentQueue<string> Requests { get; } = new ConcurrentQueue<string>();

        private static readonly byte[] Image = MakePng(300, 500);
        private HttpListener listener;
        private int lastSession;

        /// <summary>Port 0 picks a free port.</summary>
        public WombatAdServer(int port = 0)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            BaseUrl = "http://127.0.0.1:" + port;
        }

        public void Start()
        {
            listener = new HttpListener();
            listener.Prefixes.Add(BaseUrl + "/");
            listener.Start();
            HttpListener own = listener;
            new Thread(() =>
            {
                // GetContext throws once Stop closes the listener, which ends the loop.
                try { while (true) { HttpListenerContext ctx = own.GetContext(); ThreadPool.QueueUserWorkItem(_ => Handle(ctx)); } }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener?.Close();
            listener = null;
        }

        private void Handle(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            string line = req.HttpMethod + " " + req.RawUrl;
            Requests.Enqueue(line);
            Console.WriteLine("adserver: " + line);
            string text = null;
            byte[] body = null;
            switch (req.Url.AbsolutePath)
            {
                case "/session":
                    text = "session:" + Interlocked.Increment(ref lastSession) + "\n";
                    if (req.QueryString["exp"] != null)
                    {
                        text += "exp:" + ChooseFirstOptions(req.QueryString["exp"]) + "\n";
                    }
                    break;
                case "/adrequest":
                    text = AnswerError ? "error:No ad for you\n"
                        : "type:" + AdType + "\n" + (OmitImage ? "" : "image:" + BaseUrl + "/image\n")
                          + "url:" + BaseUrl + "/click\nmarketid:" + MarketId + "\n";
                    break;
                case "/image":
                    body = Image;
                    ctx.Response.ContentType = "image/png";
                    break;
                case "/click":
                    text = "ok\n";
                    break;
                default:
                    ctx.Response.StatusCode = 404;
                    text = "";
                    break;
            }
            body ??= Encoding.UTF8.GetBytes(text);
            try { ctx.Response.OutputStream.Write(body, 0, body.Length); ctx.Response.Close(); }
            catch (Exception) { } // the client went away
        }

        /// <summary>"3_1-2-.5_4-." (experiment id, its options) gives "3-1.5-4.", the first option of each.</summary>
        private static string ChooseFirstOptions(string exp)
        {
            var result = new StringBuilder();
            foreach (string experiment in exp.Split('.', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] idAndOptions = experiment.Split('_');
                string[] options = idAndOptions[1].Split('-', StringSplitOptions.RemoveEmptyEntries);
                if (options.Length > 0)
                {
                    result.Append(idAndOptions[0]).Append('-').Append(options[0]).Append('.');
                }
            }
            return result.ToString();
        }

        /// <summary>An 8-bit RGB PNG: the top half one colour, the bottom half another (the cross-faded halves).</summary>
        private static byte[] MakePng(int width, int height)
        {
            var pixels = new MemoryStream();
            using (var z = new ZLibStream(pixels, CompressionLevel.Optimal, true))
            {
                for (int y = 0; y < height; y++)
                {
                    z.WriteByte(0); // filter: none
                    byte[] rgb = y < height / 2 ? new byte[] { 40, 90, 200 } : new byte[] { 240, 160, 30 };
                    for (int x = 0; x < width; x++) z.Write(rgb);
                }
            }
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var header = new MemoryStream();
            header.Write(BigEndian(width)); header.Write(BigEndian(height));
            header.Write(new byte[] { 8, 2, 0, 0, 0 }); // depth 8, RGB, deflate, no filter choice, no interlace
            WriteChunk(png, "IHDR", header.ToArray());
            WriteChunk(png, "IDAT", pixels.ToArray());
            WriteChunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void WriteChunk(Stream png, string type, byte[] data)
        {
            byte[] typeAndData = new byte[4 + data.Length];
            Encoding.ASCII.GetBytes(type).CopyTo(typeAndData, 0);
            data.CopyTo(typeAndData, 4);
            uint crc = 0xFFFFFFFF;
            foreach (byte b in typeAndData)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            png.Write(BigEndian(data.Length));
            png.Write(typeAndData);
            png.Write(BigEndian((int)~crc));
        }

        private static byte[] BigEndian(int v) => new byte[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
    }

    public static class Program
    {
        /// <summary>dotnet run --project stubs/AdServer -- [port] [seconds]</summary>
        public static void Main(string[] args)
        {
            var server = new WombatAdServer(args.Length > 0 ? int.Parse(args[0]) : 8123);
            server.Start();
            Console.WriteLine(server.BaseUrl);
            Thread.Sleep(TimeSpan.FromSeconds(args.Length > 1 ? int.Parse(args[1]) : 3600));
            server.Stop();
        }
    }
}
