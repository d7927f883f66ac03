using TeldaRex.Application.Identity;

namespace TeldaRex.App.Services;

/// <summary>Who is signed in on this device; AuthGate shows the app once someone is.</summary>
public sealed class AuthState
{
    /// <summary>The signed-in user, or <c>null</c> before sign-in and after sign-out.</summary>
    public AppUser? User { get; private set; }

    public bool IsSignedIn => User is not null;

    /// <summary>Raised whenever the user is set, so the gate and the menus re-render.</summary>
    public event Action? Changed;

    public void Set(AppUser? user)
    {
        User = user;
        Changed?.Invoke();
    }
}
