// Stand-in for Xamarin.Essentials: the device's name, and the phone's browser, which shows the address on the
// device's screen and opens no connection.
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Xamarin.Essentials
{
    public static class DeviceInfo
    {
        public static string Name => Environment.MachineName;
    }

    public static class Browser
    {
        public static Task OpenAsync(string uri)
        {
            DeviceScreen.Show("Browser " + uri);
            return Task.CompletedTask;
        }
    }
}
