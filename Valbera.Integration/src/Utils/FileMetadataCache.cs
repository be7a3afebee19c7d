/*
 * Memoizes async results per file, one task per skill id, inside cache instances shared across the
 * process through a static dictionary. Get finds an instance by hashing the name, the path and the
 * current file size. A file whose length changes therefore gets a fresh instance, and a missing
 * file uses size 0. GetAsync stores the task itself, so concurrent callers for one skill id await
 * a single computation. A failed or cancelled task is removed so the next call recomputes it.
 */
using System.Collections.Concurrent;

namespace Valbera.Integration.Utils;

public class FileMetadataCache
{
    static readonly ConcurrentDictionary<int, FileMetadataCache> Caches = new();

    public static FileMetadataCache Get(string? path, string? name)
    {
        long size = 0;

        if (File.Exists(path))
        {
            var fi = new FileInfo(path);
            size = fi.Length;
        }

        // Keys are hash codes, so two triples that collide share one instance, and nothing in this
        // class removes entries from Caches.
        int key = HashCode.Combine(name, path, size);

        var entry = Caches.GetOrAdd(key, _ => new(name, path!, size));

        return entry;
    }

    public string Path { get; set; }
    public long Size { get; set; }
    public string? Name { get; set; }

    readonly ConcurrentDictionary<string, object> _metadata = new();

    private FileMetadataCache(string name, string path, long size)
    {
        Name = name;
        Path = path;
        Size = size;
    }

    public async Task<T> GetAsync<T>(string skillId, Func<CancellationToken, Task<T>> func, CancellationToken ct)
    {
        int attempt = 0;

        while (true)
        {
            ct.ThrowIfCancellationRequested();
            // GetOrAdd may run func in more than one racing thread, but only one task is stored
            // and awaited.
            var task = (Task<T>) _metadata.GetOrAdd(skillId, _ => func.Invoke(ct));
            try
            {
                // WaitAsync lets this caller stop waiting on ct while the shared task keeps
                // running.
                return await task.WaitAsync(ct);
            }
            catch (Exception) when (task.IsCanceled || task.IsFaulted)
            {
                ((ICollection<KeyValuePair<string, object>>) _metadata).Remove(new(skillId, task));
                // Removal matches this exact task, so a newer task stored by another caller
                // survives. A cancellation not caused by ct gets one retry; anything else
                // rethrows.
                if (task.IsCanceled && !ct.IsCancellationRequested && attempt == 0)
                {
                    attempt++;
                    continue;
                }

                throw;
            }
        }
    }
    
    /// <summary>
    /// This overload takes no token and has no retry; any failure removes the stored task and
    /// rethrows.
    /// </summary>
    public async Task<T> GetAsync<T>(string skillId, Func<Task<T>> func)
    {
        var task = (Task<T>) _metadata.GetOrAdd(skillId, _ => func.Invoke());
        try
        {
            return await task;
        }
        catch
        {
            ((ICollection<KeyValuePair<string, object>>) _metadata).Remove(new(skillId, task));
            throw;
        }
    }
}
