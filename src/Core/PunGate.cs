using System;

namespace LateJoinPlus.Core;

// Anything that touches PUN or the game starts through here: it waits until the
// game has initialised Photon, and says so in the log.
internal static class PunGate
{
    private static bool _ready;

    /// <summary>
    /// Gated by the Enabled setting too, while PhotonInitialised ignores it.
    /// </summary>
    internal static bool Ready => _ready && ModConfig.On;

    // True once the game itself has initialised Photon.
    internal static bool PhotonInitialised => _ready;

    /// <summary>
    /// Handlers added after Mark has run are never called, since the event fires only once.
    /// </summary>
    internal static event Action? Initialised;

    // Idempotent: the first call wakes everything up.
    internal static void Mark()
    {
        // A second call returns here, so the event never fires twice.
        if (_ready)
        {
            return;
        }
        _ready = true;
        Log.Debug("Photon is initialised by the game; network-dependent work is now allowed.");
        // One failing handler stops the handlers after it, but _ready is already true and the
        // exception never reaches the caller.
        try
        {
            Initialised?.Invoke();
        }
        catch (Exception e)
        {
            Log.Warn("Deferred Photon setup failed: " + e);
        }
    }
}
