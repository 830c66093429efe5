/*
 * Stock search page: pressing Enter in the text box or tapping the search button runs the same
 * search, whose results replace the list shown, and tapping a result stores it in
 * clsSettings.siDetails and closes the page by popping it off the navigation stack.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CountStockMobile.Models;
using CountStockMobile.Services;
using Xamarin.Forms.Xaml;
using Xamarin.Forms;

namespace CountStockMobile.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Search : ContentPage
    {
        ObservableCollection<clsStockItem> Items { get; set; }
        public Search()
        {
            InitializeComponent();

            btnSearch.Clicked += BtnSearch_Clicked;

            Items = new ObservableCollection<clsStockItem>();
            this.txtSearch.Completed += TxtSearch_Completed;

            lvStock.ItemsSource = Items;

            txtSearch.TabIndex = 0;
        }

        protected async override void OnAppearing()
        {
            base.OnAppearing();

            // Focus is requested only after a half-second wait, and the call is sent to the main
            // thread.
            await Task.Delay(500);
            Device.BeginInvokeOnMainThread(() =>
            {
                txtSearch.Focus();
            });
        }
        private void TxtSearch_Completed(object sender, EventArgs e)
        {
            DoSearch();
        }
        private void BtnSearch_Clicked(object sender, EventArgs e)
        {
            DoSearch();
        }

        private async void DoSearch()
        {
            List<clsStockItem> tmpItems = clsData.SearchAllStock(txtSearch.Text);
            // A null result shows an empty list, while more than 1000 results keeps the previous
            // list and returns focus to the box so the text can be changed.
            if (tmpItems == null)
            {
                Items = new ObservableCollection<clsStockItem>();
            }
            else if (tmpItems.Count > 1000)
            {
                await DisplayAlert("Search", "Search returned more than 1000 results. Please refign your search", "OK");
                txtSearch.Focus();
            }
            else
            {
                Items = new ObservableCollection<clsStockItem>(tmpItems);
            }

            // Items is replaced with a new collection rather than refilled, so the list must be
            // rebound to show it.
            lvStock.ItemsSource = Items;
        }

        async void Handle_ItemTapped(object sender, Xamarin.Forms.ItemTappedEventArgs e)
        {
            if (e.Item == null) return;

            clsSettings.siDetails = (clsStockItem)e.Item;
            //reset selectedindex
            ((ListView)sender).SelectedItem = null;

            await Navigation.PopAsync();
        }
    }

}
