// Stand-in for the site's server and the zensario plugin's PHP side, on 127.0.0.1: serves www/ and, from a data folder
// it makes, what its endpoints write. The tile renderer is not rebuilt: CreateTile.php copies the source image as the
// tile and writes the posted text beside it. FBUpload.php does not reach Facebook: it logs the share.
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;

namespace System.Html
{
    public sealed class SiteServer
    {
        private const string Plugin = "/wp-content/plugins/zensario/";
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _www = Path.Combine(AppContext.BaseDirectory, "www");
        public readonly string DataFolder = Directory.CreateTempSubdirectory("urten").FullName;
        public readonly string Url;

        public SiteServer()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop() { _listener.Close(); }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext c;
                try { c = _listener.GetContext(); }
                catch (Exception) { return; }
                HttpListenerRequest req = c.Request;
                NameValueCollection form = HttpUtility.ParseQueryString(new StreamReader(req.InputStream).ReadToEnd());
                string path = req.Url.AbsolutePath.Replace(Plugin, "/");
                string tiles = Path.Combine(DataFolder, "images", "tiles");
                string file;
                byte[] reply = null;
                switch (path)
                {
                    case "/images/CreateTile.php":
                        if (form["title"] == null || form["file"] == null) break;
                        Directory.CreateDirectory(tiles);
                        File.Copy(Path.Combine(_www, "wp-content/plugins/zensario/images", form["source"]), Path.Combine(tiles, form["file"]), true);
                        File.WriteAllText(Path.Combine(tiles, form["file"] + ".txt"), form["caption"] + "\r\n" + form["title"] + "\r\n" + form["text"] + form["text2"]);
                        reply = Encoding.UTF8.GetBytes(form["file"]);
                        break;
                    case "/sendmail.php":
                        if (form["to"] == null) break;
                        Directory.CreateDirectory(Path.Combine(DataFolder, "outbox"));
                        File.WriteAllText(Path.Combine(DataFolder, "outbox", DateTime.Now.Ticks + ".eml"),
                            "To: " + form["to"] + "\r\nFrom: " + form["from"] + "\r\nSubject: " + form["subject"] + "\r\n\r\n" + form["content"]);
                        reply = Encoding.UTF8.GetBytes("sent");
                        break;
                    case "/counter.php":
                        file = Path.Combine(DataFolder, "count-" + req.QueryString["type"]);
                        int n = File.Exists(file) ? int.Parse(File.ReadAllText(file)) : 0;
                        if (req.HttpMethod == "POST") File.WriteAllText(file, (++n).ToString());
                        reply = Encoding.UTF8.GetBytes(n.ToString());
                        break;
                    case "/FBUpload.php":
                        bool ok = File.Exists(Path.Combine(tiles, req.QueryString["imgFile"]));
                        if (ok) File.AppendAllText(Path.Combine(DataFolder, "facebook.log"), req.QueryString["imgFile"] + "\n");
                        reply = Encoding.UTF8.GetBytes("<script>window.opener.ZensaRio.UrTenGame.FbShareDone(" + (ok ? "true" : "false") + ");</script>");
                        break;
                    default:
                        file = Path.Combine(DataFolder, path.TrimStart('/'));
                        if (!File.Exists(file)) file = Path.Combine(_www, path == "/" ? "index.html" : req.Url.AbsolutePath.TrimStart('/'));
                        if (File.Exists(file)) reply = File.ReadAllBytes(file);
                        break;
                }
                c.Response.KeepAlive = false;
                c.Response.StatusCode = reply != null ? 200 : path.EndsWith(".php") ? 400 : 404;
                c.Response.Close(reply ?? new byte[0], true);
            }
        }
    }
}
