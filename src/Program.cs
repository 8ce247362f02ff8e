/*
 * Runs as a Windows tray program that puts an RFID reader, driven through a native library, behind
 * a small JSON HTTP service on the loopback address. Main points the native DLL search at the
 * "sdk" folder, loads saved settings, builds the ReaderController and starts the listener before
 * the tray icon and message loop appear. Serve's accept thread hands each request to Answer on a
 * pool thread. Answer maps method and path to one controller call and turns its result or
 * exception into a JSON reply.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace QuameTro
{
    /// <summary>
    /// P/Invoke entry points for the reader library; the DLL is only loaded on the first call, so
    /// the search directory set in Main must already be in place.
    /// </summary>
    internal static class NativeSdk
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool SetDllDirectory(string lpPathName);

        /// <summary>
        /// comAdr is passed by reference so the library can write the address back, and the
        /// returned handle is the last argument of every other reader call.
        /// </summary>
        [DllImport("ZK_RFID108.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int OpenComPort(int port, ref byte comAdr, byte baud, out int handle);

        [DllImport("ZK_RFID108.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int CloseSpecComPort(int handle);

        [DllImport("ZK_RFID108.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int GetReaderInformation(ref byte comAdr, [Out] byte[] versionInfo, out byte readerType,
            [Out] byte[] trType, out byte dmaxfre, out byte dminfre, out byte powerDbm, out byte scanTime, int handle);

        [DllImport("ZK_RFID108.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int Inventory_G2(ref byte comAdr, byte adrTid, byte lenTid, byte tidFlag,
            [Out] byte[] epcLenAndEpc, out int totalLen, out int cardNum, int handle);

        [DllImport("ZK_RFID108.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int SetPowerDbm(ref byte comAdr, byte powerDbm, int handle);
    }

    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            string sdk = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sdk");
            // A failure here is only reported; startup goes on, and reader calls may then fail to
            // find the DLL.
            if (!NativeSdk.SetDllDirectory(sdk))
                MessageBox.Show("SetDllDirectory failed for " + sdk + " (Windows error " + Marshal.GetLastWin32Error() + ")", "RFID reader helper");
            var settings = HelperSettings.Load(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuameTro", "helper-settings.json"));
            var reader = new ReaderController(settings);
            // int.Parse throws if HelperPort is absent or not an integer, which ends the program
            // before the tray icon is shown.
            var listener = Serve(reader, int.Parse(ConfigurationManager.AppSettings["HelperPort"], CultureInfo.InvariantCulture));
            var icon = new NotifyIcon { Icon = SystemIcons.Application, Text = "RFID reader helper", Visible = true };
            // Stopping the listener makes the blocked GetContext throw, which ends the accept
            // thread; hiding the icon keeps it from lingering in the tray.
            icon.ContextMenu = new ContextMenu(new[] { new MenuItem("Exit", delegate
            {
                reader.Stop();
                listener.Stop();
                icon.Visible = false;
                Application.Exit();
            }) });
            // With no form, this loop runs only for the tray icon until Application.Exit.
            Application.Run();
        }

        /// <summary>
        /// Serves the controller on 127.0.0.1. Each request runs on its own pool thread, so that a
        /// Stop gets through while another call holds the device.
        /// </summary>
        internal static HttpListener Serve(ReaderController reader, int port)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            var accept = new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch { return; } // The listener was stopped.
                    // context is declared inside the loop, so each queued delegate keeps its own
                    // request.
                    ThreadPool.QueueUserWorkItem(delegate { Answer(reader, context); });
                }
            });
            // As a background thread it does not keep the process alive after the message loop
            // ends.
            accept.IsBackground = true;
            accept.Start();
            return listener;
        }

        static void Answer(ReaderController reader, HttpListenerContext context)
        {
            var query = context.Request.QueryString;
            int status = 200;
            Dictionary<string, object> body = null;
            string error = null;
            try
            {
                // AbsolutePath excludes the query, so "POST /power?dbm=20" gives the key "POST
                // /power" with dbm read as 20; matching is exact and case-sensitive.
                switch (context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath)
                {
                    case "GET /status": body = reader.Payload(); break;
                    case "POST /start": body = reader.Start(); break;
                    case "POST /stop": body = reader.Stop(); break;
                    case "POST /detect": body = reader.Detect(); break;
                    case "POST /port": body = reader.SetPort(query["port"]); break;
                    case "POST /power":
                        // A missing or wrong number stays 0, which SetPower refuses.
                        int dbm;
                        int.TryParse(query["dbm"], NumberStyles.Integer, CultureInfo.InvariantCulture, out dbm);
                        body = reader.SetPower(dbm);
                        break;
                    default: status = 404; error = "Not found"; break;
                }
            }
            catch (ReaderException ex) { status = 400; error = ex.Message; }
            catch (Exception ex) { status = 500; error = ex.Message; }
            if (error != null) body = new Dictionary<string, object> { { "error", error } };
            try
            {
                var bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                // Lets browser pages from any origin read the reply.
                context.Response.AddHeader("Access-Control-Allow-Origin", "*");
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch { } // The caller has gone.
        }
    }
}
