/*
 * Holds a bindable stock item with identifiers, descriptions, prices and a quantity. RowColor
 * derives an alternating background from intRowID, so consecutive rows in a list alternate in
 * colour.
 */
namespace CountStockMobile.Models
{
    public class clsStockItem
    {
        public int intID { get; set; }
        public string strStockID { get; set; }
        public string strStockCode { get; set; }
        public string strBarcode { get; set; }
        public string strStockName { get; set; }
        public string strSize { get; set; }
        public string strPackaging { get; set; }
        public string strDepartment { get; set; }
        public double dblCostPrice { get; set; }
        public double dblSellPrice { get; set; }
        public int intQty { get; set; }
        public int intRowID { get; set; }

        public System.Drawing.Color RowColor
        {
            get
            {
                // Even values, including 0 and -2, give White. Odd values give LightGray: 3 % 2 is
                // 1, and -3 % 2 is -1, neither of which is 0.
                if (intRowID % 2 == 0)
                {
                    return System.Drawing.Color.White;
                }
                else
                {
                    return System.Drawing.Color.LightGray;
                }
            }
        }
    }
}
