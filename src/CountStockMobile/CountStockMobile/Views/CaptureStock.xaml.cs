/*
 * This page captures stock-take counts. The user types or scans a stock ID, code or barcode, and
 * clsData.SearchIDCodeBarcode looks it up. Matches are shown one at a time with Previous/Next, and
 * a typed quantity is saved through clsData.AddStocktakeRecord using the connection string set by
 * SetConnectionandTitle. The Search and Camera buttons clear the static clsSettings.siDetails and
 * strCode before opening their pages. OnAppearing then applies whatever those fields hold when
 * this page shows again. Saved records take their item fields from the on-screen labels, not from
 * lstDetails.
 */
using CountStockMobile.Models;
using CountStockMobile.Services;
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CountStockMobile.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CaptureStock : ContentPage
    {
        /// <summary>
        /// lstDetails holds the matches from the last lookup, and intIDHolder is the index of the
        /// one on screen (-1 when nothing is shown).
        /// </summary>
        private List<clsStockItem> lstDetails = new List<clsStockItem>();
        private int intIDHolder = 0;
        /// <summary>
        /// Stays "" until SetConnectionandTitle runs; it is passed to AddStocktakeRecord and to the
        /// ViewCurrent page.
        /// </summary>
        public string strConnectionString = "";

        public CaptureStock()
        {
            InitializeComponent();
            txtStockID.Unfocused += TxtStockID_Unfocused;
            txtStockID.Completed += TxtStockID_Completed;
            btnNext.Clicked += BtnNext_Clicked;
            btnPrevious.Clicked += BtnPrevious_Clicked;
            btnCamera.Clicked += BtnCamera_Clicked;
            btnSearch.Clicked += BtnSearch_Clicked;
            btnAdd.Clicked += BtnAdd_Clicked;
            btnViewCurrent.Clicked += BtnViewCurrent_Clicked;
            btnLoad.Clicked += BtnLoad_Clicked;
            btnSaveExit.Clicked += BtnSaveExit_Clicked;
            txtQty.Completed += TxtQty_Completed;

            // Registers this page in clsSettings and clears strCode so the first OnAppearing does
            // not load a leftover code.
            clsSettings.frmCaptureStock = this;
            clsSettings.strCode = "";
        }

        private async void BtnSaveExit_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopAsync();
        }

        private void BtnLoad_Clicked(object sender, EventArgs e)
        {
            // Reuses the Completed handler, so Load clears the shared clsSettings values and looks
            // up whatever is typed in txtStockID.
            TxtStockID_Completed(sender, e);
        }

        public void SetConnectionandTitle(string sqlStocktakeConnectionString, string strTitle)
        {
            strConnectionString = sqlStocktakeConnectionString;
            Title = strTitle;
        }

        /// <summary>
        /// Overload taking an object state; it queues the parameterless version on the main thread
        /// because that version updates controls.
        /// </summary>
        private void UpdateDataImport(object state)
        {
            Device.BeginInvokeOnMainThread(UpdateDataImport);
        }

        /// <summary>
        /// siDetails takes precedence: when it is set, strCode is not examined on this call.
        /// </summary>
        private void UpdateDataImport()
        {
            if (clsSettings.siDetails != null)
            {
                PopulateStockItem();
                return;
            }

            if (clsSettings.strCode != "")
            {
                txtStockID.Text = clsSettings.strCode;
                // strCode is cleared before validation so a later reappearance does not apply the
                // same code again.
                clsSettings.strCode = "";
                ValidateStockID();
            }
        }

        private void BtnViewCurrent_Clicked(object sender, EventArgs e)
        {
            Navigation.PushAsync(new ViewCurrent(Title, strConnectionString));
        }

        private void TxtQty_Completed(object sender, EventArgs e)
        {
            AddRecord();
        }

        private void BtnAdd_Clicked(object sender, EventArgs e)
        {
            AddRecord();
        }

        private void AddRecord()
        {
            // Only an exactly empty entry is rejected here. The record itself is built from the
            // labels, so an entry whose lookup failed has already cleared them.
            if (txtStockID.Text == "")
            {
                DisplayAlert("ERROR", "Invalid Stock ID", "OK");
                txtStockID.Focus();
                return;
            }

            // Prices are read back from the label text written by ToString. A blank label, as
            // after ClearStockItem, becomes 0.
            if (!double.TryParse(lblCostPrice.Text, out double dblCostPrice))
            {
                dblCostPrice = 0.00;
            }

            if (!double.TryParse(lblSellPrice.Text, out double dblSellPrice))
            {
                dblSellPrice = 0.00;
            }

            // The quantity must be a whole number, so "2.5" or "" shows an error and returns focus
            // to the quantity field.
            if (!int.TryParse(txtQty.Text, out int intQty))
            {
                DisplayAlert("ERROR", "Invalid Quantity Amount", "OK");
                txtQty.Focus();
                return;
            }

            string strMessage = clsData.AddStocktakeRecord(lblStockID.Text,
                                         lblStockCode.Text,
                                         lblStockBarcode.Text,
                                         lblStockName.Text,
                                         lblSize.Text,
                                         lblPackaging.Text,
                                         lblDepartment.Text,
                                         dblCostPrice,
                                         dblSellPrice,
                                         intQty,
                                         strConnectionString);
            // AddStocktakeRecord reports success with an empty message; only then is the screen
            // reset for the next item.
            if (strMessage == "")
            {
                ClearScreen();
            }
            else
            {
                DisplayAlert("Error", strMessage, "OK");
            }
        }

        private void ClearScreen()
        {
            txtStockID.Text = "";
            txtQty.Text = "";
            ClearStockItem();
            txtStockID.Focus();
        }

        private async void BtnSearch_Clicked(object sender, EventArgs e)
        {
            // Clearing both shared fields before opening Search means that, on return,
            // UpdateDataImport acts only on values set while Search was open.
            clsSettings.siDetails = null;
            txtStockID.Text = "";
            clsSettings.strCode = "";

            var PopupPage = new Search();
            await Navigation.PushAsync(PopupPage);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // OnAppearing also runs when a pushed or modal page closes, which is how Search and
            // Scanner results reach this page.
            Device.BeginInvokeOnMainThread(UpdateDataImport);
        }

        private void BtnCamera_Clicked(object sender, EventArgs e)
        {
            clsSettings.siDetails = null;
            txtStockID.Text = "";
            clsSettings.strCode = "";
            OpenCamera();
        }

        private async void OpenCamera()
        {
            var customModalPopupPage = new Scanner();
            await Navigation.PushModalAsync(customModalPopupPage);
        }

        /// <summary>
        /// After ClearStockItem intIDHolder is -1, and the list is empty, so Previous and Next do
        /// nothing until a lookup succeeds.
        /// </summary>
        private void BtnPrevious_Clicked(object sender, EventArgs e)
        {
            if (lstDetails.Count > 0)
            {
                if (intIDHolder - 1 >= 0)
                {
                    DisplayStockItem(intIDHolder - 1);
                }
            }
        }

        private void BtnNext_Clicked(object sender, EventArgs e)
        {
            if (lstDetails.Count > 0)
            {
                if (intIDHolder + 1 < lstDetails.Count)
                {
                    DisplayStockItem(intIDHolder + 1);
                }
            }
        }

        private void TxtStockID_Unfocused(object sender, FocusEventArgs e)
        {
            clsSettings.siDetails = null;
            clsSettings.strCode = "";
            ValidateStockID();
        }

        private void TxtStockID_Completed(object sender, EventArgs e)
        {
            clsSettings.siDetails = null;
            clsSettings.strCode = "";
            ValidateStockID();
        }

        private void ValidateStockID()
        {
            ClearStockItem();

            // Spaces are ignored only when testing for an empty entry; the lookup receives the
            // text unchanged.
            if (txtStockID.Text.Replace(" ", "") != "")
            {
                lstDetails = clsData.SearchIDCodeBarcode(txtStockID.Text);
                // A 12-character entry with no match is retried with a leading zero. For example,
                // "123456789012" is retried as "0123456789012", and on a hit the text box is
                // updated to the 13-character form.
                if (lstDetails != null && lstDetails.Count == 0 && txtStockID.Text.Length == 12)
                {
                    lstDetails = clsData.SearchIDCodeBarcode("0" + txtStockID.Text);
                    if (lstDetails.Count > 0)
                    {
                        //If a result is found, change the value of the barcode textbox
                        txtStockID.Text = "0" + txtStockID.Text;
                    }
                }
                if (lstDetails != null && lstDetails.Count > 0)
                {
                    // The first match is shown and focus moves to quantity so the count can be
                    // typed straight away.
                    DisplayStockItem(0);
                    txtQty.Focus();
                }
                else
                {
                    ClearStockItem();
                    DisplayAlert("Capture Stock", "Code not found", "OK");

                    // A failed code is wiped from the entry box so the next scan or typed code
                    // starts fresh.
                    txtStockID.Text = "";
                    txtStockID.Focus();
                }
            }
            else
            {
                ClearStockItem();
            }
        }

        private void ClearStockItem()
        {
            // Empties the current list object in place, then -1 marks that no item is shown.
            lstDetails.Clear();
            intIDHolder = -1;
            lblStockID.Text = "";
            lblStockCode.Text = "";
            lblStockBarcode.Text = "";
            lblStockName.Text = "";
            lblSize.Text = "";
            lblPackaging.Text = "";
            lblDepartment.Text = "";
            lblCostPrice.Text = "";
            lblSellPrice.Text = "";
            lblCounter.Text = "0/0";
            lblCounter.BackgroundColor = Color.White;
        }
        private void DisplayStockItem(int intID)
        {
            // The index is stored before the guards, but both guarded cases end in ClearStockItem,
            // which resets it to -1. Callers must pass either a value in 0..Count-1 or one of
            // those two cases.
            intIDHolder = intID;
            if (intID == -1)
            {
                ClearStockItem();
                return;
            }
            if (intID == lstDetails.Count)
            {
                ClearStockItem();
                return;
            }

            lblStockID.Text = lstDetails[intID].strStockID;
            lblStockCode.Text = lstDetails[intID].strStockCode;
            lblStockBarcode.Text = lstDetails[intID].strBarcode;
            lblStockName.Text = lstDetails[intID].strStockName;
            lblSize.Text = lstDetails[intID].strSize;
            lblPackaging.Text = lstDetails[intID].strPackaging;
            lblDepartment.Text = lstDetails[intID].strDepartment;
            lblCostPrice.Text = lstDetails[intID].dblCostPrice.ToString();
            lblSellPrice.Text = lstDetails[intID].dblSellPrice.ToString();
            // Shows the position among matches; for example, the second of three shows "2/3". The
            // counter turns red whenever more than one item matched the entry.
            lblCounter.Text = (intID + 1).ToString() + "/" + lstDetails.Count.ToString();

            if (lstDetails.Count > 1)
            {
                lblCounter.BackgroundColor = Color.Red;
            }
            else
            {
                lblCounter.BackgroundColor = Color.White;
            }
        }

        /// <summary>
        /// Fills the labels from the item in siDetails and shows "1/1", while lstDetails stays
        /// empty, so Previous and Next do not move. The entry box gets the stock ID, so a later
        /// Completed or Unfocused event looks the item up again by ID.
        /// </summary>
        private void PopulateStockItem()
        {
            ClearStockItem();

            lblCounter.Text = "1/1";

            txtStockID.Text = clsSettings.siDetails.strStockID;
            lblStockID.Text = clsSettings.siDetails.strStockID;
            lblStockCode.Text = clsSettings.siDetails.strStockCode;
            lblStockBarcode.Text = clsSettings.siDetails.strBarcode;
            lblStockName.Text = clsSettings.siDetails.strStockName;
            lblSize.Text = clsSettings.siDetails.strSize;
            lblPackaging.Text = clsSettings.siDetails.strPackaging;
            lblDepartment.Text = clsSettings.siDetails.strDepartment;
            lblCostPrice.Text = clsSettings.siDetails.dblCostPrice.ToString();
            lblSellPrice.Text = clsSettings.siDetails.dblSellPrice.ToString();

            txtQty.Focus();
            // Cleared after use so the next OnAppearing does not repopulate the same item.
            clsSettings.siDetails = null;
        }
    }
}
