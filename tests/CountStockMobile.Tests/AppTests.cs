/*
 * Drives the app through a Phone on its Dashboard, Settings and About tabs. The tests check what
 * the pages show and what is shown over them, and read settings.sqlite back directly with SQLite
 * to see what was saved. Each test uses its own Phone and disposes it at the end. The last test
 * works on MockDataStore alone, without a phone.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CountStockMobile.Models;
using CountStockMobile.Services;
using Microsoft.Data.Sqlite;
using Xunit;

namespace CountStockMobile.Tests
{
    public class AppTests
    {
        /// <summary>
        /// Reads the first row of the Settings table straight from the phone's settings.sqlite.
        /// Pooling=False keeps no pooled connection holding the file once the using block ends.
        /// Microsoft.Data.Sqlite returns INTEGER columns as long, so the port comes back as a long.
        /// </summary>
        static object[] SettingsRow(Phone phone)
        {
            using (var connection = new SqliteConnection("Data Source=" + phone.Documents + "/settings.sqlite;Pooling=False"))
            {
                connection.Open();
                var reader = new SqliteCommand("SELECT ServerAddress, ServerPort, GUID FROM Settings", connection).ExecuteReader();
                reader.Read();
                return new[] { reader.GetValue(0), reader.GetValue(1), reader.GetValue(2) };
            }
        }

        [Fact]
        public void StartOpensTheDashboardOnTheSettingsFile()
        {
            // The console is swapped for a StringWriter only while waiting for the Offline status,
            // so the log holds what the app wrote in that time. The real console is put back
            // before the asserts.
            TextWriter console = Console.Out;
            var log = new StringWriter();
            using (var phone = new Phone().Start())
            {
                Assert.Equal("Dashboard", phone.Top.Title);
                Console.SetOut(log);
                bool offline = phone.WaitFor(() => phone.Text("lblServerStatus") == "Offline");
                Console.SetOut(console);
                Assert.True(offline);
                // No stock list yet: the count of its items is 0, and why is in the log.
                Assert.Contains("no such table: Stock", log.ToString());
                Assert.Equal("127.0.0.1", phone.Text("lblServerAddress"));
                Assert.Equal(phone.Port.ToString(), phone.Text("lblServerPort"));
                Assert.Equal(new[] { "0", "0", "0" }, new[] { "lblLocations", "lblStockItems", "lblActiveStockCounts" }.Select(phone.Text));
                object[] row = SettingsRow(phone);
                Assert.Equal("127.0.0.1", row[0]);
                // Only the GUID's form is checked, not a value: the column must hold text that
                // parses as a Guid.
                Assert.True(Guid.TryParse((string)row[2], out _));
            }
        }

        [Fact]
        public void SettingsSaveWritesTheServerThatTheDashboardShows()
        {
            using (var phone = new Phone().Start())
            {
                phone.Tab(2);
                phone.Type("txtServerAddress", "localhost");
                phone.Type("txtServerPort", "8123");
                phone.Tap("btnSave");
                // The row must read back as typed: the address as a string and the port as the
                // long 8123, since SQLite integers come back as Int64.
                Assert.Equal(new object[] { "localhost", 8123L }, SettingsRow(phone).Take(2));
                phone.Tab(0);
                Assert.True(phone.WaitFor(() => phone.Text("lblServerPort") == "8123"));
                Assert.Equal("localhost", phone.Text("lblServerAddress"));
            }
        }

        [Theory]
        [InlineData("port")]
        [InlineData("9001")]
        public void SettingsSaveRefusesAPortOutside1To9000(string port)
        {
            using (var phone = new Phone().Start())
            {
                phone.Tab(2);
                phone.Type("txtServerAddress", "localhost");
                phone.Type("txtServerPort", port);
                phone.Tap("btnSave");
                Assert.Equal("Alert Error: Please enter a number between 1-9000 [OK]", phone.Shown.Single());
                Assert.Equal(new object[] { "127.0.0.1", (long)phone.Port }, SettingsRow(phone).Take(2));
            }
        }

        [Fact]
        public void AboutOpensTheVendorsSiteInTheBrowser()
        {
            using (var phone = new Phone().Start())
            {
                phone.Tab(3);
                Assert.Equal("About", phone.Top.Title);
                phone.Tap("btnLearnMore");
                // Single makes sure that tapping Learn More shows nothing over the pages besides
                // the browser.
                Assert.Equal("Browser https://www.stockvendor.example", phone.Shown.Single());
            }
        }

        /// <summary>
        /// Going by the counts, the store starts with six items: adding one gives 7, and deleting
        /// it gives 6 again.
        /// </summary>
        [Fact]
        public async Task MockDataStoreAddsUpdatesDeletesAndGetsItems()
        {
            var store = new MockDataStore();
            var item = new Item { Id = "new", Text = "New item" };
            Assert.True(await store.AddItemAsync(item));
            // Same checks that the store hands back the very instance that was added.
            Assert.Same(item, await store.GetItemAsync("new"));
            // The update carries the same Id with new text, and the next get returns the changed
            // text, so items are matched by Id.
            await store.UpdateItemAsync(new Item { Id = "new", Text = "Changed" });
            Assert.Equal("Changed", (await store.GetItemAsync("new")).Text);
            Assert.Equal(7, (await store.GetItemsAsync()).Count());
            await store.DeleteItemAsync("new");
            Assert.Null(await store.GetItemAsync("new"));
            Assert.Equal(6, (await store.GetItemsAsync()).Count());
        }
    }
}
