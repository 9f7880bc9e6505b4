/*
 * Prepares the machine for the local HTTPS endpoint. It adds a root certificate from a .cer file
 * to the current user's Root store, appends an override line to each browser profile's
 * cert_override.txt, and imports a PFX into the local machine's personal store. It then calls
 * HttpSignListener.RunCmdRegisterSSL to bind the port. Each store is searched by SERIAL_PFX before
 * anything is added. checkForSSLSetups runs these steps in that order inside one try, so an
 * exception skips the later steps without stopping the program.
 */
using System.Security.Cryptography.X509Certificates;

namespace SignerPlugin
{
    public class SSLUtils
    {
        #region Fields
        /// <summary>
        /// Two profile roots are searched: one under roaming and one under local application data.
        /// </summary>
        private static readonly string[] FIREFOX_PROFILE_PATHS = { $"{System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData)}\\Mozilla\\Firefox\\Profiles\\", $"{System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData)}\\Mozilla\\Firefox\\Profiles\\" };

        /// <summary>
        /// validOnly is false in each Find, so an expired or untrusted copy with this serial still
        /// counts as installed.
        /// </summary>
        private const string SERIAL_PFX = "14F4620F8DDBA6864AC072B708CCEA41";
        //Mozilla/Firefox/Profiles/XXXX.default/cert_override.txt
        private const string FIREFOX_CERT_OVERRIDE = "localhost:11369\tOID.2.16.840.1.101.3.4.2.1\t2E:3D:6E:AC:F2:7E:6A:1C:94:20:12:43:1C:29:2F:FE:AB:09:51:DF:F4:C0:8C:EE:6B:D2:56:EA:7E:EC:78:1C\tU\tAAAAAAAAAAAAAAAQAAAAERT0Yg+N26aGSsBytwjM6kEwDzENMAsGA1UEAwwERlNTQw==";
        private const string FIREFOX_CERT_OVERRIDE_FILE = "cert_override.txt";
        #endregion

        #region Private methods
        private static void checkForSSLCurrentUser()
        {
            // OpenExistingOnly throws when the store does not exist; the exception reaches
            // checkForSSLSetups.
            X509Store rootStore = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            rootStore.Open(OpenFlags.OpenExistingOnly);

            X509Certificate2Collection certificates = rootStore.Certificates;

            X509Certificate2Collection foundCerts = certificates.Find(X509FindType.FindBySerialNumber, SERIAL_PFX, false);
            if (foundCerts.Count < 1)
            {
                //ADD MORE ROOT CERT DIRECTLY TO CURRENT USER: 
                if (HttpSignListener.isAdmin)
                {
                    HttpSignListener.RestartAsAdmin("");
                }
                try
                {
                    LogUtils.WriteLine("checkForSSLCurrentUser.:Need to setup SSL Cert here====>");
                    // The file path is relative to the current working directory.
                    X509Certificate2 certificate = new X509Certificate2("SYTEVIA.cer");

                    // The store was opened read-only for the search, so it is reopened read-write
                    // to add the certificate.
                    rootStore.Open(OpenFlags.ReadWrite);
                    rootStore.Add(certificate);
                    rootStore.Close();
                    LogUtils.WriteLine("checkForSSLCurrentUser.:Added Root OK====>");
                }
                catch (System.Exception ex)
                {
                    LogUtils.WriteLine("checkForSSLCurrentUser.:Added Root Error====>{0}", ex);
                }
            }
            else
            {
                LogUtils.WriteLine("checkForSSLCurrentUser.:OK====>");
                rootStore.Close();
            }
        }
        /// <summary>
        /// Same pattern as checkForSSLCurrentUser, but for the current user's personal store,
        /// importing the PFX with an exportable key.
        /// </summary>
        private static void checkForSSLMYCurrentUser()
        {
            X509Store store = new X509Store("MY", StoreLocation.CurrentUser);
            store.Open(OpenFlags.OpenExistingOnly);
            X509Certificate2Collection certificates = store.Certificates;

            X509Certificate2Collection foundCerts = certificates.Find(X509FindType.FindBySerialNumber, SERIAL_PFX, false);
            if (foundCerts.Count < 1)
            {
                if (HttpSignListener.isAdmin)
                {
                    HttpSignListener.RestartAsAdmin("");
                }
                try
                {
                    LogUtils.WriteLine("checkForSSLMYCurrentUser.:Need to setup SSL Cert here====>");
                    X509Certificate2 certificate = new X509Certificate2("SYTEVIA.pfx", "<PFX_PASSWORD>", X509KeyStorageFlags.Exportable);
                    store.Open(OpenFlags.ReadWrite);
                    store.Add(certificate);
                    store.Close();
                    LogUtils.WriteLine("checkForSSLMYCurrentUser.:Added MY OK====>");
                }
                catch (System.Exception ex)
                {
                    LogUtils.WriteLine("checkForSSLMYCurrentUser.:Added MY Error====>{0}", ex);
                }
            }
            else
            {
                LogUtils.WriteLine("checkForSSLMYCurrentUser.:OK====>");
                store.Close();
            }
        }
        private static X509Certificate2Collection GetPfxCerts()
        {
            var cert = new X509Certificate2Collection();
            // MachineKeySet and PersistKeySet keep the private key in the machine key store
            // instead of discarding it when the objects are released.
            cert.Import("SYTEVIA.pfx", "<PFX_PASSWORD>", X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);

            return cert;
        }
        private static void checkForSSLLocalMachine()
        {
            X509Store store = new X509Store("MY", StoreLocation.LocalMachine);
            store.Open(OpenFlags.OpenExistingOnly);
            X509Certificate2Collection certificates = store.Certificates;

            X509Certificate2Collection foundCerts = certificates.Find(X509FindType.FindBySerialNumber, SERIAL_PFX, false);

            if (foundCerts.Count < 1)
            {
                LogUtils.WriteLine("checkForSSLLocalMachine.:Need to setup SSL Cert here====>");
                try
                {
                    store.Open(OpenFlags.ReadWrite);
                    store.AddRange(GetPfxCerts());
                    store.Close();
                    LogUtils.WriteLine("checkForSSLLocalMachine.:Added Local MY OK====>");
                }
                catch (System.Exception ex)
                {
                    LogUtils.WriteLine("checkForSSLLocalMachine.:Added Local MY Error====>{0}", ex);
                    // Any failure to write the LocalMachine store leads to a relaunch with
                    // --admin.
                    HttpSignListener.RestartAsAdmin("--admin");
                }
            }
            else
            {
                LogUtils.WriteLine("checkForSSLLocalMachine.:OK====>");
                store.Close();
            }
        }
        private static void checkForFirefoxSSL()
        {
            //Find Firefox profile(s)
            //https://superuser.com/a/111268
            foreach (string profileDir in FIREFOX_PROFILE_PATHS)
            {
                // Tracks, for each profile root, whether any override file was found.
                bool isAddedOut = false;
                if (System.IO.Directory.Exists(profileDir))
                {
                    foreach (string f in System.IO.Directory.EnumerateFiles(profileDir, FIREFOX_CERT_OVERRIDE_FILE, System.IO.SearchOption.AllDirectories))
                    {
                        // The whole file is searched for the exact line, so repeated runs do not
                        // append it twice.
                        if (!System.IO.File.ReadAllText(f).Contains(FIREFOX_CERT_OVERRIDE))
                        {
                            LogUtils.WriteLine("checkForFirefoxSSL===================>append======>" + f);
                            System.IO.File.AppendAllLines(f, new string[] { FIREFOX_CERT_OVERRIDE });
                        }
                        else
                        {
                            LogUtils.WriteLine("checkForFirefoxSSL===================>is fine: file=" + f);
                        }
                        isAddedOut = true;
                    }
                    // When a root has no override file anywhere below it, one is created in each
                    // top-level folder under that root.
                    if (!isAddedOut)
                    {
                        foreach (string dir in System.IO.Directory.EnumerateDirectories(profileDir, "*.*", System.IO.SearchOption.TopDirectoryOnly))
                        {
                            LogUtils.WriteLine("checkForFirefoxSSL===================>CreateNew: file=" + dir);
                            System.IO.File.AppendAllLines(dir + "\\" + FIREFOX_CERT_OVERRIDE_FILE, new string[] { FIREFOX_CERT_OVERRIDE });
                        }
                    }
                }
            }
        }
        #endregion

        #region Public methods
        /// <summary>
        /// RunCmdRegisterSSL runs last because netsh can bind the port only to a certificate that
        /// is already in the LocalMachine store.
        /// </summary>
        public static void checkForSSLSetups()
        {
            //CHECK SSL EXISTING
            try
            {
                checkForSSLCurrentUser();
                checkForFirefoxSSL();
                checkForSSLLocalMachine();

                //REGISTER:
                HttpSignListener.RunCmdRegisterSSL();
            }
            catch (System.Exception ex)
            {
                LogUtils.WriteLine("checkForSSLSetups.:Error====>{0}", ex);
            }
        }

        #endregion



    }
}
