/*
 * The dashboard page points the settings and data SQLite connection strings at the documents
 * folder, creates and reads the settings file, then refreshes itself every five seconds. Each
 * timer tick moves onto the main thread, shows the authentication alert once, and shows whether
 * the server is online. When online, the first tick requests the stock file. When offline and no
 * connection attempt is running, it starts a background connection thread. It then recounts
 * locations, stock items and stocktake files. Two buttons send stock counts or request the stock
 * list through clsClient.
 */
using CountStockMobile.Models;
using CountStockMobile.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CountStockMobile.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Dashboard : ContentPage
    {
        /// <summary>
        /// Keeps the authentication alert to one showing per page instance, even though the timer
        /// fires every five seconds.
        /// </summary>
        bool boolShownAuthMessage = false;
        /// <summary>
        /// Background thread running clsClient.Start; stays null until the first tick that finds
        /// the client offline.
        /// </summary>
        Thread tClientConnect;
        /// <summary>
        /// Cleared on the first tick that finds the client connected, so the automatic stock file
        /// request is sent only once.
        /// </summary>
        bool boolFirstRun = true;
        Timer tmStatusUpdate;

        public Dashboard()
        {
            InitializeComponent();

            clsSettings.strSettingsConnectionString = "Data Source=" + clsSettings.strDocumentsPath + "/settings.sqlite";
            clsSettings.strDataConnectionString = "Data Source=" + clsSettings.strDocumentsPath + "/data.sqlite";
            clsSettings.frmCaptureStock = new CaptureStock();

            // An empty result string means success; any other text is shown as the reason, and
            // reading the settings still goes ahead.
            string strResult = clsData.CreateSettingsFile();
            if (strResult != "")
                DisplayAlert("Error", "Unable to create settings file :" + strResult, "OK");

            strResult = clsData.ReadSettingsFile();
            if (strResult != "")
                DisplayAlert("Error", "Unable to read settings file :" + strResult, "OK");

            // A due time of 0 runs the first tick at once, then every 5000 ms on a thread pool
            // thread.
            tmStatusUpdate = new Timer(GetClientStatusUpdate, null, 0, 5000);

            btnGetStockList.Clicked += BtnGetStockList_Clicked;
            btnSendStocktake.Clicked += BtnSendStocktake_Clicked;
        }

        private void BtnSendStocktake_Clicked(object sender, EventArgs e)
        {
            clsClient.SendStocktakes();
            DisplayAlert("Info", "Stock counts sent to server", "OK");
        }

        private void BtnGetStockList_Clicked(object sender, EventArgs e)
        {
            clsClient.Send("!SendStockFile");
            DisplayAlert("Info", "Sending request to server", "OK");
        }

        /// <summary>
        /// Counts one active stocktake per .sqlite file under Stocktakes/&lt;location&gt;, and
        /// locations without a folder add nothing. For example, two locations holding 3 and 0 files
        /// show 3.
        /// </summary>
        private void UpdateDataStats()
        {
            List<string> lstLocations = clsData.GetLocations();

            lblLocations.Text = lstLocations.Count.ToString();
            lblStockItems.Text = clsData.CountStockItems().ToString();
            
            int intActiveStocktakes = 0;

            foreach(string strLocation in lstLocations)
            {
                DirectoryInfo diStocktakeDir = new DirectoryInfo(clsSettings.strDocumentsPath + "/Stocktakes/" + strLocation);
                if(diStocktakeDir.Exists)
                {
                    FileInfo[] fiStocktakeDbs = diStocktakeDir.GetFiles("*.sqlite");
                    foreach(FileInfo finfo in fiStocktakeDbs)
                    {
                        intActiveStocktakes++;
                    }
                }
            }

            lblActiveStockCounts.Text = intActiveStocktakes.ToString();
        }

        private void GetClientStatusUpdate(object o)
        {
            // The timer callback runs off the UI thread, so labels, images and alerts are changed
            // only inside this main-thread block.
            Device.BeginInvokeOnMainThread(() =>
            {
                if(!clsSettings.boolisAuthenticated && !boolShownAuthMessage)
                {
                    DisplayAlert("Error", "Device not Authenticated. You have used up all device licenses. Please contact your software vendor to expand your license", "OK");
                    boolShownAuthMessage = true;
                }


                if (clsClient.boolIsConnected)
                {
                    lblServerStatus.Text = "Online";
                    imgServerStatus.Source = "dbserveronline.jpg";
                    if(boolFirstRun)
                    {
                        clsClient.Send("!SendStockFile");
                        boolFirstRun = false;
                    }
                }
                else
                {
                    lblServerStatus.Text = "Offline";
                    imgServerStatus.Source = "dbserveroffline.jpg";

                    // A new attempt starts only when no thread exists or the last one has stopped,
                    // and clsClient is not waiting.
                    if (tClientConnect == null || tClientConnect.ThreadState == ThreadState.Stopped)
                    {
                        if (!clsClient.boolIsWaiting)
                        {
                            // A previous thread that has stopped is aborted and its TCP client
                            // closed before a new thread replaces it.
                            if (tClientConnect != null)
                            {
                                tClientConnect.Abort();
                                clsClient.TCPclient.Close();
                            }

                            tClientConnect = new Thread(clsClient.Start);
                            tClientConnect.IsBackground = true;
                            // Address and port are read from settings on each attempt, so changed
                            // values apply to the next connection.
                            ServerPort sp = new ServerPort(clsSettings.strServerAddress, clsSettings.intServerPort);
                            tClientConnect.Start(sp);
                        }
                    }
                }

                lblServerAddress.Text = clsSettings.strServerAddress;
                lblServerPort.Text = clsSettings.intServerPort.ToString();

                // Data counts are recalculated on every tick, whether the server is online or not.
                UpdateDataStats();
            });
        }
    }
}
