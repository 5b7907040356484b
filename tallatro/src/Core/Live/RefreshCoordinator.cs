using System;
using System.Threading.Tasks;

namespace tallatro.Core.Live;

/// <summary>
/// Runs a page's refresh one at a time. A request during a run may come after the run read its
/// data, so all such requests share one follow-up run; each returned task ends with a run that
/// started after the request.
/// </summary>
public sealed class RefreshCoordinator
{
    private readonly Func<Task> _refresh;
    private readonly object _gate = new();
    private bool _running;
    private TaskCompletionSource? _followUp;

    public RefreshCoordinator(Func<Task> refresh)
    {
        _refresh = refresh;
    }

    public Task RequestAsync()
    {
        lock (_gate)
        {
            if (_running)
            {
                _followUp ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                return _followUp.Task;
            }
            _running = true;
        }
        return RunAsync();
    }

    private async Task RunAsync()
    {
        try
        {
            await _refresh();
        }
        finally
        {
            TaskCompletionSource? next;
            lock (_gate)
            {
                next = _followUp;
                _followUp = null;
                _running = next is not null;
            }
            if (next is not null)
                _ = RunFollowUpAsync(next);
        }
    }

    private async Task RunFollowUpAsync(TaskCompletionSource done)
    {
        try
        {
            await RunAsync();
            done.SetResult();
        }
        catch (Exception ex)
        {
            done.SetException(ex);
        }
    }
}
