using System.Threading.Tasks;

namespace tallatro.Views;

/// <summary>
/// Marker interface for top-level views whose window can receive real OS
/// activation while the view stays mounted. The host window calls
/// <see cref="RefreshAfterWindowActivatedAsync"/> after OS activation or
/// reopen so cached lists can refresh.
/// </summary>
public interface IRefreshOnWindowActivated
{
    /// <summary>
    /// Returns a Task so the host window can await the refresh of cached lists after activation.
    /// </summary>
    Task RefreshAfterWindowActivatedAsync();
}
