/*
 * Round-trips settings through StorageService's file in a per-test temp folder. One
 * SettingsService saves, either directly or through a StorageWriter queue that has to be flushed,
 * and a fresh service on the same path reads the values back.
 */
using Valbera.Core.Settings;
using Valbera.Core.Storage;

namespace Valbera.Core.Tests;

public class SettingsStorageTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "valbera-core-tests-" + Guid.NewGuid().ToString("N"));

    private string DbPath => Path.Combine(_dir, StorageService.FileName);

    public void Dispose()
    {
        // DirectoryNotFoundException derives from IOException, so a folder that was never made is
        // ignored too, as is one still held open.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    [Fact]
    public void A_saved_setting_is_read_back_by_a_new_service_on_the_same_store()
    {
        // Each service gets a factory, so it opens its own StorageService on the shared path.
        var first = new SettingsService(() => new StorageService(DbPath), null);
        first.Current.LastDirectory = "/some/folder";
        first.Current.RunCount = 3;
        first.Save();

        // A new service on the same path has no in-memory state, so what it sees came from the
        // store.
        var second = new SettingsService(() => new StorageService(DbPath), null);

        Assert.Equal("/some/folder", second.Current.LastDirectory);
        Assert.Equal(3, second.Current.RunCount);
    }

    [Fact]
    public void A_save_queued_on_the_writer_is_read_back_once_it_is_flushed()
    {
        var writer = new StorageWriter(() => new StorageService(DbPath));
        var first = new SettingsService(() => new StorageService(DbPath), null, writer);
        first.Current.FingerPrint = "queued";
        first.Save();
        // Flush has to report success within ten seconds; only then is the queued save expected to
        // be in the store.
        Assert.True(first.Flush(TimeSpan.FromSeconds(10)));

        var second = new SettingsService(() => new StorageService(DbPath), null);

        Assert.Equal("queued", second.Current.FingerPrint);
    }
}
