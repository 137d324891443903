using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using NLog;

namespace PhotoInsightCore.Servers
{
    /// <summary>
    /// Takes one JSON object a POST on localhost and answers with the handler's reply. A body that
    /// does not parse is answered 400 and logged.
    /// </summary>
    public abstract class JsonServer<T>
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly HttpListener listener = new HttpListener();

        protected JsonServer(int port)
        {
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public void Start()
        {
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        protected abstract object Handle(T message);

        private void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    return;
                }

                using (var response = context.Response)
                {
                    try
                    {
                        var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                        var message = JsonConvert.DeserializeObject<T>(body);
                        var reply = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(Handle(message)));
                        response.ContentType = "application/json";
                        response.OutputStream.Write(reply, 0, reply.Length);
                    }
                    catch (JsonException e)
                    {
                        Logger.Error(e, "Invalid " + typeof(T).Name);
                        response.StatusCode = 400;
                    }
                }
            }
        }
    }
}
