using System.Threading;
using Valbera.Core.Storage;
using Valbera.Core.Storage.Models;
using LiteDB;

namespace Valbera.Core.Settings;

public class SettingsService : ISettingsService
{
	private readonly Func<StorageService> _storageFactory;
	private readonly ISettingsUpgrader    _settingsUpgrader;
	private readonly StorageWriter?       _writer;

	private readonly object _loadLock = new();
	private ClientSettings  _settings;
	private long            _savedVersion;

	public ClientSettings Current
	{
		get
		{
			// Fast path without locking once loaded; the lock below ensures storage is opened and
			// upgraded only once.
			if(_settings is not null)
				return _settings;

			lock(_loadLock)
			{
				if(_settings is null)
				{
					using var storage = _storageFactory();
					_settings = storage.ClientSettings.Instance(_settingsUpgrader);
				}

				return _settings;
			}
		}
	}

	/// <summary>
	/// Loads settings off-thread so the first read on the UI thread finds them
	/// already materialized.
	/// </summary>
	public Task Preload() => Task.Run(() =>
	{
		try
		{
			_ = Current;
		}
		catch
		{
			// errors surface where settings are actually read
		}
	});

	/// <summary>
	/// Completes when the last background save is durable. Non-persistent test
	/// instances return an already completed task.
	/// </summary>
	internal Task LastSave { get; private set; } = Task.CompletedTask;

	public SettingsService(Func<StorageService> storageFactory, ISettingsUpgrader settingsUpgrader, StorageWriter? writer = null)
	{
		_storageFactory = storageFactory;
		_settingsUpgrader = settingsUpgrader;
		_writer = writer;
	}

	public void Save()
	{
		// With a writer, saves go to the background queue and return before they are durable; use
		// SaveAsync or Flush to wait.
		if(_writer is not null)
		{
			SaveInBackground();
			return;
		}

		try
		{
			using var storage = _storageFactory();
			storage.ClientSettings.Update(Current);
		}
		catch(Exception ex)
		{
			// A failed save is reported, not thrown, so callers keep running with the in-memory
			// settings.
			ErrorReporter.Report(ex).Submit();
		}
	}

	public Task SaveAsync()
	{
		Save();
		// Without a writer the save above already ran synchronously.
		return _writer is null ? Task.CompletedTask : LastSave;
	}

	/// <summary>
	/// True when there is no writer, since nothing is pending.
	/// </summary>
	public bool Flush(TimeSpan timeout) => _writer?.Flush(timeout) ?? true;

	private void SaveInBackground()
	{
		BsonDocument snapshot;
		try
		{
			// The snapshot is taken now, so later edits to Current do not leak into this queued
			// write.
			snapshot = BsonMapper.Global.ToDocument(Current);
		}
		catch(Exception ex)
		{
			ErrorReporter.Report(ex).Submit();
			return;
		}

		// a newer save supersedes an older queued one
		var version = Interlocked.Increment(ref _savedVersion);
		LastSave = _writer!.Enqueue(db =>
		{
			if(Interlocked.Read(ref _savedVersion) != version)
				return;

			db.Database.GetCollection("ClientSettings").Update(snapshot);
		});
	}
}
