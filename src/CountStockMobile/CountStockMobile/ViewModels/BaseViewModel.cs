/*
 * A view-model base that carries only a settable page title.
 */
namespace CountStockMobile.ViewModels
{
    public class BaseViewModel
    {
        public string Title { get; set; }
    }
}
