using Xamarin.Forms.Xaml;

namespace CountStockMobile.Models
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public class clsStockTakes
    {
        public string strStockTakeName { get; set; }
    }
}
