/*
 * Coalesces saves of one value: SaveAsync records the newest value and, if no save is running,
 * starts a loop that calls the save delegate until the saved value equals the newest one. Callers
 * arriving meanwhile get the same running task.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace tallatro.Services;

/// <summary>
/// Serializes saves of a single settings value while always persisting the latest desired value.
/// </summary>
public sealed class AsyncSettingSaver<T>
    where T : class
{
    private readonly Func<T, Task> _save;
    private T? _saved;
    private T? _desired;
    private Task? _running;

    public AsyncSettingSaver(Func<T, Task> save)
    {
        _save = save;
    }

    public bool IsSaving => _running is { IsCompleted: false };

    /// <summary>
    /// Marks a value as already persisted, so a later SaveAsync with an equal value writes nothing.
    /// </summary>
    public void SetSavedValue(T value)
    {
        _saved = _desired = value;
    }

    public Task SaveAsync(T value)
    {
        _desired = value;

        if (IsSaving)
            return _running!;

        return _running = FlushAsync();
    }

    private async Task FlushAsync()
    {
        while (_desired != null && !EqualityComparer<T>.Default.Equals(_saved, _desired))
        {
            var value = _desired;
            await _save(value);
            _saved = value;
        }
    }
}
