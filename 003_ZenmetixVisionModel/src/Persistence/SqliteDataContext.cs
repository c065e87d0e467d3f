/*
 * Opens a SQLite file in a folder under the app data directory and offers generic fetch, add,
 * update, delete and lookup calls on it. The constructor blocks until Initialize has opened the
 * connection and created any missing table for [Table] types in this assembly. Every other method
 * assumes that connection already exists.
 */
using System.Reflection;
using SQLite;

namespace Zenmetix.Vision.Model.Persistence;

public class SqliteDataContext : IDataContext
{
    private SQLiteAsyncConnection? _connection;

    public SqliteDataContext()
    {
        // Task.Run moves the async work off the calling thread before Wait blocks, which avoids a
        // deadlock on a UI synchronization context. Any failure arrives wrapped in an
        // AggregateException.
        Task.Run(Initialize).Wait();
    }

    public async Task Initialize()
    {
        var baseDir = Path.Combine(FileSystem.AppDataDirectory, "QualatoAutomation");
        Directory.CreateDirectory(baseDir);
        var dbPath = Path.Combine(baseDir, "netxvision.db3");
        try
        {
            _connection = new SQLiteAsyncConnection(dbPath);
        }
        catch (Exception exception)
        {
            throw new DataContextException($"Could not open SQLite database connection to file [{dbPath}].",
                exception);
        }
        
        await CreateTables();
    }

    public async Task<IEnumerable<T>> Fetch<T>() where T : new()
    {
        try
        {
            // Awaiting inside the try means errors raised while the query runs are wrapped as
            // well.
            return await _connection!.Table<T>().ToListAsync();
        }
        catch (Exception exception)
        {
            throw new DataContextException($"Could not fetch items of type [{typeof(T)}].", exception);
        }
    }

    public Task Add<T>(T item)
    {
        try
        {
            // The Task is returned unawaited, so only exceptions thrown while starting the call
            // become a DataContextException. A failure during the insert itself reaches the
            // caller's await as is, and Update, Delete, DeleteAll and Get behave the same way.
            return _connection!.InsertAsync(item!);
        }
        catch (Exception exception)
        {
            throw new DataContextException($"Could not add item [{item}].", exception);
        }
    }

    public Task Update<T>(T item)
    {
        try
        {
            return _connection!.UpdateAsync(item!);
        }
        catch (Exception exception)
        {
            throw new DataContextException($"Could not update item [{item}].", exception);
        }
    }

    public Task Delete<T>(T item)
    {
        try
        {
            return _connection!.DeleteAsync(item!);
        }
        catch (Exception exception)
        {
            throw new DataContextException($"Could not delete item [{item}].", exception);
        }
    }

    public Task DeleteAll<T>()
    {
        try
        {
            return _connection!.DeleteAllAsync<T>();
        }
        catch (Exception exception)
        {
            throw new DataContextException($"Could not delete items.", exception);
        }
    }

    public Task<T> Get<T>(int id) where T : new()
    {
        try
        {
            return _connection!.FindAsync<T>(id);
        }
        catch (Exception exception)
        {
            throw new DataContextException($"Could get item with ID [{id}].", exception);
        }
    }

    private async Task CreateTables()
    {
        var createableTypes = Assembly.GetExecutingAssembly().GetTypes()
            .Where(t => t.GetCustomAttributes(typeof(TableAttribute), true).Length > 0);
        foreach (var table in createableTypes)
        {
            // Tables are looked up by class name, which equals the [Table] names on CertificatePin
            // and ConfigurationProfile. An empty column list means the table is absent, and
            // existing tables are left unchanged.
            var tableInfo = await _connection!.GetTableInfoAsync(table.Name);
            if (tableInfo.Count == 0)
            {
                await _connection.CreateTablesAsync(CreateFlags.AutoIncPK, table);
            }
        }
    }
}
