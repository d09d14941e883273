/*
 * Keeps the device auth token in the settings store and gates access behind a one-time
 * initialization signal. Until Initialize is called, reads and writes throw, and
 * WaitForInitialization lets callers await that point. Each write or reset raises
 * AuthTokenChanged.
 */
using Norlalor.LabelPrinterDesktop.Core.Settings;

namespace Norlalor.LabelPrinterDesktop.Core.Server.Auth;

public class AuthTokenStore : IAuthTokenStore
{
    /// <summary>
    /// Starting with an empty handler means the event can be raised without a null check.
    /// </summary>
    public event EventHandler AuthTokenChanged = (_, _) => { };
    private readonly ISettingsStore _settingsStore;
    private readonly TaskCompletionSource _initializationTcs = new();

    public AuthTokenStore(ISettingsStore settingsStore)
    {
        _settingsStore = settingsStore;
    }

    /// <summary>
    /// TrySetResult makes repeated calls harmless.
    /// </summary>
    public void Initialize() => _initializationTcs.TrySetResult();

    public Task WaitForInitialization() => _initializationTcs.Task;

    private void EnsureInitialized()
    {
        if (!_initializationTcs.Task.IsCompleted)
        {
            throw new InvalidOperationException("Auth token store is not initialized");
        }
    }

    public string? GetAuthToken()
    {
        EnsureInitialized();
        return _settingsStore.AuthToken.Get();
    }

    public void SetAuthToken(string token)
    {
        EnsureInitialized();
        _settingsStore.AuthToken.Set(token);
        // The event fires on every set, even when the stored value is the same.
        AuthTokenChanged(this, EventArgs.Empty);
    }

    public void ResetAuthToken()
    {
        EnsureInitialized();
        _settingsStore.AuthToken.Set(null);
        AuthTokenChanged(this, EventArgs.Empty);
    }
}
