using LiteDB;
using Valbera.Core.Settings;
using Valbera.Core.Storage.Models;

namespace Valbera.Core.Storage
{
	/// <summary>
	/// The local database (LiteDB) in the user's app data folder: the client settings document and
	/// the recorded command interests. Open one per use and dispose it.
	/// </summary>
	public class StorageService : IDisposable
	{
		public const string FileName = "valbera001.db";

		public StorageService() : this(Path.Combine(CoreUtils.GetUserAppDataPath(), FileName))
		{
		}

		public StorageService(string path)
		{
			var directory = Path.GetDirectoryName(path);
			if (!string.IsNullOrEmpty(directory))
			{
				Directory.CreateDirectory(directory);
			}

			// Shared mode: several instances (the settings service, the background writer, other
			// processes) may open the same file.
			Database = new LiteDatabase(new ConnectionString { Filename = path, Connection = ConnectionType.Shared }, BsonMapper.Global);
			ClientSettings = new ClientSettingsStore(Database.GetCollection<ClientSettings>("ClientSettings"));
			CommandInterests = new CommandInterestsStore(Database.GetCollection<CommandInterest>("CommandInterests"));
		}

		public LiteDatabase Database { get; }
		public ClientSettingsStore ClientSettings { get; }
		public CommandInterestsStore CommandInterests { get; }

		public void Dispose()
		{
			Database.Dispose();
		}

		public class ClientSettingsStore
		{
			private readonly ILiteCollection<ClientSettings> _collection;

			internal ClientSettingsStore(ILiteCollection<ClientSettings> collection)
			{
				_collection = collection;
			}

			public ILiteQueryable<ClientSettings> Query() => _collection.Query();

			/// <summary>
			/// The stored settings document, created on first use, after the upgrader had its say.
			/// </summary>
			public ClientSettings Instance(ISettingsUpgrader settingsUpgrader)
			{
				var settings = _collection.Query().FirstOrDefault();
				if (settings == null)
				{
					settings = new ClientSettings();
					_collection.Insert(settings);
				}

				if (settingsUpgrader != null)
				{
					settingsUpgrader.UpgradeSettings(settings);
					_collection.Update(settings);
				}

				return settings;
			}

			public void Update(ClientSettings settings)
			{
				if (settings.Id == null)
				{
					_collection.Insert(settings);
				}
				else
				{
					_collection.Upsert(settings);
				}
			}
		}

		public class CommandInterestsStore
		{
			private readonly ILiteCollection<CommandInterest> _collection;

			internal CommandInterestsStore(ILiteCollection<CommandInterest> collection)
			{
				_collection = collection;
				_collection.EnsureIndex(e => e.FileTypeId);
			}

			/// <summary>
			/// Records an interest in the command for each file type; a repeated interest only moves
			/// its time forward.
			/// </summary>
			public void Add(IEnumerable<string> fileTypeIds, string command, string category, bool isExternal = false)
			{
				foreach (var fileTypeId in fileTypeIds.Distinct())
				{
					var existing = _collection.FindOne(e => e.FileTypeId == fileTypeId && e.Command == command && e.Category == category);
					if (existing != null)
					{
						existing.LastInterest = DateTime.Now;
						existing.IsExternal = existing.IsExternal && isExternal;
						_collection.Update(existing);
						continue;
					}

					_collection.Insert(new CommandInterest
					{
						FileTypeId = fileTypeId,
						Command = command,
						Category = category,
						IsExternal = isExternal,
						LastInterest = DateTime.Now
					});
				}
			}

			/// <summary>
			/// The latest interests for the file types in the category, newest first, one per command.
			/// </summary>
			public IEnumerable<CommandInterest> Get(IEnumerable<string> fileTypeIds, string category, int max)
			{
				var ids = fileTypeIds.ToArray();
				return _collection.Find(e => e.Category == category)
					.Where(e => ids.Contains(e.FileTypeId))
					.OrderByDescending(e => e.LastInterest)
					.GroupBy(e => e.Command)
					.Select(e => e.First())
					.Take(max)
					.ToList();
			}
		}
	}
}
