/*
 * Sets up the about page from a new AboutViewModel, copying its title once and wiring its open-web
 * command to the learn-more button.
 */
using CountStockMobile.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CountStockMobile.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AboutPage : ContentPage
    {
        public AboutPage()
        {
            // Must run before the lines below, because it creates btnLearnMore from the XAML.
            InitializeComponent();

            AboutViewModel viewModel = new AboutViewModel();
            Title = viewModel.Title;
            btnLearnMore.Command = viewModel.OpenWebCommand;
        }
    }
}
