/*
 * Caches one initializing drop zone model per joined file type id key. Create returns the model at
 * once while InitAsync runs in the cached task; Get awaits that task and clones the model for new
 * inputs, or returns null for an unknown key.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Valbera.ViewModels.Input;

namespace Valbera.ViewModels.Main.Start;

public class DropZonesViewModelFactory
{
    public DropZonesViewModelFactory() { }

    private readonly Dictionary<string, Task<DropZonesViewModel>> _taskCache = new();

    public async Task<DropZonesViewModel?> Get(List<IInputViewModel> inputs)
    {
        var key = inputs.FileTypeIdsJoined();
        if (_taskCache.ContainsKey(key))
        {
            // If InitAsync failed, awaiting the cached task rethrows that exception.
            var model = await _taskCache[key];
            return model.Clone(inputs);
        }

        return null;
    }

    public Task<DropZonesViewModel> Create(List<IInputViewModel> inputs)
    {
        var key = inputs.FileTypeIdsJoined();
        var vm = new DropZonesViewModel(inputs);
        // Calling Create again for the same key replaces the earlier cached task.
        _taskCache[key] = CreateCacheTask(vm);

        return Task.FromResult(vm);
    }

    private static async Task<DropZonesViewModel> CreateCacheTask(DropZonesViewModel model)
    {
        await model.InitAsync();
        return model;
    }
}
