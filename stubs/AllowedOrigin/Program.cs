// Stand-in for the origin allowlist server that HttpSignListener reads from ALLOW_ORIGIN_URL:
// answers GET /u/d/allowed_origin with the origins given on the command line, joined by commas,
// and an X-Server header holding the caller's address.
// Usage: dotnet run -- PORT ORIGIN [ORIGIN ...]
using System;
using System.Net;
using System.Text;

namespace AllowedOrigin
{
    class Program
    {
        static void Main(string[] args)
        {
            string origins = string.Join(",", args[1..]);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{args[0]}/u/d/");
            listener.Start();
            Console.WriteLine("Serving [{0}] on port {1}", origins, args[0]);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                HttpListenerResponse response = context.Response;
                if (context.Request.HttpMethod != "GET" || context.Request.Url!.AbsolutePath != "/u/d/allowed_origin")
                {
                    response.StatusCode = 404;
                    response.Close();
                    continue;
                }
                byte[] buffer = Encoding.UTF8.GetBytes(origins);
                response.Headers.Add("X-Server", context.Request.RemoteEndPoint.Address.ToString());
                response.ContentLength64 = buffer.Length;
                response.OutputStream.Write(buffer, 0, buffer.Length);
                response.Close();
            }
        }
    }
}
