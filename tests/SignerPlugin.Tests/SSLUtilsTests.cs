/*
 * Checks that SSLUtils.checkForSSLSetups adds the certificate with serial SERIAL_PFX to the
 * current user's Root store. The test switches to the build output directory, calls the method,
 * reopens the store to see the result, and removes every matching certificate in finally.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace SignerPlugin.Tests
{
    public class SSLUtilsTests
    {
        private const string SERIAL_PFX = "14F4620F8DDBA6864AC072B708CCEA41";

        [Fact]
        public void CheckForSSLSetups_AddsTheCertificateToRoot()
        {
            // .NET on Linux keeps the store here; the program opens it only when it exists
            Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dotnet/corefx/cryptography/x509stores/root"));
            using X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            // Relative paths used during the call then resolve against the test's output
            // directory.
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            try
            {
                SSLUtils.checkForSSLSetups();

                // Closing and reopening makes Certificates reflect what the call added through its
                // own store handle.
                store.Close();
                store.Open(OpenFlags.ReadWrite);
                Assert.Single(store.Certificates.Find(X509FindType.FindBySerialNumber, SERIAL_PFX, false));
            }
            finally
            {
                // Runs even when the assertion fails, so a later run starts without the
                // certificate.
                store.RemoveRange(store.Certificates.Find(X509FindType.FindBySerialNumber, SERIAL_PFX, false));
            }
        }
    }
}
