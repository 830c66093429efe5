/*
 * Runs the app against a server on this machine, either a CountStockServer on the phone's port or
 * a bare socket the test answers by hand, and checks what the screens, the documents folder and
 * the server's inbox show afterwards. The helpers below start the phone, accept its connection,
 * read until a message arrives, and build the 1024-byte header that comes before a stock list.
 * Each test works through a Phone in a using block, so the connection and timer stop and the
 * static settings are reset before the next test. The bare-socket cases feed the app broken or
 * unusual streams to check how it reads them.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CountStockMobile.Models;
using CountStockMobile.Services;
using Microsoft.Data.Sqlite;
using Xamarin.Forms;
using Xunit;

namespace CountStockMobile.Tests
{
    // The app beside the server stand-in, on this machine.
    public class SyncTests
    {
        /// <summary>
        /// The server's stock list is a database in the phone's temp folder, apart from the app's
        /// own data.sqlite; inbox is handed back so tests can look at the counts the server
        /// received.
        /// </summary>
        static CountStockServer Server(Phone phone, out string inbox)
        {
            inbox = phone.Folder + "/inbox";
            Phone.StockList(phone.Folder + "/stock.sqlite");
            var server = new CountStockServer(phone.Folder + "/stock.sqlite", inbox, phone.Port);
            server.Start();
            return server;
        }

        // A server of the test's own on the phone's port, once the app has connected and asked for the stock list.
        static Socket AskedForTheStockList(Phone phone, bool reconnected = false)
        {
            // The listener must be up before the app connects, whether that is its first connect
            // or a retry after going Offline.
            var listener = new TcpListener(IPAddress.Loopback, phone.Port);
            listener.Start();
            if (!reconnected)
                phone.Start();
            Assert.True(phone.WaitFor(() => phone.Text("lblServerStatus") == "Online"));
            // The app shows Online only after it has connected, so its connection is already
            // queued and this accept does not block the test.
            Socket server = listener.AcceptSocket();
            // Once stopped, later reconnects are refused until a test listens again.
            listener.Stop();
            if (reconnected)
                phone.Tap("btnGetStockList");
            // A silent app makes Receive throw after 5 s instead of hanging the test.
            server.ReceiveTimeout = 5000;
            ReceiveUntil(server, "!SendStockFile");
            return server;
        }

        /// <summary>
        /// Reads 1024-byte chunks until one contains the message; a count of 0 means the app closed
        /// the connection first, and the assertion fails.
        /// </summary>
        static void ReceiveUntil(Socket server, string message)
        {
            var received = new byte[1024];
            int count;
            while ((count = server.Receive(received)) > 0 && !Encoding.ASCII.GetString(received, 0, count).Contains(message)) { }
            Assert.NotEqual(0, count);
        }

        /// <summary>
        /// For 100 the text is 15 + 3 + 2 + 20 = 40 characters, followed by 984 NULs.
        /// </summary>
        static byte[] StockListHeader(int length) => Encoding.ASCII.GetBytes(("Content-length:" + length + "\r\nFilename:data.sqlite").PadRight(1024, '\0'));

        static Phone Online(Phone phone)
        {
            phone.Start();
            // lblLocations reads 3 only once the first stock list has been received and loaded.
            Assert.True(phone.WaitFor(() => phone.Text("lblServerStatus") == "Online" && phone.Text("lblLocations") == "3"));
            return phone;
        }

        [Fact]
        public void ConnectShowsOnlineAndTheLicenceRefusalOnce()
        {
            using (var phone = new Phone())
            {
                Server(phone, out _);
                phone.Start();
                Assert.True(phone.WaitFor(() => phone.Text("lblServerStatus") == "Online"));
                Assert.True(phone.WaitFor(() => phone.Shown.Any()));
                // Gives the refusal time to come again; if it does, Single fails.
                phone.Pump(5500);
                Assert.Equal("Alert Error: Device not Authenticated. You have used up all device licenses. Please contact your software vendor to expand your license [OK]", phone.Shown.Single());
                Assert.Equal("Online", phone.Text("lblServerStatus"));
            }
        }

        [Fact]
        public void GetStocklistOnTheFirstConnectionAndOnTheButton()
        {
            using (var phone = new Phone())
            {
                Server(phone, out _);
                Online(phone);
                // 5 is the item count of the sample list received on first connect.
                Assert.Equal("5", phone.Text("lblStockItems"));
                using (var connection = new SqliteConnection("Data Source=" + phone.Folder + "/stock.sqlite;Pooling=False"))
                {
                    connection.Open();
                    // A new row on the server's copy shows that the button fetches a fresh list:
                    // locations go from 3 to 4.
                    new SqliteCommand("INSERT INTO Locations VALUES ('Cellar')", connection).ExecuteNonQuery();
                }
                phone.Tap("btnGetStockList");
                Assert.True(phone.WaitFor(() => phone.Text("lblLocations") == "4"));
                Assert.Contains("Cellar", clsData.GetLocations());
            }
            // A server that closes the connection before the whole stock list has come: the app goes Offline and keeps its list.
            using (var phone = new Phone(withStockList: true))
            {
                using (Socket server = AskedForTheStockList(phone))
                {
                    // The header promises 12288 bytes, but only 100 follow before the socket
                    // closes.
                    server.Send(StockListHeader(12288));
                    server.Send(new byte[100]);
                }
                Assert.True(phone.WaitFor(() => phone.Text("lblServerStatus") == "Offline", 7));
                Assert.Equal(5, clsData.CountStockItems());
            }
            // A server that resets the connection partway through the stock list: the app lets the part of it go at
            // once; then it connects again, and the next list, its header in two parts, is saved whole.
            using (var phone = new Phone(withStockList: true))
            {
                using (Socket server = AskedForTheStockList(phone))
                {
                    server.Send(StockListHeader(12288).Concat(new byte[100]).ToArray());
                    // A zero linger time makes Close reset the connection instead of ending it
                    // normally.
                    server.LingerState = new LingerOption(true, 0);
                }
                Assert.True(phone.WaitFor(() => !clsClient.boolIsConnected, 7));
                // FileMode.Create succeeds here only if the app has released its partial download;
                // the empty file it leaves must not spoil the next download.
                new FileStream(phone.Documents + "/data.sqlite.part", FileMode.Create).Dispose();
                Assert.True(phone.WaitFor(() => phone.Text("lblServerStatus") == "Offline", 7));
                using (Socket server = AskedForTheStockList(phone, reconnected: true))
                {
                    byte[] header = StockListHeader(100);
                    // The first 16 bytes are "Content-length:1", so an app that parsed the header
                    // before the rest arrived would take the length as 1, not 100.
                    server.Send(header, 16, SocketFlags.None);
                    Thread.Sleep(500);
                    server.Send(header.Skip(16).Concat(new byte[100]).ToArray());
                    ReceiveUntil(server, "!filereceived");
                }
                // The saved file is exactly the promised 100 bytes.
                Assert.Equal(100, new FileInfo(phone.Documents + "/data.sqlite").Length);
            }
        }

        [Fact]
        public void SendStockCountSendsEveryCountAndArchivesItOnceAcknowledged()
        {
            using (var phone = new Phone())
            {
                Server(phone, out string inbox);
                Online(phone);
                clsData.CreateNewStockFile("First", "Shop");
                clsData.CreateNewStockFile("Second", "Storeroom");
                Assert.True(phone.WaitFor(() => phone.Text("lblActiveStockCounts") == "2"));

                // While a stocktake is being created, the send does nothing; after a second, the
                // server has not even made its inbox.
                clsSettings.boolIsCreatingStocktake = true;
                phone.Tap("btnSendStocktake");
                phone.Pump(1000);
                Assert.False(Directory.Exists(inbox));

                clsSettings.boolIsCreatingStocktake = false;
                phone.Tap("btnSendStocktake");
                Assert.True(phone.WaitFor(() => phone.Text("lblActiveStockCounts") == "0"));
                // Paths are relative to the inbox, such as "Shop/<name>.sqlite", and sorted so
                // they line up with the archive list.
                string[] sent = Directory.GetFiles(inbox, "*.sqlite", SearchOption.AllDirectories).Select(f => f.Substring(inbox.Length + 1)).OrderBy(f => f).ToArray();
                Assert.Equal(new[] { "Shop/", "Storeroom/" }, sent.Select(f => f.Substring(0, f.IndexOf('/') + 1)));
                // Substring drops the 12 characters of "/Stocktakes/", and Insert turns
                // "Shop/x.sqlite" into "Shop/Archive/x.sqlite", so each sent file must be found
                // archived under the same name.
                Assert.Equal(sent.Select(f => f.Insert(f.IndexOf('/'), "/Archive")), Directory.GetFiles(phone.Documents + "/Stocktakes", "*.sqlite", SearchOption.AllDirectories).Select(f => f.Substring(phone.Documents.Length + 12)).OrderBy(f => f));
                // The server's copy and the archived copy are byte-for-byte the same.
                Assert.Equal(File.ReadAllBytes(Directory.GetFiles(inbox + "/Shop")[0]), File.ReadAllBytes(Directory.GetFiles(phone.Documents + "/Stocktakes/Shop/Archive")[0]));
            }
        }

        [Fact]
        public void TheServerAskingMakesTheAppSendItsCounts()
        {
            using (var phone = new Phone())
            {
                CountStockServer server = Server(phone, out string inbox);
                Online(phone);
                clsData.CreateNewStockFile("Asked", "Warehouse");
                // Here the server asks for the counts instead of the user tapping Send.
                server.AskForStockCounts();
                Assert.True(phone.WaitFor(() => Directory.Exists(phone.Documents + "/Stocktakes/Warehouse/Archive")));
                Assert.Single(Directory.GetFiles(inbox + "/Warehouse", "* Asked.sqlite"));
                // GetFiles does not recurse, so this checks that nothing was left outside Archive.
                Assert.Empty(Directory.GetFiles(phone.Documents + "/Stocktakes/Warehouse"));
            }
            // A server that asks in the same send as the stock list: the list keeps its length, and the app answers.
            using (var phone = new Phone())
            {
                clsData.CreateNewStockFile("Asked", "Warehouse");
                using (Socket server = AskedForTheStockList(phone))
                {
                    // The 100-byte body and the request arrive in one send: the app must stop the
                    // file at 100 bytes and read the rest as a message.
                    server.Send(StockListHeader(100).Concat(new byte[100]).Concat(Encoding.ASCII.GetBytes("!SendStocktake")).ToArray());
                    // The app answers by sending a count, whose header starts with
                    // "Content-length:".
                    ReceiveUntil(server, "Content-length:");
                }
                Assert.Equal(100, new FileInfo(phone.Documents + "/data.sqlite").Length);
            }
        }

        [Fact]
        public void AutoDiscoverFindsTheServerAndSaveConnectsThere()
        {
            // Any other interface being up fails the test before discovery starts.
            foreach (NetworkInterface up in NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up))
                Assert.True(up.Name == "lo" || up.Name.StartsWith("csmveth"), up.Name + " is up: Auto Discover broadcasts only in .ci/netns");

            using (var phone = new Phone().Start())
            {
                phone.Tab(2);
                // /proc/net/udp has one line per open UDP socket, so an equal count after
                // discovery shows the broadcast socket was closed.
                int udpSockets = File.ReadAllLines("/proc/net/udp").Length;
                phone.Tap("btnAutoDiscover");
                Assert.Equal("...Please wait...", phone.Named<Button>("btnAutoDiscover").Text);
                Assert.True(phone.WaitFor(() => phone.Named<Button>("btnAutoDiscover").IsEnabled, 30));
                Assert.Equal(udpSockets, File.ReadAllLines("/proc/net/udp").Length);
                // With no reply, the address field shows 0.0.0.0.
                Assert.Equal("0.0.0.0", phone.Text("txtServerAddress"));
                Assert.Equal("Toast Auto Discover complete, No Servers found", phone.Shown.Last());
            }
            // The server comes up after the phone has failed to reach it.
            using (var phone = new Phone().Start())
            {
                // The app tries to connect and fails before any server is running.
                phone.Pump(500);
                Server(phone, out _);
                phone.Tab(2);
                phone.Tap("btnAutoDiscover");
                Assert.True(phone.WaitFor(() => phone.Named<Button>("btnAutoDiscover").IsEnabled));
                Assert.Equal("10.77.0.1", phone.Text("txtServerAddress"));
                phone.Tap("btnSave");
                phone.Tab(0);
                Assert.True(phone.WaitFor(() => phone.Text("lblServerStatus") == "Online"));
                Assert.Equal("10.77.0.1", phone.Text("lblServerAddress"));
                // Checks the address of the live connection, not just what the labels show.
                Assert.Equal(IPAddress.Parse("10.77.0.1"), ((IPEndPoint)clsClient.TCPclient.Client.RemoteEndPoint).Address);
            }
        }
    }
}
