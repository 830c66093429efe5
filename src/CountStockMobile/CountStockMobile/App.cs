/*
 * Builds the app's main page: a tab bar holding the dashboard, stock counts, settings and about
 * pages, each wrapped in its own navigation stack so it can push further pages.
 */
using CountStockMobile.Views;
using Xamarin.Forms;

namespace CountStockMobile
{
    public class App : Application
    {
        public App()
        {
            MainPage = new TabbedPage
            {
                Children =
                {
                    new NavigationPage(new Dashboard()),
                    new NavigationPage(new Stocktakes()),
                    new NavigationPage(new Settings()),
                    new NavigationPage(new AboutPage())
                }
            };
        }
    }
}
