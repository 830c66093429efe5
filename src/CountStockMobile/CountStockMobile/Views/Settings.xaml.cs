/*
 * Code-behind for the settings page, which edits the server address and port kept in clsSettings.
 * The constructor fills both boxes from clsSettings and hooks up the two buttons. Auto discover
 * sends a UDP broadcast of "CountStockClient" from each usable IPv4 address in turn. It takes the
 * first sender that answers "CountStockServer" as the server address, shown in the box but not yet
 * stored. Save checks the port, writes the settings file through clsData and then updates
 * clsSettings.
 */
using CountStockMobile.Models;
using CountStockMobile.Services;
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xamarin.CommunityToolkit.Extensions;
using Xamarin.Forms.Xaml;

namespace CountStockMobile.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Settings
    {
        public Settings()
        {
            InitializeComponent();
            txtServerAddress.Text = clsSettings.strServerAddress;
            txtServerPort.Text = clsSettings.intServerPort.ToString();
            btnSave.Clicked += BtnSave_Clicked;
            btnAutoDiscover.Clicked += BtnAutoDiscover_Clicked;
        }

        private async void BtnAutoDiscover_Clicked(object sender, EventArgs e)
        {
            byte[] RequestData = Encoding.ASCII.GetBytes("CountStockClient");
            // Passed by ref to Receive, so after a reply it holds the sender's address, which
            // becomes the server address.
            IPEndPoint ServerEp = new IPEndPoint(IPAddress.Any, 0);
            // Both buttons stay disabled until the search ends, so Save cannot store a
            // half-finished result and a second search cannot start.
            btnSave.IsEnabled = false;
            btnAutoDiscover.IsEnabled = false;
            btnAutoDiscover.Text = "...Please wait...";
            bool boolFound = false;

            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                // The inner break only leaves the address loop, so this check stops the scan of
                // further adapters once a server has answered.
                if (boolFound)
                {
                    break;
                }
                await this.DisplayToastAsync("Searching Network adapter: " + ni.Name, 3000);

                if (ni.OperationalStatus == OperationalStatus.Up && ni.SupportsMulticast && ni.GetIPProperties().GetIPv4Properties() != null)
                {
                    var index = ni.GetIPProperties().GetIPv4Properties().Index;

                    // Skips the loopback adapter, whose broadcast would never reach another
                    // device.
                    if (NetworkInterface.LoopbackInterfaceIndex != index)
                    {
                        foreach (UnicastIPAddressInformation ip in ni.GetIPProperties().UnicastAddresses)
                        {
                            if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                            {
                                // Binding to this adapter's own address with port 0 lets the OS
                                // pick a free local port and sends the broadcast out through this
                                // adapter.
                                UdpClient udpClient = new UdpClient(new IPEndPoint(ip.Address, 0));
                                udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
                                udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.DontRoute, 1);
                                // Uses the port held in clsSettings, not the text box, so an
                                // edited but unsaved port is not used for discovery.
                                IPEndPoint ep = new IPEndPoint(IPAddress.Broadcast, clsSettings.intServerPort);

                                udpClient.Send(RequestData, RequestData.Length, ep);
                                // After 10000 ms with no reply Receive throws; the catch shows the
                                // message and the loop moves to the next address.
                                udpClient.Client.ReceiveTimeout = 10000;
                                try
                                {
                                    // Task.Run keeps the blocking Receive off the UI thread, and
                                    // only one reply is read per address.
                                    var ServerResponse = await Task.Run(() => udpClient.Receive(ref ServerEp));
                                    if (Encoding.ASCII.GetString(ServerResponse).Equals("CountStockServer"))
                                    {
                                        txtServerAddress.Text = ServerEp.Address.ToString();
                                        boolFound = true;
                                        break;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    await this.DisplayToastAsync("Exception :" + ex.Message, 3000);
                                }
                                finally
                                {
                                    // Runs on every path, including the break after a match, so
                                    // each socket is closed.
                                    udpClient.Close();
                                }
                            }
                        }
                    }
                }
            }
            if (!boolFound)
            {
                txtServerAddress.Text = "0.0.0.0";
                await this.DisplayToastAsync("Auto Discover complete, No Servers found", 3000);
            }
            else
            {
                await this.DisplayToastAsync("Auto Discover complete, click save to save the options", 3000);
            }

            btnSave.IsEnabled = true;
            btnAutoDiscover.IsEnabled = true;
            btnAutoDiscover.Text = "Auto Discover";
        }
        private void BtnSave_Clicked(object sender, EventArgs e)
        {
            int intPort;
            // Text that is not a number, or values such as 0 or 9001, are rejected and focus
            // returns to the port box.
            if (!int.TryParse(txtServerPort.Text, out intPort) || intPort < 1 || intPort > 9000)
            {
                DisplayAlert("Error", "Please enter a number between 1-9000", "OK");
                txtServerPort.Focus();
                return;
            }

            // Any non-empty string returned here is treated as the error message from the file
            // write.
            string strResult = clsData.WriteSettingsFile(txtServerAddress.Text, intPort);

            // clsSettings is updated before the result is checked, so the in-memory settings
            // change even when the file write failed.
            clsSettings.strServerAddress = txtServerAddress.Text;
            clsSettings.intServerPort = intPort;

            if (strResult != "")
            {
                DisplayAlert("Error", "Unable to save settings file: " + strResult, "OK");
                return;
            }
            DisplayAlert("Settings", "Settings Saved", "OK");
        }
    }
}
