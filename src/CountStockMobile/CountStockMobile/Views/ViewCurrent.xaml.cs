/*
 * Shows the stock entries read from a stocktake source in this page's list under the given title,
 * loading them once when the page is built.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using CountStockMobile.Models;
using CountStockMobile.Services;

namespace CountStockMobile.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ViewCurrent : ContentPage
    {
        ObservableCollection<clsStockItem> Items { get; set; }

        public ViewCurrent(string strTitle, string strStocktakeConnectionString)
        {
            // This must run first, because it creates lvStock from the XAML.
            InitializeComponent();

            Title = strTitle;

            List<clsStockItem> oSCcurrentEntries = clsData.ReadStocktakeFile(strStocktakeConnectionString);

            Items = new ObservableCollection<clsStockItem>(oSCcurrentEntries);

            // Binding the observable collection lets the list show later changes to Items.
            lvStock.ItemsSource = Items;
        }
    }
}
