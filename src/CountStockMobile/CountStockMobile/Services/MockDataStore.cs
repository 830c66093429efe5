/*
 * Keeps an in-memory list of Item, seeded with six entries, behind the asynchronous
 * IDataStore<Item> methods; each method works on the list directly and returns an
 * already-completed task through Task.FromResult, so changes last only as long as the instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using CountStockMobile.Models;

namespace CountStockMobile.Services
{
    public class MockDataStore : IDataStore<Item>
    {
        readonly List<Item> items;


        public MockDataStore()
        {
            items = new List<Item>()
            {
                new Item { Id = Guid.NewGuid().ToString(), Text = "First item", Description="This is an item description." },
                new Item { Id = Guid.NewGuid().ToString(), Text = "Second item", Description="This is an item description." },
                new Item { Id = Guid.NewGuid().ToString(), Text = "Third item", Description="This is an item description." },
                new Item { Id = Guid.NewGuid().ToString(), Text = "Fourth item", Description="This is an item description." },
                new Item { Id = Guid.NewGuid().ToString(), Text = "Fifth item", Description="This is an item description." },
                new Item { Id = Guid.NewGuid().ToString(), Text = "Sixth item", Description="This is an item description." }
            };
        }

        /// <summary>
        /// Appends without checking the Id, so two items can share one, and always reports true.
        /// </summary>
        public async Task<bool> AddItemAsync(Item item)
        {
            items.Add(item);

            return await Task.FromResult(true);
        }

        public async Task<bool> UpdateItemAsync(Item item)
        {
            // When no item has this Id, oldItem is null and nothing is removed, so the update
            // still appends the new item. The replacement goes to the end of the list, which
            // changes the order.
            var oldItem = items.Where((Item arg) => arg.Id == item.Id).FirstOrDefault();
            items.Remove(oldItem);
            items.Add(item);

            return await Task.FromResult(true);
        }

        public async Task<bool> DeleteItemAsync(string id)
        {
            // An unknown id removes nothing, yet the method still returns true.
            var oldItem = items.Where((Item arg) => arg.Id == id).FirstOrDefault();
            items.Remove(oldItem);

            return await Task.FromResult(true);
        }

        public async Task<Item> GetItemAsync(string id)
        {
            // Yields null when no item has the id.
            return await Task.FromResult(items.FirstOrDefault(s => s.Id == id));
        }

        public async Task<IEnumerable<Item>> GetItemsAsync(bool forceRefresh = false)
        {
            // forceRefresh is ignored; the list object itself is returned, so the caller sees
            // later adds and removes.
            return await Task.FromResult(items);
        }
    }
}
