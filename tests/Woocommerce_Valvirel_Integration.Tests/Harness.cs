/*
 * Gives every test a running main window plus direct access to the shop's REST API, the SQL
 * database and shell scripts. One background STA thread with a message loop owns all forms, and
 * the test thread reaches it only through Invoke, so any read or write of a control goes through
 * OnUi. A Harness resets the data, then builds and shows the form. Click starts a job and blocks
 * until the log gains one more completion marker. Dispose closes the form but leaves the UI thread
 * running for the next test.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Woocommerce_Valvirel_Integration.Tests
{
    /// <summary>
    /// Starts Form1 on its own UI thread against fresh stand-ins, clicks its controls on that
    /// thread, waits for each job to end, and reads what reached the shop and the database.
    /// </summary>
    public class Harness : IDisposable
    {
        /// <summary>
        /// Static initialisers run in textual order, so Root must stay above Uploads, which is
        /// built from it.
        /// </summary>
        public static readonly string Root = FindRoot();
        public static readonly string Uploads = Path.Combine(Root, ".run", "ftp-2122", "wp-content", "uploads");
        /// <summary>
        /// The shop's API base URL, read from the app setting under the key USERNAME; every Shop
        /// path is appended to it.
        /// </summary>
        private static readonly string ShopUrl = ConfigurationManager.AppSettings["USERNAME"];
        public readonly Form1 Form;
        /// <summary>
        /// Created once per process, and Invoke on this control runs the form's construction on the
        /// UI thread.
        /// </summary>
        private static readonly Control Ui = StartUiThread();

        public Harness()
        {
            // Reset runs before the form exists, so whatever the form loads on start comes from
            // fresh data.
            Reset();
            Form = (Form1)Ui.Invoke(new Func<Form1>(() =>
            {
                var form = new Form1();
                form.Show();
                return form;
            }));
        }

        /// <summary>
        /// One UI thread serves every test, as Mono's Windows Forms keeps to the thread that
        /// first used it; the forms' awaits come back to it.
        /// </summary>
        private static Control StartUiThread()
        {
            // Assigned on the new thread; ready.Wait below ensures it is set before it is
            // returned.
            Control ui = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                ui = new Control();
                ui.CreateControl();
                // Reading Handle forces the window handle to be created on this thread, which
                // Invoke from other threads needs.
                IntPtr handle = ui.Handle;
                ready.Set();
                // A message loop with no main form keeps running, and IsBackground lets the
                // process exit without ending it.
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return ui;
        }

        /// <summary>A fresh database, an empty shop and an empty FTP root.</summary>
        public static void Reset() => Run("bash", Path.Combine(Root, "tests", "reset.sh"));

        private static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs from the test output folder until it finds a directory containing stubs, and
            // treats that directory as the root.
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            return dir;
        }

        public static string Run(string file, string arguments, int timeout = 120000)
        {
            // The working directory is the test output folder, where relative names such as the
            // program's exe resolve.
            var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory };
            using (var process = Process.Start(info))
            {
                // Standard output is drained asynchronously before waiting, so a child that fills
                // the pipe cannot stall while WaitForExit waits on it.
                var output = process.StandardOutput.ReadToEndAsync();
                // On timeout (two minutes by default), the child is killed and its command line is
                // reported.
                if (!process.WaitForExit(timeout))
                {
                    process.Kill();
                    throw new TimeoutException(file + " " + arguments);
                }
                return output.Result;
            }
        }

        /// <summary>
        /// Looks up a form field by name through reflection, and a wrong name makes GetField return
        /// null so the call throws. Only the field is read here; callers wrap any use of the
        /// control's properties in OnUi.
        /// </summary>
        public T Control<T>(string name) =>
            (T)typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(Form);

        /// <summary>
        /// Invoke blocks until the delegate has run on the form's thread and hands back its result.
        /// </summary>
        public T OnUi<T>(Func<T> func) => (T)Form.Invoke(func);

        public void OnUi(Action action) => Form.Invoke(action);

        public string Log => OnUi(() => Control<RichTextBox>("CommentsLog").Text);

        /// <summary>
        /// Counts the markers in the log: n markers split the text into n + 1 pieces, so two
        /// finished jobs give 3 - 1 = 2.
        /// </summary>
        private int Completed => Log.Split(new[] { "Process complete..." }, StringSplitOptions.None).Length - 1;

        /// <summary>Clicks a job's button and waits until its log says the process is complete.</summary>
        public void Click(string button)
        {
            // The count is taken before clicking, so a marker left by an earlier job cannot end
            // the wait; PerformClick can return while the job is still running.
            int before = Completed;
            OnUi(() => Control<Button>(button).PerformClick());
            WaitFor(() => Completed > before, () => button + " did not complete:\n" + Log);
        }

        public static void WaitFor(Func<bool> condition, Func<string> what, int timeout = 120000)
        {
            var watch = Stopwatch.StartNew();
            // Polls every 100 ms. The message is built only on timeout, so the log is read again
            // just for the report.
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeout)
                    throw new TimeoutException(what());
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Each call opens its own connection through the adapter, and statements that return no
        /// rows, such as inserts, leave the table empty.
        /// </summary>
        public static DataTable Sql(string query)
        {
            var table = new DataTable();
            using (var conn = new SqlConnection(ConfigurationManager.ConnectionStrings["ValvirelConnectionString"].ConnectionString))
            using (var adapter = new SqlDataAdapter(query, conn))
                adapter.Fill(table);
            return table;
        }

        /// <summary>
        /// Throws when the query returns no rows.
        /// </summary>
        public static object Scalar(string query) => Sql(query).Rows[0][0];

        public static JToken Shop(string path, string method = "GET", object body = null)
        {
            var request = (HttpWebRequest)WebRequest.Create(ShopUrl + path);
            request.Method = method;
            // The key and secret are fixed here, so changing the window's key box does not affect
            // these calls.
            request.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("ck_valvirel:cs_valvirel"));
            if (body != null)
            {
                request.ContentType = "application/json";
                byte[] data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
                using (var stream = request.GetRequestStream())
                    stream.Write(data, 0, data.Length);
            }
            // GetResponse throws a WebException for an error status, so a rejected request fails
            // the test at this call. Lists parse to a JArray and single resources to a JObject.
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
                return JToken.Parse(reader.ReadToEnd());
        }

        /// <summary>
        /// Single makes the lookup also assert that exactly one product has the SKU.
        /// </summary>
        public static JObject Product(string sku) => (JObject)Shop("products?per_page=100&sku=" + sku).Single();

        public void Dispose()
        {
            // Only the form is closed; the shared UI thread stays up for the next test.
            if (!Form.IsDisposed)
                OnUi(() => Form.Close());
        }
    }
}
