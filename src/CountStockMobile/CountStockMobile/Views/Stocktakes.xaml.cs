/*
 * Lists the stock-count SQLite files saved under the documents folder for the location chosen in
 * the picker, and opens either an existing file or a newly created one in the shared capture page.
 * The picker is filled from clsData.GetLocations only while nothing is selected, so a chosen
 * location survives returning to the page. Each appearance and each new pick rebuilds the list
 * from the files on disk. Both opening paths pass a connection string and title to
 * clsSettings.frmCaptureStock, set clsSettings.boolIsCreatingStocktake to true and push that page.
 * OnAppearing clears the flag again when the user comes back.
 */
using CountStockMobile.Models;
using CountStockMobile.Services;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CountStockMobile.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Stocktakes : ContentPage
    {
        ObservableCollection<clsStockTakes> Items { get; set; }

        public Stocktakes()
        {
            InitializeComponent();

            pkLocation.SelectedIndexChanged += PkLocation_SelectedIndexChanged;
            btnNewStocktake.Clicked += BtnNewStocktake_Clicked;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            clsSettings.boolIsCreatingStocktake = false;
            if (pkLocation.SelectedIndex == -1)
            {
                pkLocation.ItemsSource = clsData.GetLocations();
            }
            LoadStocktakes();
        }

        private void PkLocation_SelectedIndexChanged(object sender, EventArgs e)
        {
            LoadStocktakes();
        }

        private void LoadStocktakes()
        {
            // A fresh collection is made on each call, so rows from a previously chosen location
            // never linger in the list.
            Items = new ObservableCollection<clsStockTakes>();
            // The path is built before the index check, so with no location it simply ends in
            // "/Stocktakes/". The check below then skips the listing.
            DirectoryInfo diStocktakeDir = new DirectoryInfo(clsSettings.strDocumentsPath + "/Stocktakes/" + pkLocation.SelectedItem);
            if (pkLocation.SelectedIndex != -1 && diStocktakeDir.Exists)
            {
                foreach (FileInfo finfo in diStocktakeDir.GetFiles("*.sqlite"))
                {
                    // Only the base name is kept, so "March.sqlite" lists as "March".
                    // Handle_ItemTapped rebuilds the full path from that name.
                    Items.Add(new clsStockTakes { strStockTakeName = Path.GetFileNameWithoutExtension(finfo.Name) });
                }
            }
            lvStocktakes.ItemsSource = Items;
        }

        private async void BtnNewStocktake_Clicked(object sender, EventArgs e)
        {
            if (pkLocation.SelectedIndex == -1)
            {
                await DisplayAlert("ERROR", "Please choose a location", "OK");
                return;
            }

            if (string.IsNullOrWhiteSpace(txtStocktakeName.Text))
            {
                await DisplayAlert("ERROR", "Please enter a name for the stock count", "OK");
                txtStocktakeName.Focus();
                return;
            }

            string strName = txtStocktakeName.Text;
            string strConnectionString = clsData.CreateNewStockFile(strName, pkLocation.SelectedItem.ToString());
            // An empty result is treated as failure, and any other value is passed on as the
            // connection string.
            if (strConnectionString == "")
            {
                await DisplayAlert("Error", "Unable to create the stock count file", "OK");
                return;
            }

            // The name is cleared only after success, so a failed attempt keeps the typed name for
            // another try.
            txtStocktakeName.Text = "";
            await OpenStocktake(strConnectionString, strName);
        }

        async void Handle_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            if (e.Item == null) return;

            string strName = ((clsStockTakes)e.Item).strStockTakeName;
            //reset selectedindex
            ((ListView)sender).SelectedItem = null;

            // The path follows the same layout as the listing,
            // documents/Stocktakes/<location>/<name>.sqlite, prefixed with "Data Source=".
            await OpenStocktake("Data Source=" + clsSettings.strDocumentsPath + "/Stocktakes/" + pkLocation.SelectedItem + "/" + strName + ".sqlite", strName);
        }

        private Task OpenStocktake(string strConnectionString, string strTitle)
        {
            // The connection and title are handed over before the push, so the capture page has
            // them when it appears.
            clsSettings.frmCaptureStock.SetConnectionandTitle(strConnectionString, strTitle);
            clsSettings.boolIsCreatingStocktake = true;
            return Navigation.PushAsync(clsSettings.frmCaptureStock);
        }
    }
}
