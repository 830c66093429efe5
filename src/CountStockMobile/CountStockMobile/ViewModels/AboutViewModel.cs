/*
 * Backs the About page: sets its title and exposes a command that opens a website in the device
 * browser.
 */
using System;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace CountStockMobile.ViewModels
{
    public class AboutViewModel : BaseViewModel
    {
        public AboutViewModel()
        {
            Title = "About";

            OpenWebCommand = new Command(async () => await Browser.OpenAsync("https://www.stockvendor.example"));
        }

        public ICommand OpenWebCommand { get; }
    }
}
