/*
 * Asynchronous generic store with an Initialize step and fetch, add, update, delete, delete-all
 * and get-by-integer-id per type; read types need a parameterless constructor.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zenmetix.Vision.Model.Persistence;

public interface IDataContext
{
    Task Initialize();

    Task<IEnumerable<T>> Fetch<T>() where T : new();

    Task Add<T>(T item);

    Task Update<T>(T item);

    Task Delete<T>(T item);

    Task DeleteAll<T>();

    Task<T> Get<T>(int id) where T : new();
}
