using System;
using System.Collections.Generic;
using Microsoft.Extensions.Hosting;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Collections.Specialized;
using System.Net.Http;

namespace SignerPlugin
{
    public class HttpSignListener : IHostedService, IDisposable
    {
        #region Property
        /// <summary>
        /// Set from the --admin argument in Program before the host starts; read here and in
        /// SSLUtils to decide whether to relaunch instead of working in place. Static, so all
        /// threads see the same value.
        /// </summary>
        public static bool isAdmin { get; set; }
        #endregion

        #region Field
        /// <summary>
        /// Compared with Win32Exception.NativeErrorCode in RestartAsAdmin to tell a declined
        /// elevation prompt apart from other launch failures.
        /// </summary>
        private const int ERROR_CANCELLED = 1223; //Error Code for Operation was canceled by the user.
        /// <summary>
        /// Loop flag for startListen, cleared by StopAsync and Dispose; the loop reads it once per
        /// received request.
        /// </summary>
        private bool isRunning;
        /// <summary>
        /// Source of the downloaded allowlist, taken from the environment when set; its body is
        /// split on commas in CustomHttpResponse.
        /// </summary>
        private readonly static string ALLOW_ORIGIN_URL = Environment.GetEnvironmentVariable("ALLOW_ORIGIN_URL") ?? "https://allowlist.example/u/d/allowed_origin";
        /// <summary>
        /// Origins accepted without any network call.
        /// </summary>
        private static readonly string[] ALLOW_ORIGINS = new string[] { "https://web.broker.example", "https://uatweb.broker.example" };
        /// <summary>
        /// Only this HTTPS port is bound to a certificate by RunCmdRegisterSSL; startListen serves
        /// both prefixes on one listener.
        /// </summary>
        public const string SERVICE_LISTEN_URI_HTTPS = "https://127.0.0.1:11369/api/";
        public const string SERVICE_LISTEN_URI = "http://127.0.0.1:11368/api/";
        /// <summary>
        /// Sent as Access-Control-Allow-Headers on every response.
        /// </summary>
        private const string ALLOW_HEADERS = "Origin, X-Requested-With, Content-Type, DXScript, ";
        /// <summary>
        /// Body of the last successful allowlist download; empty means a disallowed origin will
        /// trigger a new download.
        /// </summary>
        private static string CACHED_ALLOW_ORIGINS = string.Empty;
        /// <summary>
        /// One HttpClient shared by all request threads for the allowlist download.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();
        /// <summary>
        /// Hash searched for in the netsh output and passed as certhash when adding the port
        /// binding.
        /// </summary>
        private const string THUMBPRINT_PFX = "9376AF7020C762C1964E6B3038487FB5A59F2D31";
        private static string PUBLIC_IP = string.Empty;
        /// <summary>
        /// Last address string returned by /api/mac; a change from a previous non-empty value
        /// empties CACHED_ALLOW_ORIGINS.
        /// </summary>
        private static string CACHED_MAC = string.Empty;
        #endregion

        #region Public method
        /// <summary>
        /// Returns at once because startListen blocks in GetContext; listening runs on a pool
        /// thread with this instance as state.
        /// </summary>
        public Task StartAsync(CancellationToken cancellationToken)
        {
            LogUtils.WriteLine("StartAsync..................................");
            ThreadPool.QueueUserWorkItem(BackgroundTaskListen, this);
            LogUtils.WriteLine("StartAsync.................setVisible.................");
            ConsoleUtils.setVisible(false);
            LogUtils.WriteLine("StartAsync.................CompletedTask.................");
            return Task.CompletedTask;
        }
        public static void BackgroundTaskListen(object stateInfo)
        {
            try
            {
                LogUtils.WriteLine("BackgroundTaskListen..................................");
                HttpSignListener manager = (HttpSignListener)stateInfo;
                // An instance started with --admin does not listen: it clears the flag and
                // launches another copy with --admin, and RestartAsAdmin exits this process when
                // that launch succeeds.
                if (isAdmin)
                {
                    isAdmin = false;
                    LogUtils.WriteLine("BackgroundTaskListen..................RestartAsAdmin................");
                    RestartAsAdmin("--admin");
                    LogUtils.WriteLine("BackgroundTaskListen..................RestartAsAdmin................DONE");

                }
                else
                {
                    manager.startListen(new string[] { SERVICE_LISTEN_URI, SERVICE_LISTEN_URI_HTTPS });
                    LogUtils.WriteLine("BackgroundTaskListen..................................DONE");
                }
            }
            catch (HttpListenerException ex)
            {
                LogUtils.WriteLine("BackgroundTaskListen.:HttpListenerException Error====>{0}", ex);
                // Any failure while opening or running the listener, such as prefix registration
                // being refused, leads to an elevated relaunch.
                RestartAsAdmin("--admin");
            }
            catch (Exception ex)
            {
                LogUtils.WriteLine("BackgroundTaskListen.:Error====>{0}", ex);
                RestartAsAdmin("--admin");
            }
        }
        /// <summary>
        /// Asks netsh whether the HTTPS port has a binding that mentions THUMBPRINT_PFX; if not,
        /// deletes any binding and adds one with that hash and a fixed appid, relaunching elevated
        /// when not admin and again when the add output contains Error.
        /// </summary>
        public static void RunCmdRegisterSSL()
        {
            try
            {
                const string EXE_FILE_NAME = "cmd.exe";
                string cmd_query = "netsh http show sslcert 127.0.0.1:11369";

                Process process = new Process()
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = EXE_FILE_NAME,
                        Arguments = "/c " + cmd_query,
                        RedirectStandardOutput = true,
                        CreateNoWindow = true,
                        Verb = "runas",
                        WorkingDirectory = ".",
                    }
                };
                process.Start();
                // ReadToEnd returns only after the command closes its output, so each netsh call
                // finishes before the next one starts.
                string output = process.StandardOutput.ReadToEnd().Trim();
                LogUtils.WriteLine("RunCmdRegisterSSL.:Run command [{0}] ==> {1}", cmd_query, output);

                // The hash counts as present in either all upper case or all lower case; empty
                // output is treated as no binding.
                if (string.IsNullOrEmpty(output) || (output.IndexOf(THUMBPRINT_PFX) < 0 && output.IndexOf(THUMBPRINT_PFX.ToLower()) < 0))
                {
                    if (!isAdmin)
                    {
                        LogUtils.WriteLine("RunCmdRegisterSSL.:RestartAsAdmin");
                        // If the elevated launch succeeds this process exits here, so the delete
                        // and add below run only when elevation failed or was declined, or when
                        // already admin.
                        RestartAsAdmin();
                    }

                    // The old binding is removed first because netsh refuses to add a binding for
                    // an ipport that already has one.
                    cmd_query = "netsh http delete sslcert ipport=127.0.0.1:11369";
                    process = new Process()
                    {
                        StartInfo = new ProcessStartInfo
                        {
                            FileName = EXE_FILE_NAME,
                            Arguments = "/c " + cmd_query,
                            RedirectStandardOutput = true,
                            CreateNoWindow = true,
                            Verb = "runas",
                            WorkingDirectory = ".",
                        }
                    };
                    process.Start();
                    output = process.StandardOutput.ReadToEnd().Trim();
                    LogUtils.WriteLine("RunCmdRegisterSSL.:Run command [{0}] ==> {1}", cmd_query, output);
                    {
                        const string appId = "{df8c8073-5a4b-4810-b469-5975a9c95f55}";
                        cmd_query = $"netsh http add sslcert ipport=127.0.0.1:11369 certhash={THUMBPRINT_PFX} appid={appId}";
                        process = new Process()
                        {
                            StartInfo = new ProcessStartInfo
                            {
                                FileName = EXE_FILE_NAME,
                                Arguments = "/c " + cmd_query,
                                RedirectStandardOutput = true,
                                CreateNoWindow = true,
                                Verb = "runas",
                                WorkingDirectory = ".",
                            }
                        };
                        process.Start();
                        output = process.StandardOutput.ReadToEnd().Trim();
                        LogUtils.WriteLine("RunCmdRegisterSSL.:Run command [{0}] ==> {1}", cmd_query, output);

                        // The error check is a plain substring test on the add command's output.
                        if (!string.IsNullOrEmpty(output) && output.IndexOf("Error") >= 0)
                        {
                            RestartAsAdmin();
                        }
                    }
                }
                else
                {
                    LogUtils.WriteLine("RunCmdRegisterSSL.:SSL is fine===> {0}", output);
                }

            }
            catch (Exception ex)
            {
                LogUtils.WriteLine("RunCmdRegisterSSL cmd Error====>{0}", ex);
            }


        }
        /// <summary>
        /// Starts a new copy of the current executable, found by process name in the current
        /// directory, through the shell with the runas verb, and exits with code 1 once
        /// Process.Start returns. With args "" the new copy receives an empty quoted argument, so
        /// its isAdmin is false.
        /// </summary>
        public static void RestartAsAdmin(string args = "--admin")
        {
            ProcessStartInfo proc = new ProcessStartInfo();
            proc.UseShellExecute = true;
            proc.WorkingDirectory = Environment.CurrentDirectory;
            proc.FileName = $"{Process.GetCurrentProcess().ProcessName}.exe";
            proc.Verb = "runas";
            // Arguments starts empty, so "--admin" becomes the text "\"--admin\" " with quotes and
            // a trailing space.
            proc.Arguments += $"\"{args}\" ";

            try
            {
                Process.Start(proc);
                LogUtils.WriteLine("RestartAsAdmin.:====>{0} {1}", proc.FileName, proc.Arguments);
                Environment.Exit(1);
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // 1223 means the user declined the elevation prompt; in either case this process
                // keeps running.
                if (ex.NativeErrorCode == ERROR_CANCELLED)
                {
                    LogUtils.WriteLine("RestartAsAdmin.:==>Why you no select Yes?=========================={0} {1}", proc.FileName, proc.Arguments);
                }
                else
                {
                    LogUtils.WriteLine("RestartAsAdmin.:=========================={0} {1} Ex:{2}", proc.FileName, proc.Arguments, ex);
                }
            }
            catch (Exception ex)
            {
                LogUtils.WriteLine("This application requires elevated credentials in order to operate correctly! {0}", ex);
            }
        }

        /// <summary>
        /// Only clears the flag; the listener keeps running until it has received one more request.
        /// </summary>
        public Task StopAsync(CancellationToken cancellationToken)
        {
            isRunning = false;
            LogUtils.WriteLine("StopAsync..................................");
            return Task.CompletedTask;
        }
        public void Dispose()
        {
            isRunning = false;
            LogUtils.WriteLine("Dispose..................................");
        }
        #endregion

        #region Private method
        /// <summary>
        /// Blocks the calling thread until isRunning is false; needs at least one prefix and
        /// returns without listening when HttpListener is unsupported.
        /// </summary>
        public void startListen(string[] prefixes)
        {
            if (!HttpListener.IsSupported)
            {
                LogUtils.WriteLine("Windows XP SP2 or Server 2003 is required to use the HttpListener class.");
                return;
            }
            // URI prefixes are required,
            // for example "http://contoso.com:8080/index/".
            if (prefixes == null || prefixes.Length == 0)
                throw new ArgumentException("prefixes");

            // Create a listener.
            HttpListener listener = new HttpListener();
            // Add the prefixes.
            foreach (string s in prefixes)
            {
                listener.Prefixes.Add(s);
            }
            listener.Start();
            isRunning = true;
            LogUtils.WriteLine("Listening...");
            // Note: The GetContext method blocks while waiting for a request. 
            while (isRunning)
            {
                // Each context is processed on its own pool thread so a slow sign or verify call
                // does not hold up the accept loop.
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(BackgroundTask, context);
            }
            LogUtils.WriteLine("Server stopped ====>");
            listener.Stop();
        }
        /// <summary>
        /// Routes a request by path prefix, builds the error number and text, and writes them as
        /// one JSON response; ErrNo stays -1 for routes that set no number.
        /// </summary>
        private static void BackgroundTask(object stateInfo)
        {
            try
            {
                int ErrNo = -1;
                HttpListenerContext context = (HttpListenerContext)stateInfo;
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;
                // Result blocks this pool thread until the origin check, including a possible
                // download, has finished; it also sets the CORS headers, which must be in place
                // before the body is written.
                bool isAllowedOrigin = CustomHttpResponse(response, request.Headers["Origin"]).Result;

                // Construct a response. 
                string responseString = "404";
                string pathAndQuery = request.Url.PathAndQuery; // contains the query string.
                // IndexOf == 0 means the path and query begin with this text, so "/api/list?x=1"
                // or "/api/listing" also match; this route answers any HTTP method.
                if (pathAndQuery.IndexOf("/api/list") == 0)
                {
                    List<CertInfo> certificates = CertUtils.GetList();
                    ErrNo = 0;
                    responseString = JsonConvert.SerializeObject(certificates);
                }
                else if (pathAndQuery.IndexOf("/api/sign") == 0 && request.HttpMethod == "POST")
                {
                    // The body is parsed before the origin check, so malformed JSON throws into
                    // the catch and aborts the connection even for a disallowed origin.
                    JObject json = readJSONBody(request);
                    if (!isAllowedOrigin)
                    {
                        responseString = $"Unallowed Origin: {request.Headers["Origin"]}";
                    }
                    else if (string.IsNullOrEmpty((string)json["x"])
                        || string.IsNullOrEmpty((string)json["s"]))
                    {
                        responseString = "Not enough input x s";
                        ErrNo = 1;
                    }
                    else
                    {
                        // A missing or unparsable "r" leaves isPinCache false; "p" is passed as
                        // given and may be null.
                        bool.TryParse((string)json["r"], out bool isPinCache);
                        responseString = CertUtils.SignXML((string)json["x"], (string)json["s"],
                            (string)json["p"], isPinCache);
                        // ErrNo becomes 2 when "SignError" occurs after the first character, 0
                        // when "Signature" does, otherwise 3; a match at index 0 counts as not
                        // found.
                        if (responseString.IndexOf("SignError") > 0)
                        {
                            ErrNo = 2;
                        }
                        else
                        {
                            ErrNo = responseString.IndexOf("Signature") > 0 ? 0 : 3;
                        }
                    }
                }
                else if (pathAndQuery.IndexOf("/api/verify") == 0 && request.HttpMethod == "POST")
                {
                    JObject json = readJSONBody(request);
                    if (string.IsNullOrEmpty((string)json["x"]))
                    {
                        responseString = "Not enough input x";
                        ErrNo = 1;
                    }
                    else
                    {
                        (int, string) result = CertUtils.VerifyXML((string)json["x"], (string)json["s"]);
                        ErrNo = result.Item1;
                        responseString = result.Item2;

                    }
                }
                else if (pathAndQuery.IndexOf("/api/mac") == 0)
                {
                    // Keeps adapters that are up and not loopback.
                    var macAddresses = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(
                      nic => nic.OperationalStatus == OperationalStatus.Up
                          && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback
                          && (nic.GetIPProperties() != null))
                    .Select(nic => {
                        string mac = string.Empty;
                        try
                        {
                            // Each address is followed by ';'; an adapter whose address cannot be
                            // read contributes "ERROR" without a separator.
                            mac += nic.GetPhysicalAddress().ToString();
                            mac += ";";
                        }
                        catch (Exception ex)
                        {
                            LogUtils.WriteLine("GetPhysicalAddress===> {0} {1}", mac, ex);
                            mac += "ERROR";
                        }

                        return mac;
                    }
                )
                    .ToList();


                    ErrNo = 0;
                    responseString = "";
                    foreach (string mac in macAddresses)
                    {
                        responseString += mac;
                    }
                    // Drops the last character, e.g. "AABBCCDDEEFF;001122334455;" becomes
                    // "AABBCCDDEEFF;001122334455"; a single character is left as it is.
                    if (responseString.Length > 1)
                    {
                        responseString = responseString.Remove(responseString.Length - 1);
                    }
                    LogUtils.WriteLine("BackgroundTask===> MAC ====>method={1} query={2} {0} ", responseString, request.HttpMethod, pathAndQuery);
                    // Only a change after an earlier report empties the allowlist cache; the first
                    // report just stores the value.
                    if (!string.IsNullOrEmpty(CACHED_MAC) && CACHED_MAC != responseString)
                    {
                        CACHED_ALLOW_ORIGINS = string.Empty;
                    }
                    CACHED_MAC = responseString;

                }
                else
                {
                    responseString = $"Unsupport HttpUrl or HttpMethod: {request.HttpMethod} ==> Url: {request.Url.PathAndQuery}";
                }

                // Every route, including unsupported ones, is answered as Output(ErrNo, text)
                // serialized to JSON and encoded as UTF-8.
                Output output = new Output(ErrNo, responseString);
                // Construct a response. 
                byte[] buffer = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(output));
                // Get a response stream and write the response to it.
                // You must close the output stream.
                response.ContentLength64 = buffer.Length;
                response.ContentEncoding = Encoding.UTF8;
                Stream outputStream = response.OutputStream;
                outputStream.Write(buffer, 0, buffer.Length);
                // Closing the output stream sends the response; ContentLength64 was set first so
                // the body length matches the header.
                outputStream.Close();

            }
            catch (Exception e)
            {
                // Any exception aborts the connection, so the client gets no body.
                LogUtils.WriteLine("BackgroundTask===> {0} {1}", stateInfo, e);
                ((HttpListenerContext)stateInfo).Response.Abort();
            }

        }
        /// <summary>
        /// Joins every key and value as "k=v; ", e.g. keys a=1 and b=2 give "a=1; b=2; " with a
        /// trailing separator.
        /// </summary>
        public static string PrintKeysAndValues(NameValueCollection myCol)
        {
            // Get the keys in the NameValueCollection.
            StringBuilder allDataRaw = new StringBuilder();
            foreach (string k in myCol.AllKeys)
            {
                allDataRaw.Append(k).Append("=").Append(myCol[k]).Append("; ");
            }
            return allDataRaw.ToString();
        }
        /// <summary>
        /// Reads the whole body with the request's declared encoding and parses it as a JSON
        /// object; an empty body or a non-object value makes JObject.Parse throw.
        /// </summary>
        private static JObject readJSONBody(HttpListenerRequest request)
        {
            Stream body = request.InputStream;
            Encoding encoding = request.ContentEncoding;
            StreamReader reader = new StreamReader(body, encoding);
            JObject json = JObject.Parse(reader.ReadToEnd());
            body.Close();
            reader.Close();
            return json;
        }
        /// <summary>
        /// A missing or empty Origin counts as allowed; otherwise the fixed list is tried first,
        /// then the downloaded list. A failed download leaves the cache empty, so the next
        /// disallowed request tries again.
        /// </summary>
        private static async Task<bool> CustomHttpResponse(HttpListenerResponse response, string origin)
        {
            LogUtils.WriteLine($"======= Origin {origin}");
            response.ContentType = "text/plain; charset=utf-8";
            bool isAllowed = string.IsNullOrEmpty(origin) || CheckOriginForOrigin(response, origin, ALLOW_ORIGINS);
            if (!isAllowed)
            {
                if (string.IsNullOrEmpty(CACHED_ALLOW_ORIGINS))
                {
                    try
                    {
                        HttpResponseMessage responseOrigin = await client.GetAsync(ALLOW_ORIGIN_URL);
                        responseOrigin.EnsureSuccessStatusCode();
                        // Entries are split on commas without trimming, so they must match the
                        // Origin header exactly, spaces included.
                        CACHED_ALLOW_ORIGINS = await responseOrigin.Content.ReadAsStringAsync();
                        if (responseOrigin.Headers.TryGetValues("X-Server", out IEnumerable<string>? val))
                        {
                            PUBLIC_IP = val.First();
                        }
                    }
                    catch (Exception ex)
                    {
                        LogUtils.WriteLine($"CACHED_ALLOW_ORIGINS===> {ex}");
                    }

                }
                if (!string.IsNullOrEmpty(CACHED_ALLOW_ORIGINS))
                {
                    isAllowed = CheckOriginForOrigin(response, origin, CACHED_ALLOW_ORIGINS.Split(','));
                }
            }

            // These headers are added whatever the outcome; Access-Control-Allow-Origin is added
            // only by CheckOriginForOrigin on a match.
            response.Headers.Add("Access-Control-Allow-Methods", "POST, GET, OPTIONS");
            response.Headers.Add("Access-Control-Allow-Headers", ALLOW_HEADERS);
            return isAllowed;
        }
        /// <summary>
        /// Uses an exact, case-sensitive comparison; on the first match it echoes the origin in
        /// Access-Control-Allow-Origin and stops searching.
        /// </summary>
        private static bool CheckOriginForOrigin(HttpListenerResponse response, string origin, string[] allowedOrigins)
        {
            LogUtils.WriteLine($"======= Origin {origin}");
            bool isFound = false;
            foreach (string allowOrigin in allowedOrigins)
            {
                LogUtils.WriteLine($"======= Origin {origin} ===== list element {allowOrigin}");
                if (origin.Equals(allowOrigin))
                {
                    response.Headers.Add("Access-Control-Allow-Origin", origin);
                    isFound = true;
                    LogUtils.WriteLine(string.Format("CustomHttpResponse.:Found [{0}] in [{1}]", allowOrigin, origin));
                    break;
                }
                else
                {
                    LogUtils.WriteLine(string.Format("CustomHttpResponse.:Cannot find [{0}] in [{1}]", allowOrigin, origin));
                }
            }

            return isFound;
        }
        #endregion
    }
}
