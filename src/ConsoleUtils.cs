/*
 * Hides or shows this process's console window through Win32 calls. Hiding first writes the window
 * handle as a 64-bit integer to app.handle in the roaming application data folder.
 * GetHandleFromFile reads it back, so the handle outlives the call that hid the window.
 */
#nullable enable
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace SignerPlugin
{
    public class ConsoleUtils
    {
        private static readonly string ENV_APPDATA = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        private static readonly string HANDLE_FILENAME = ENV_APPDATA + "/app.handle";

        /// <summary>
        /// Win32 ShowWindow commands: 0 hides the window, 5 shows it in its current size and
        /// position.
        /// </summary>
        const int SW_HIDE = 0;
        const int SW_SHOW = 5;
        [DllImport("kernel32.dll", EntryPoint = "GetConsoleWindow")]
        static extern IntPtr GetConsoleWindow();
        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// Returns ShowWindow's result, which tells whether the window was visible before the call,
        /// not whether the change worked. The handle is saved before hiding, so a failed file write
        /// is logged, returns false and leaves the window shown.
        /// </summary>
        public static bool setVisible(bool showOrHide)
        {
            try
            {
                var handle = GetConsoleWindow();
                if (!showOrHide)
                {
                    SaveHandleToFile(handle);
                }
                return ShowWindow(handle, showOrHide ? SW_SHOW : SW_HIDE);
            }
            catch (Exception e)
            {
                LogUtils.WriteLine("setVisibleError.:{0}", e);
                return false;
            }
        }

        /// <summary>
        /// FileMode.Create overwrites any earlier handle, leaving a file of exactly eight bytes.
        /// </summary>
        private static void SaveHandleToFile(IntPtr handle)
        {
            using (FileStream stream = new FileStream(HANDLE_FILENAME, FileMode.Create))
            {
                using (BinaryWriter writer = new BinaryWriter(stream))
                {
                    writer.Write((Int64)handle);
                    writer.Close();
                }
                stream.Close();
            }
        }

        /// <summary>
        /// Reads the first eight bytes as the handle; a missing file or one shorter than eight
        /// bytes throws to the caller, because nothing here catches it.
        /// </summary>
        public static IntPtr GetHandleFromFile()
        {
            IntPtr handle = IntPtr.Zero;
            using (FileStream stream = new FileStream(HANDLE_FILENAME, FileMode.Open, FileAccess.Read))
            {
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    handle = (IntPtr)reader.ReadInt64();
                    reader.Close();
                }
                stream.Close();
            }
            return handle;
        }
    }
}
