/*
 * Drives the Stock counts tab through a Phone started with a stock list. The tests check the pages
 * that open, the alerts shown and the rows written to each count's SQLite file. A count is made by
 * picking a location, naming it and tapping New, which opens Capture Stock. Each capture types a
 * code, loads it, types a quantity and adds it. The test then finds the count's file by today's
 * date and the count's name and reads its rows back through the app's own reader. The static
 * clsSettings.boolIsCreatingStocktake flag tells whether a count is open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CountStockMobile.Models;
using CountStockMobile.Services;
using CountStockMobile.Views;
using Xamarin.Forms;
using ZXing;
using ZXing.Net.Mobile.Forms;
using Xunit;

namespace CountStockMobile.Tests
{
    // Counting stock, after the stock list has arrived: the Stock counts tab, Capture Stock and the pages it opens.
    public class CountingTests
    {
        /// <summary>
        /// Selecting index 0 picks the first location. The count files land under Stocktakes/Shop,
        /// so that location is Shop.
        /// </summary>
        static Phone NewCount(string name = "Morning")
        {
            Phone phone = new Phone(withStockList: true).Start().Tab(1);
            phone.Named<Picker>("pkLocation").SelectedIndex = 0;
            phone.Type("txtStocktakeName", name);
            phone.Tap("btnNewStocktake");
            return phone;
        }

        /// <summary>
        /// The file is named after today's date as yyyyMMdd, a space and the count's name, in the
        /// location's folder: a count named Morning goes to Stocktakes/Shop/&lt;today&gt;
        /// Morning.sqlite.
        /// </summary>
        static string CountFile(Phone phone, string name = "Morning") => phone.Documents + "/Stocktakes/Shop/" + DateTime.Now.ToString("yyyyMMdd") + " " + name + ".sqlite";

        /// <summary>
        /// Reads every row of the count's file back through clsData, given a Data Source connection
        /// string.
        /// </summary>
        static List<clsStockItem> Rows(Phone phone) => clsData.ReadStocktakeFile("Data Source=" + CountFile(phone));

        static void Capture(Phone phone, string code, string quantity)
        {
            phone.Type("txtStockID", code);
            phone.Enter("txtStockID");
            phone.Type("txtQty", quantity);
            phone.Tap("btnAdd");
        }

        [Fact]
        public void NewCountCreatesItsFileAndOpensCaptureStock()
        {
            using (Phone phone = NewCount())
            {
                Assert.True(File.Exists(CountFile(phone)));
                Assert.IsType<CaptureStock>(phone.Top);
                Assert.Equal("Morning", phone.Top.Title);
                // The flag is set while Capture Stock is open for a count, and Save and Exit
                // clears it and returns to the Stocktakes page.
                Assert.True(clsSettings.boolIsCreatingStocktake);
                phone.Tap("btnSaveExit");
                Assert.IsType<Stocktakes>(phone.Top);
                Assert.False(clsSettings.boolIsCreatingStocktake);
            }
        }

        [Fact]
        public void NewCountNeedsALocationAndAName()
        {
            using (Phone phone = new Phone(withStockList: true).Start().Tab(1))
            {
                // The first tap has a name but no location; the second has a location and a name
                // of only a space. Each tap is refused with its own alert, in that order, and no
                // Stocktakes folder is made.
                phone.Type("txtStocktakeName", "Morning");
                phone.Tap("btnNewStocktake");
                phone.Named<Picker>("pkLocation").SelectedIndex = 0;
                phone.Type("txtStocktakeName", " ");
                phone.Tap("btnNewStocktake");
                Assert.Equal(new[] { "Alert ERROR: Please choose a location [OK]", "Alert ERROR: Please enter a name for the stock count [OK]" }, phone.Shown);
                Assert.False(Directory.Exists(phone.Documents + "/Stocktakes"));
                Assert.IsType<Stocktakes>(phone.Top);
            }
        }

        [Fact]
        public void CaptureWritesTheItemAndItsQuantityAndClearsTheScreen()
        {
            using (Phone phone = NewCount())
            {
                phone.Type("txtStockID", "S004");
                phone.Tap("btnLoad");
                Assert.Equal("Whole Milk", phone.Text("lblStockName"));
                phone.Type("txtQty", "5");
                phone.Tap("btnAdd");
                // After Add, the code, quantity and name are cleared and the counter goes back to
                // 0/0.
                Assert.Equal(new[] { "", "", "", "0/0" }, new[] { "txtStockID", "txtQty", "lblStockName", "lblCounter" }.Select(phone.Text));
                // Cola Can's barcode finds S001, and Enter on the quantity adds the row just as
                // the Add button did.
                phone.Type("txtStockID", "5449000000996");
                phone.Enter("txtStockID");
                phone.Type("txtQty", "12");
                phone.Enter("txtQty");
                Assert.Equal(new[] { "S004 Whole Milk 5", "S001 Cola Can 12" }, Rows(phone).Select(r => r.strStockID + " " + r.strStockName + " " + r.intQty));
                // Neither capture raised an alert.
                Assert.Empty(phone.Shown);
            }
        }

        [Fact]
        public void CaptureFindsA12DigitCodeAsThe13DigitBarcodeWithALeadingZero()
        {
            using (Phone phone = NewCount())
            {
                // A 12-digit code gets a leading zero: 012345678905 becomes 0012345678905, which
                // matches White Bread.
                phone.Type("txtStockID", "012345678905");
                phone.Enter("txtStockID");
                Assert.Equal("0012345678905", phone.Text("txtStockID"));
                Assert.Equal("White Bread", phone.Text("lblStockName"));
            }
        }

        [Fact]
        public void CaptureStepsThroughTheItemsThatShareACode()
        {
            using (Phone phone = NewCount())
            {
                // COLA matches two items, and the counter starts at 1/2 on a red background. Next
                // twice stops at 2/2 and Previous twice stops at 1/2, so stepping never wraps. One
                // Next from 1/2 Cola Can gives 2/2 Cola Bottle, and that is S002, which Add
                // writes.
                phone.Type("txtStockID", "COLA");
                phone.Enter("txtStockID");
                Label counter = phone.Named<Label>("lblCounter");
                Assert.Equal("1/2 Red Cola Can", counter.Text + " " + counter.BackgroundColor + " " + phone.Text("lblStockName"));
                phone.Tap("btnNext");
                phone.Tap("btnNext");
                Assert.Equal("2/2 Cola Bottle", counter.Text + " " + phone.Text("lblStockName"));
                phone.Tap("btnPrevious");
                phone.Tap("btnPrevious");
                Assert.Equal("1/2 Cola Can", counter.Text + " " + phone.Text("lblStockName"));
                phone.Tap("btnNext");
                phone.Type("txtQty", "2");
                phone.Tap("btnAdd");
                Assert.Equal("S002", Rows(phone).Single().strStockID);
            }
        }

        [Fact]
        public void CaptureMistakesAreShownAndWriteNothing()
        {
            using (Phone phone = NewCount())
            {
                // An unknown code alerts and clears the code box, so the Add that follows has a
                // quantity but no code and is refused. S005 with the quantity two is then refused
                // for its quantity. That gives three alerts in that order, and the file stays
                // empty.
                phone.Type("txtStockID", "NOPE");
                phone.Enter("txtStockID");
                Assert.Equal("", phone.Text("txtStockID"));
                phone.Type("txtQty", "1");
                phone.Tap("btnAdd");
                Capture(phone, "S005", "two");
                Assert.Equal(new[] { "Alert Capture Stock: Code not found [OK]", "Alert ERROR: Invalid Stock ID [OK]", "Alert ERROR: Invalid Quantity Amount [OK]" }, phone.Shown);
                Assert.Empty(Rows(phone));
            }
        }

        [Fact]
        public void TextSearchListsTheMatchesAndReturnsTheTappedOne()
        {
            using (Phone phone = NewCount())
            {
                // The first btnSearch is Capture Stock's and opens Search. The second is the
                // Search page's own button, and with an empty box it lists all five stock items.
                phone.Tap("btnSearch");
                Assert.IsType<Search>(phone.Top);
                // The search box takes the focus once the page is up.
                phone.Pump(600);
                phone.Tap("btnSearch");
                Assert.Equal(5, phone.Named<ListView>("lvStock").ItemsSource.Cast<object>().Count());
                phone.Type("txtSearch", "cola");
                phone.Enter("txtSearch");
                // Searching for cola leaves these two matches in this order. Row 1 is therefore
                // Cola Can, which returns to Capture Stock loaded, and Add writes S001.
                Assert.Equal(new[] { "Cola Bottle", "Cola Can" }, phone.Named<ListView>("lvStock").ItemsSource.Cast<clsStockItem>().Select(i => i.strStockName));
                phone.Row(1);
                Assert.IsType<CaptureStock>(phone.Top);
                Assert.True(phone.WaitFor(() => phone.Text("lblStockName") == "Cola Can", 2));
                phone.Type("txtQty", "4");
                phone.Tap("btnAdd");
                Assert.Equal("S001", Rows(phone).Single().strStockID);
            }
        }

        [Fact]
        public void CameraScanLoadsTheScannedCode()
        {
            using (Phone phone = NewCount())
            {
                // The scanner closed with the back key lets the camera go.
                phone.Tap("btnCamera");
                // This view is kept to check that it stopped scanning after the back key. The
                // camera is looked up again on the scanner page that is on top after the second
                // tap.
                ZXingScannerView closed = phone.Top.Descendants().OfType<ZXingScannerView>().Single();
                phone.App.SendBackButtonPressed();
                Assert.False(closed.IsScanning);
                phone.Tap("btnCamera");
                Assert.IsType<Scanner>(phone.Top);
                // flash is the overlay's button; tapping it turns the torch on.
                phone.Tap("flash");
                ZXingScannerView camera = phone.Top.Descendants().OfType<ZXingScannerView>().Single();
                Assert.True(camera.IsTorchOn);
                // The camera reports the code on a thread of its own, once for each frame that shows it.
                var result = new Result("012345678905", null, null, BarcodeFormat.UPC_A);
                var frames = new Thread(() => { camera.RaiseScanResult(result); camera.RaiseScanResult(result); });
                frames.Start();
                // Join makes sure both frames are delivered before the wait. Afterwards the test
                // expects Capture Stock on top with White Bread loaded, and the code padded to 13
                // digits just as a typed one is.
                frames.Join();
                Assert.True(phone.WaitFor(() => phone.Top is CaptureStock && phone.Text("lblStockName") == "White Bread", 2));
                Assert.Equal("0012345678905", phone.Text("txtStockID"));
            }
        }

        [Fact]
        public void ViewCurrentListsTheRowsOfTheOpenCount()
        {
            using (Phone phone = NewCount())
            {
                // View Current lists the open count's rows in the order they were captured, under
                // the count's name.
                Capture(phone, "S003", "1");
                Capture(phone, "S005", "2");
                phone.Tap("btnViewCurrent");
                Assert.Equal("Morning", phone.Top.Title);
                Assert.Equal(new[] { "S003 1", "S005 2" }, phone.Named<ListView>("lvStock").ItemsSource.Cast<clsStockItem>().Select(i => i.strStockID + " " + i.intQty));
            }
        }

        [Fact]
        public void ACountTappedInTheListReopensAndTakesNewRows()
        {
            using (Phone phone = NewCount())
            {
                Capture(phone, "S003", "1");
                // After Save and Exit, the Stocktakes list shows the count, and row 0 reopens it.
                // The title is the file name without .sqlite, the flag is set again, and the new
                // row goes into the same file, which stays the only one in Shop.
                phone.Tap("btnSaveExit");
                phone.Row(0);
                Assert.Equal(DateTime.Now.ToString("yyyyMMdd") + " Morning", phone.Top.Title);
                Assert.True(clsSettings.boolIsCreatingStocktake);
                Capture(phone, "S004", "3");
                Assert.Equal(new[] { "S003", "S004" }, Rows(phone).Select(r => r.strStockID));
                Assert.Single(Directory.GetFiles(phone.Documents + "/Stocktakes/Shop"));
            }
        }
    }
}
