/*
 * Entry point: sets up logging, reads the --nokill and --admin flags, and kills other running
 * copies of this executable unless --nokill is given. It then runs the certificate and
 * port-binding setup in SSLUtils, relaunches when started with --admin, and finally runs the
 * generic host with HttpSignListener until it stops, closing the log in every case.
 */
using System;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using System.Diagnostics;
using System.Threading.Tasks;

namespace SignerPlugin
{
    class Program
    {
        static async Task Main(string[] args)
        {
            LogUtils.setup();

            LogUtils.WriteLine("Starting listener for PRIBEVIO!!!!");
            bool isInstall = Array.Exists(args, element => element == "--install");
            bool isNoKill = Array.Exists(args, element => element == "--nokill");
            // Set before the SSL checks and the host start, both of which read it.
            HttpSignListener.isAdmin = Array.Exists(args, element => element == "--admin");
            IHostBuilder hostBuilder = new HostBuilder()
                .ConfigureServices(services =>
                 {
                     services.AddHostedService<HttpSignListener>();
                 });

            //KILL EXISTING INSTANCES OF THIS PROCESS
            if (!isNoKill)
                try
                {
                    const string EXE_FILE_NAME = "cmd.exe";
                    // The filter keeps the current process alive, and /T also ends the child
                    // processes of each matched copy.
                    string cmd_query = $"taskkill /IM {Process.GetCurrentProcess().ProcessName}.exe /T /FI \"PID ne {Environment.ProcessId}\"";
                    using Process process = new Process()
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
                    string output = process.StandardOutput.ReadToEnd().Trim();
                    LogUtils.WriteLine("Run command [{0}] ==> {1}", cmd_query, output);
                }
                catch (Exception ex)
                {
                    LogUtils.WriteLine("Kill cmd Error====>{0}", ex);
                }
            else
            {
                LogUtils.WriteLine("Skiping the killing existed process SignerPlugin");
            }
            // Runs before the host starts so the HTTPS port already has its certificate binding
            // when the listener opens that prefix.
            SSLUtils.checkForSSLSetups();


            //RESTART THIS PROCESS AS NORMAL USER IF RUNNING AS ADMIN
            if (HttpSignListener.isAdmin)
            {

                LogUtils.WriteLine("Restart SignerPlugin as normal user");
                // With an empty argument the relaunched copy does not see --admin; if the launch
                // succeeds this process exits here and never hosts the listener.
                HttpSignListener.RestartAsAdmin("");


            }

            try
            {
                LogUtils.WriteLine("Starting await listener for PRIBEVIO!!!!");
                // Returns when the console host stops, for example on Ctrl+C.
                await hostBuilder.RunConsoleAsync();//wait until closes

                LogUtils.WriteLine("Stopping listener for PRIBEVIO!!!!");
            }
            catch (Exception ex)
            {
                LogUtils.WriteLine("Await Runing Error====>{0}", ex);
            }
            finally
            {
                // Restores console output and closes the log even after an exception.
                LogUtils.finalize();
            }

        }

    }
}
