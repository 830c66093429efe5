/*
 * Holds an item's id, text and description as settable strings.
 */
namespace CountStockMobile.Models
{
    public class Item
    {
        public string Id { get; set; }
        public string Text { get; set; }
        public string Description { get; set; }
    }
}
