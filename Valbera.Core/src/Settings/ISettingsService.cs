using Valbera.Core.Storage.Models;

namespace Valbera.Core.Settings;

/// <summary>
/// Settings are read through Current and persisted with Save; by default, SaveAsync saves
/// synchronously and Flush reports success immediately.
/// </summary>
public interface ISettingsService
{
	ClientSettings Current { get; }

	void Save();

	Task SaveAsync() { Save(); return Task.CompletedTask; }

	// so we can make sure that by the time we shutdown the last settings
	bool Flush(TimeSpan timeout) => true;
}
