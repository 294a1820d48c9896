// Stand-in for the ad service (it can't be had here): on 127.0.0.1 at a free port it serves a
// data folder. A request whose path names a file gets that file; a GET under media/ that names no
// file gets 404; any other request (tracking, campaign links) gets {"success":true}. Each request's
// method, path, query and form fields are kept for the caller to read.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Web;

public class AdServer : IDisposable
{
    public class Request
    {
        public string method;
        public string path;
        public NameValueCollection query;
        public NameValueCollection form;
    }

    private readonly string folder;
    private readonly HttpListener listener = new HttpListener();
    private readonly List<Request> requests = new List<Request>();

    /// <summary>host:port, for the engine stand-in's host map.</summary>
    public string Address { get; private set; }

    public AdServer(string dataFolder)
    {
        folder = dataFolder;
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Address = "127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        listener.Prefixes.Add("http://" + Address + "/");
        listener.Start();
        Task.Run(Serve);
    }

    public List<Request> Requests
    {
        get { lock (requests) return new List<Request>(requests); }
    }

    private async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception)
            {
                return;
            }
            Answer(context);
        }
    }

    private void Answer(HttpListenerContext context)
    {
        string path = context.Request.Url.AbsolutePath.TrimStart('/');
        string body = new StreamReader(context.Request.InputStream).ReadToEnd();
        string file = Path.Combine(folder, path);
        byte[] reply = Encoding.UTF8.GetBytes("{\"success\":true}");
        if (File.Exists(file))
        {
            reply = File.ReadAllBytes(file);
        }
        else if (context.Request.HttpMethod == "GET" && path.StartsWith("media/"))
        {
            context.Response.StatusCode = 404;
            reply = Encoding.UTF8.GetBytes("not found");
        }
        // Kept once the reply is chosen, so a caller that changes the folder after seeing the
        // request changes only later replies.
        lock (requests)
        {
            requests.Add(new Request { method = context.Request.HttpMethod, path = path, query = context.Request.QueryString, form = HttpUtility.ParseQueryString(body) });
        }
        context.Response.OutputStream.Write(reply, 0, reply.Length);
        context.Response.Close();
    }

    public void Dispose()
    {
        listener.Close();
    }
}
