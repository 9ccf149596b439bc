using ScamEscape.Core.Security;

namespace ScamEscape.Service;

/// <summary>
/// Checks the family PIN for every request that changes protection. After five wrong PINs in a
/// row every PIN is refused for five minutes, so a caller can't talk the person through guessing.
/// </summary>
public sealed class PinGuard(ProtectionStore store)
{
    public enum Result { Ok, Wrong, LockedOut, NotSet }

    private const int MaxWrong = 5;
    private static readonly TimeSpan LockoutLength = TimeSpan.FromMinutes(5);

    private readonly Lock _lock = new();
    private int _wrong;
    private DateTimeOffset _lockedUntil = DateTimeOffset.MinValue;

    public bool IsLockedOut
    {
        get { using (_lock.EnterScope()) { return DateTimeOffset.UtcNow < _lockedUntil; } }
    }

    public Result Check(string? pin)
    {
        if (store.Settings.PinHash is not { } hash) return Result.NotSet;
        using (_lock.EnterScope())
        {
            if (DateTimeOffset.UtcNow < _lockedUntil) return Result.LockedOut;
            if (PinHasher.Verify(pin, hash))
            {
                _wrong = 0;
                return Result.Ok;
            }
            if (++_wrong >= MaxWrong)
            {
                _wrong = 0;
                _lockedUntil = DateTimeOffset.UtcNow + LockoutLength;
            }
            return Result.Wrong;
        }
    }

    /// <summary>
    /// Null when the request may go ahead: the PIN matches, or none is set yet (first setup).
    /// Otherwise the sentence shown to the family.
    /// </summary>
    public string? Authorize(string? pin) => Check(pin) switch
    {
        Result.Ok or Result.NotSet => null,
        Result.LockedOut => "Too many wrong PINs. Please wait a few minutes and try again.",
        _ => "That PIN isn't right.",
    };
}
