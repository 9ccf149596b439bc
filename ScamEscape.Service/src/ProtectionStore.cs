/*
 * Keeps the service's settings and state in memory, loads them from their files at construction
 * and saves each one back on every update. One lock guards both, so an update's read, change, save
 * and swap cannot interleave with another update. Callers pass a function from the old value to
 * the new one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ScamEscape.Core;
using ScamEscape.Core.Settings;

namespace ScamEscape.Service;

/// <summary>
/// Everything the service persists, behind one lock.
/// </summary>
public sealed class ProtectionStore
{
    private readonly Lock _lock = new();
    private AppSettings _settings = AppSettings.Load(AppPaths.SettingsFile);
    private ServiceState _state = ServiceState.Load(AppPaths.StateFile);

    public ProtectionStore()
    {
        // A settings file without Activated gets it from whether a PIN hash exists, and the result
        // is saved at once.
        if (_settings.Activated is null)
        {
            // Already-running installs keep the feature on.
            UpdateSettings(s => s with { Activated = s.PinHash is not null });
        }
    }

    public AppSettings Settings
    {
        get { using (_lock.EnterScope()) { return _settings; } }
    }

    public ServiceState State
    {
        get { using (_lock.EnterScope()) { return _state; } }
    }

    public AppSettings UpdateSettings(Func<AppSettings, AppSettings> change)
    {
        using (_lock.EnterScope())
        {
            var updated = change(_settings);
            updated.Save(AppPaths.SettingsFile);
            // The stored value changes only after Save returns, so a save that throws keeps the
            // old value.
            return _settings = updated;
        }
    }

    public ServiceState UpdateState(Func<ServiceState, ServiceState> change)
    {
        using (_lock.EnterScope())
        {
            var updated = change(_state);
            updated.Save(AppPaths.StateFile);
            return _state = updated;
        }
    }

    public HashSet<string> ActiveTrustedToolIds()
    {
        var now = DateTimeOffset.UtcNow;
        // Settings is read once under the lock, and the filtering then runs on that value outside
        // the lock.
        return Settings.TrustedTools.Where(t => t.IsActive(now))
            .Select(t => t.ToolId).ToHashSet();
    }
}
