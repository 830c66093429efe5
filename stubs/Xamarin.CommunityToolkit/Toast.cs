// Stand-in for Xamarin.CommunityToolkit: a toast, shown on the device's screen.
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Xamarin.CommunityToolkit.Extensions
{
    public static class NavigableElementExtensions
    {
        public static Task DisplayToastAsync(this VisualElement element, string message, int durationMilliseconds = 3000)
        {
            DeviceScreen.Show("Toast " + message);
            return Task.CompletedTask;
        }
    }
}
