using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using CountStockMobile;
using CountStockMobile.Models;
using CountStockMobile.Services;
using CountStockMobile.Views;
using Microsoft.Data.Sqlite;
using Xamarin.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CountStockMobile.Tests
{
    // A phone for one test: the app in a documents folder of its own, its server set to this machine and a port
    // of the test's own; the test's thread is the main thread, and it acts as a user does. Nothing that the app
    // queues for the main thread (the Dashboard's timer among it) runs until the test runs the main thread.
    public sealed class Phone : IDisposable
    {
        /// <summary>
        /// Each phone gets its own folder, so tests never see each other's files.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "csm-" + Guid.NewGuid().ToString("N"));
        public readonly int Port = FreePort();
        public readonly List<string> Shown = new List<string>();
        /// <summary>
        /// This is taken before App replaces the context, and Dispose puts it back.
        /// </summary>
        readonly SynchronizationContext testContext = SynchronizationContext.Current;
        public App App;

        public string Documents => Folder + "/phone";

        public Phone(bool withStockList = false)
        {
            Directory.CreateDirectory(Documents);
            // The static settings point at this phone's folder before Start makes the app.
            clsSettings.strDocumentsPath = Documents;
            clsSettings.strSettingsConnectionString = "Data Source=" + Documents + "/settings.sqlite";
            clsData.CreateSettingsFile();
            clsData.WriteSettingsFile("127.0.0.1", Port);
            if (withStockList)
                StockList(Documents + "/data.sqlite");
            // Everything the screen shows during the test is collected here, in order.
            DeviceScreen.Shown += Shown.Add;
        }

        public Phone Start()
        {
            App = new App();
            App.SendStart();
            return this;
        }

        public static void StockList(string file)
        {
            // Without pooling, the stock list file is not held open after it is written.
            using (var connection = new SqliteConnection("Data Source=" + file + ";Pooling=False"))
            {
                connection.Open();
                new SqliteCommand(File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "/sample.sql"), connection).ExecuteNonQuery();
            }
        }

        // A port that nothing uses, within Settings' 1-9000.
        static int FreePort()
        {
            // The search starts at a random port in 5001-7999 so phones seldom pick the same one.
            // It tries the next port when a bind fails.
            for (int port = new Random().Next(5001, 8000); ; port++)
            {
                try
                {
                    // The port counts as free only when both a UDP and a TCP bind on it succeed.
                    new UdpClient(port).Close();
                    var listener = new TcpListener(IPAddress.Any, port);
                    listener.Start();
                    listener.Stop();
                    return port;
                }
                catch (SocketException) { }
            }
        }

        public Page Top => App.VisiblePage;

        /// <summary>
        /// Only the visible page is searched, and First throws when no element there has that
        /// StyleId.
        /// </summary>
        public T Named<T>(string name) where T : Element => (T)Top.Descendants().First(e => e.StyleId == name);

        public string Text(string name)
        {
            Element e = Named<Element>(name);
            // This gives the text of a Label or an Entry, and null for any other element.
            return (e as Label)?.Text ?? (e as Entry)?.Text;
        }

        public Phone Tab(int index)
        {
            var tabs = (TabbedPage)App.MainPage;
            // Setting CurrentPage goes through Switch, so the old tab disappears and the new one
            // appears.
            tabs.CurrentPage = tabs.Children[index];
            return this;
        }

        public void Tap(string name)
        {
            Named<Button>(name).SendClicked();
        }

        public void Type(string name, string text)
        {
            Entry entry = Named<Entry>(name);
            // Focusing first raises Unfocused on the previously focused entry, as a user's move to
            // this box would.
            entry.Focus();
            entry.Text = text;
        }

        public void Enter(string name)
        {
            Named<Entry>(name).SendCompleted();
        }

        public void Row(int index)
        {
            // The tap goes to the first ListView on the visible page.
            Top.Descendants().OfType<ListView>().First().NotifyRowTapped(index);
        }

        // Runs the main thread for a while.
        public void Pump(int milliseconds)
        {
            // Queued actions run until the time is up, with each wait for one lasting at most 10
            // ms.
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (DateTime.Now < end)
                Device.RunMainThread(10);
        }

        // Runs the main thread until the condition holds; false when it did not within the time.
        public bool WaitFor(Func<bool> condition, int seconds = 15)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            // The condition is checked before each run, so one that already holds returns at once
            // without running anything.
            while (!condition())
            {
                if (DateTime.Now > end)
                    return false;
                Device.RunMainThread(50);
            }
            return true;
        }

        // The phone is switched off: the Dashboard's timer and connection stop, and the app's static state is reset.
        public void Dispose()
        {
            DeviceScreen.Shown -= Shown.Add;
            if (App != null)
            {
                // The Dashboard is the root of the first tab's navigation page.
                var dashboard = (Dashboard)((NavigationPage)((TabbedPage)App.MainPage).Children[0]).RootPage;
                var timer = (Timer)typeof(Dashboard).GetField("tmStatusUpdate", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dashboard);
                using (var stopped = new ManualResetEvent(false))
                    if (timer.Dispose(stopped))
                        stopped.WaitOne();
            }
            clsClient.TCPclient?.Close();
            // This waits up to 5 seconds for the client to report that it is neither connected nor
            // waiting.
            SpinWait.SpinUntil(() => !clsClient.boolIsConnected && !clsClient.boolIsWaiting, 5000);
            // Whatever is still queued for the main thread runs now, with no wait between actions.
            while (Device.RunMainThread(0)) { }
            // The app's statics are put back to the values the next phone starts from.
            clsSettings.boolisAuthenticated = true;
            clsSettings.boolIsCreatingStocktake = false;
            clsSettings.siDetails = null;
            SynchronizationContext.SetSynchronizationContext(testContext);
            // Pooled connections are released so that none keeps a file open when the folder is
            // deleted.
            SqliteConnection.ClearAllPools();
            Directory.Delete(Folder, true);
        }
    }
}
