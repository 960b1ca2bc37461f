/*
 * Generic asynchronous add, update, delete and lookup of T items keyed by a string id, with bool
 * results for changes.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FenroMex.Services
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
