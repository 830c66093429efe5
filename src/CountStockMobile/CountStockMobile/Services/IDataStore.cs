/*
 * Asynchronous store of T: add, update, delete, get one by string id, or get all with an optional
 * forced refresh.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CountStockMobile.Services
{
    public interface IDataStore<T>
    {
        Task<bool> AddItemAsync(T item);
        Task<bool> UpdateItemAsync(T item);
        Task<bool> DeleteItemAsync(string id);
        Task<T> GetItemAsync(string id);
        Task<IEnumerable<T>> GetItemsAsync(bool forceRefresh = false);
    }
}
