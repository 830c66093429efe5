/*
 * Holds the name of one stock take as a settable string.
 */
namespace CountStockMobile.Models
{
    public class clsStockTakes
    {
        public string strStockTakeName { get; set; }
    }
}
