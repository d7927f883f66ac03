/*
 * Renders the sign-in card that AuthGate shows while Auth.IsSignedIn is false. The card lists
 * accounts already known on this device, offers one button per configured provider, and shows any
 * error or "reopen to finish" note. Each click handler clears `_error`, sets `_busy` so every
 * button is disabled, and calls AccountSwitcher. AfterOpenAsync then acts on the AccountOpen
 * result: Here begins the session with the returned user, and ReopenToFinish stores the account
 * name in `_reopen` and re-enables the card. If any step throws, the handler shows the exception
 * message and clears `_busy` and `_pending` so the user can try again.
 */
using Microsoft.AspNetCore.Components;
using TeldaRex.App.Services;
using TeldaRex.Application.Identity;

namespace TeldaRex.App.Components;

/// <summary>
/// The sign-in screen — shown instead of every other page until someone signs in.
/// </summary>
public class Login : ComponentBase
{
    // Flipped to `true` to let a person who will not sign in at least open the app. Off: the
    // database cannot sync, and "until they sign in" is not a promise the app keeps on that path. It
    // stays possible as a *code* convenience for a profiler, which is why the session has both.
    const bool AllowOffline = false;

    /// <summary>
    /// True from the start of a click until failure or a reopen notice; it drives the `disabled`
    /// attribute of every account and provider button, so a second click cannot start a parallel
    /// sign-in.
    /// </summary>
    bool _busy;
    /// <summary>
    /// The provider whose button reads "Opening sign-in…"; it is also set when a known account goes
    /// through interactive sign-in, so that account's provider button changes label too.
    /// </summary>
    CloudProvider? _pending;
    /// <summary>
    /// Shown under the buttons when not null; each attempt resets it first, so an earlier failure
    /// message never outlives a new try.
    /// </summary>
    string? _error;

    /// <summary>Set after signing into <i>another</i> account in the flow that is already open — one
    /// process holds one database, which this app may not switch mid-run.</summary>
    string? _reopen;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "login");
        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "login__card");
        __builder.AddMarkupContent(4, "<div class=\"login__brand\"><img class=\"login__logo\" src=\"_content/TeldaRex.UI/img/logo.png\" alt> TeldaRex</div>\r\n        ");
        __builder.AddMarkupContent(5, "<h1 class=\"login__title\">Your wealth, in one calm place.</h1>\r\n        ");
        __builder.AddMarkupContent(6, "<p class=\"login__sub\">\r\n            Sign in to TeldaRex. Your data is stored privately in your own cloud account and syncs\r\n            across your devices — it never lives on our servers.\r\n        </p>");
        // The reopen note appears above the account list once AfterOpenAsync has seen
        // ReopenToFinish, and it stays for the rest of this component's life because nothing
        // clears `_reopen`.
        if (_reopen != null)
        {
            __builder.OpenElement(7, "p");
            __builder.AddAttribute(8, "class", "login__note");
            __builder.AddContent(9, "TeldaRex will open as ");
            __builder.OpenElement(10, "b");
            __builder.AddContent(11, _reopen);
            __builder.CloseElement();
            __builder.AddContent(12, ". Close it and open it again to finish.");
            __builder.CloseElement();
        }
        // The "On this device" block renders only when Identity.Accounts has at least one entry;
        // with none, only the provider buttons show.
        if (Identity.Accounts.Count > 0)
        {
            __builder.OpenElement(13, "div");
            __builder.AddAttribute(14, "class", "login__known");
            __builder.AddMarkupContent(15, "<span class=\"login__known-k\">On this device</span>");
            foreach (var account in Identity.Accounts)
            {
                __builder.OpenElement(16, "button");
                __builder.AddAttribute(17, "class", "login__acct");
                __builder.AddAttribute(18, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () =>
            {
                // foreach gives each iteration its own `account` variable, so every button's
                // lambda passes the account it was rendered for, not the last one in the list.
                return ContinueAsAsync(account);
            }));
                __builder.AddAttribute(19, "disabled", _busy);
                __builder.OpenElement(20, "span");
                __builder.AddAttribute(21, "class", "login__acct-av");
                // For example, a display name of "ab cd ef" shows the avatar text "AE", and a
                // blank name shows "?".
                __builder.AddContent(22, Initials(account.DisplayName));
                __builder.CloseElement();
                __builder.AddMarkupContent(23, "\r\n                        ");
                __builder.OpenElement(24, "span");
                __builder.AddAttribute(25, "class", "login__acct-meta");
                __builder.OpenElement(26, "b");
                __builder.AddContent(27, account.DisplayName);
                __builder.CloseElement();
                __builder.OpenElement(28, "i");
                // The subtitle falls back to the provider enum's name, for example "Google", when
                // the account has no email.
                string? subtitle = account.Email;
                if (subtitle == null)
                {
                    subtitle = account.Provider.ToString();
                }
                __builder.AddContent(29, subtitle);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(30, "\r\n                        ");
                __builder.OpenElement(31, "span");
                __builder.AddAttribute(32, "class", "login__acct-go");
                // A signed-in account continues without a prompt, while a signed-out one goes
                // through the provider's interactive sign-in in ContinueAsAsync.
                __builder.AddContent(33, account.SignedIn ? "Continue" : "Sign in");
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.AddMarkupContent(34, "<span class=\"login__known-k login__known-k--or\">Or another account</span>");
            __builder.CloseElement();
        }
        // Each provider button renders only if that provider is in AvailableProviders, so a build
        // can offer Microsoft, Google, both, or neither.
        if (Identity.AvailableProviders.Contains(CloudProvider.Microsoft))
        {
            __builder.OpenElement(35, "button");
            __builder.AddAttribute(36, "class", "btn btn--accent login__btn");
            __builder.AddAttribute(37, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () =>
            {
                return SignInAsync(CloudProvider.Microsoft);
            }));
            __builder.AddAttribute(38, "disabled", _busy);
            __builder.AddMarkupContent(39, "<span class=\"login__ms\" aria-hidden=\"true\"><span style=\"background:#F25022\"></span><span style=\"background:#7FBA00\"></span>\r\n                    <span style=\"background:#00A4EF\"></span><span style=\"background:#FFB900\"></span></span>\r\n                ");
            // The label changes only for the provider in `_pending`; the other button keeps its
            // normal text but is still disabled through `_busy`.
            var label = _pending == CloudProvider.Microsoft ? "Opening sign-in…" : "Sign in with Microsoft";
            __builder.AddContent(40, label);
            __builder.CloseElement();
        }
        if (Identity.AvailableProviders.Contains(CloudProvider.Google))
        {
            __builder.OpenElement(41, "button");
            __builder.AddAttribute(42, "class", "btn login__btn login__btn--google");
            __builder.AddAttribute(43, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () =>
            {
                return SignInAsync(CloudProvider.Google);
            }));
            __builder.AddAttribute(44, "disabled", _busy);
            __builder.AddMarkupContent(45, "<span class=\"login__g\" aria-hidden=\"true\">G</span>\r\n                ");
            __builder.AddContent(46, _pending == CloudProvider.Google ? "Opening sign-in…" : "Sign in with Google");
            __builder.CloseElement();
        }
        // With no providers and no known accounts, this message is the only thing the user can act
        // on, because no button renders at all.
        if (Identity.AvailableProviders.Count == 0)
        {
            __builder.AddMarkupContent(47, "<p class=\"login__err\">No sign-in provider is configured in this build. See docs/microsoft-signin-setup.md.</p>");
        }
        if (_error is not null)
        {
            __builder.OpenElement(48, "p");
            __builder.AddAttribute(49, "class", "login__err");
            __builder.AddContent(50, _error);
            __builder.CloseElement();
        }
        __builder.AddMarkupContent(51, "<p class=\"login__fine\">\r\n            Your database syncs privately into your own cloud drive — a folder only TeldaRex\r\n            can see. It never lives on our servers.\r\n        </p>");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(57, "\r\n\r\n");
        __builder.AddMarkupContent(58, "<style>\r\n    /* 100vh first as the fallback; 100dvh so iOS chrome doesn't clip the card. Safe-area\r\n       padding keeps the card clear of the notch and home indicator on a full-bleed phone. */\r\n    .login { min-height:calc(100vh / var(--zoom, 1)); min-height:calc(100dvh / var(--zoom, 1)); display:flex; align-items:center; justify-content:center;\r\n        padding:calc(1.5rem + var(--safe-top)) 1.5rem calc(1.5rem + var(--safe-bottom)); }\r\n    .login__card { width:100%; max-width:420px; background:var(--surface); border:1px solid var(--border);\r\n        border-radius:var(--radius); box-shadow:var(--shadow-sm), var(--shadow); padding:2.4rem 2rem; text-align:center; }\r\n    .login__brand { display:inline-flex; align-items:center; gap:0.5rem; font-family:var(--font-display); font-weight:800;\r\n        font-size:1.3rem; color:var(--text-strong); letter-spacing:-0.02em; }\r\n    .login__logo { width:44px; height:44px; border-radius:11px; }\r\n    .login__title { font-family:var(--font-display); font-weight:800; font-size:var(--step-xl); letter-spacing:-0.01em;\r\n        color:var(--text-strong); margin:1.4rem 0 0.6rem; text-wrap:balance; }\r\n    .login__sub { color:var(--text-muted); font-size:var(--step-sm); line-height:1.5; margin:0 0 1.6rem; }\r\n    .login__btn { width:100%; justify-content:center; font-size:var(--step-md); padding:0.8rem 1.2rem; }\r\n    .login__ms { display:inline-grid; grid-template-columns:repeat(2,7px); grid-auto-rows:7px; gap:2px; }\r\n    .login__btn + .login__btn { margin-top:0.7rem; }\r\n    .login__btn--google { background:var(--surface); color:var(--text-strong); border:1px solid var(--border); }\r\n    .login__g { font-family:var(--font-display); font-weight:800; font-size:1.05em; line-height:1;\r\n        background:linear-gradient(90deg,#4285F4,#EA4335 45%,#FBBC05 72%,#34A853);\r\n        -webkit-background-clip:text; background-clip:text; color:transparent; }\r\n    .login__ms span { width:7px; height:7px; display:block; }\r\n    .login__err { color:var(--loss); font-weight:600; font-size:var(--step-sm); margin:1rem 0 0; }\r\n    .login__fine { color:var(--text-muted); font-size:var(--step-xs); margin:1.4rem 0 0; }\r\n    .login__offline { background:none; border:none; color:var(--text-muted); font-weight:700; font-size:var(--step-sm);\r\n        cursor:pointer; margin-top:1rem; text-decoration:underline; }\r\n    .login__offline:hover { color:var(--text-strong); }\r\n    .login__note { background:var(--brand-050); border-radius:var(--radius-sm); padding:0.7rem 0.9rem; font-size:var(--step-sm); margin:0 0 1rem; }\r\n    .login__known { display:flex; flex-direction:column; gap:0.5rem; margin:0 0 1rem; text-align:left; }\r\n    .login__known-k { font-size:var(--step-2xs); font-weight:800; letter-spacing:0.08em; text-transform:uppercase; color:var(--text-muted); }\r\n    .login__known-k--or { margin-top:0.6rem; text-align:center; }\r\n    .login__acct { display:flex; align-items:center; gap:0.7rem; width:100%; padding:0.6rem 0.8rem; cursor:pointer;\r\n        background:var(--surface); border:1px solid var(--border); border-radius:var(--radius-sm); color:inherit; text-align:left; }\r\n    .login__acct:hover { border-color:var(--brand-500); }\r\n    .login__acct-av { width:32px; height:32px; border-radius:50%; display:grid; place-items:center; flex:none;\r\n        background:var(--brand-900); color:#fff; font-weight:800; font-size:0.8rem; }\r\n    .login__acct-meta { display:flex; flex-direction:column; min-width:0; flex:1; }\r\n    .login__acct-meta b { font-weight:800; color:var(--text-strong); overflow:hidden; text-overflow:ellipsis; white-space:nowrap; }\r\n    .login__acct-meta i { font-style:normal; font-size:var(--step-xs); color:var(--text-muted); overflow:hidden; text-overflow:ellipsis; white-space:nowrap; }\r\n    .login__acct-go { font-size:var(--step-xs); font-weight:800; color:var(--brand-500); }\r\n</style>");
    }

    /// <summary>
    /// Takes one of three routes. A signed-out account signs in interactively. A signed-in account
    /// is switched to with SwitchToAsync, and a Here result is followed by a silent sign-in to get
    /// the user. If the switch returns the enum's default value, the method falls back to
    /// interactive sign-in; any other result goes to AfterOpenAsync without a user.
    /// </summary>
    async Task ContinueAsAsync(KnownAccount account)
    {
        _error = null;
        _busy = true;

        try
        {
            AppUser? user;
            AccountOpen open;

            if (!account.SignedIn)
            {
                // Set before the await so the matching provider button shows its pending label
                // while the sign-in window is open.
                _pending = account.Provider;
                (user, open) = await Switcher.SignInAsync(account.Provider);
                await AfterOpenAsync(user, open);
                return;
            }

            var opened = await Switcher.SwitchToAsync(account);

            // The `is { } here` pattern both requires a non-null user and binds it, so BeginAsync
            // only ever receives a real user here.
            if (opened == AccountOpen.Here && await Identity.TrySignInSilentAsync() is { } here)
            {
                await AfterOpenAsync(here, opened);
                return;
            }

            // This runs when the switch result was not Here, or was Here but the silent sign-in
            // gave no user.
            if (opened == default(AccountOpen))
            {
                _pending = account.Provider;
                (user, open) = await Switcher.SignInAsync(account.Provider);
                await AfterOpenAsync(user, open);
                return;
            }

            // With a null user, a Here result begins no session, and ReopenToFinish only shows the
            // note.
            await AfterOpenAsync(null, opened);
        }
        catch (Exception ex)
        {
            // The fixed prefix keeps the sentence readable even when the exception message is
            // terse; clearing `_busy` and `_pending` re-enables every button.
            _error = "Sign-in didn't complete. " + ex.Message;
            _busy = false;
            _pending = null;
        }
    }

    [Inject] AccountSwitcher Switcher { get; set; } = default!;
    [Inject] SessionStartup Session { get; set; } = default!;
    [Inject] ICloudIdentityService Identity { get; set; } = default!;

    /// <summary>Opens an existing user, or says this process cannot.</summary>
    async Task AfterOpenAsync(AppUser? user, AccountOpen open)
    {
        // Only Here and ReopenToFinish are handled; any other value leaves `_busy`, `_pending` and
        // the screen as they were.
        switch (open)
        {
            case AccountOpen.Here:
                if (user is not null)
                {
                    // `_busy` stays true after this, so the card remains disabled until AuthGate
                    // stops rendering it.
                    await Session.BeginAsync(user);
                }
                break;

            case AccountOpen.ReopenToFinish:
                // Name the account, not the person — "close it and reopen" is about the *next* launch.
                _reopen = Identity.ActiveAccount?.DisplayName ?? "that account";
                _busy = false;
                _pending = null;
                break;
        }
    }

    /// <summary>Two letters from a display name, for an account's avatar.</summary>
    static string Initials(string name)
    {
        // RemoveEmptyEntries drops the pieces that leading, trailing or doubled spaces would
        // produce. Every part therefore has at least one character, so `[..1]` cannot go out of
        // range.
        var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        if (parts.Length == 0)
        {
            return "?";
        }

        if (parts.Length == 1)
        {
            // A single word yields one letter, for example "ab" gives "A".
            return parts[0][..1].ToUpperInvariant();
        }

        // Takes the first letter of the first and last words and skips any middle words, for
        // example "ab cd ef" gives "AE".
        return (parts[0][..1] + parts[^1][..1]).ToUpperInvariant();
    }

    /// <summary>
    /// Begins a session without a cloud account. On failure it shows the bare exception message
    /// with no prefix and leaves `_pending` unchanged, since it never sets it.
    /// </summary>
    async Task ContinueOfflineAsync()
    {
        _error = null;
        _busy = true;

        try
        {
            await Session.BeginOfflineAsync();
        }
        catch (Exception ex)
        {
            _error = ex.Message;
            _busy = false;
        }
    }

    /// <summary>
    /// Used by the provider buttons. `_pending` is set together with `_busy` so the clicked
    /// button's label changes on the next render.
    /// </summary>
    async Task SignInAsync(CloudProvider provider)
    {
        _error = null;
        _busy = true;
        _pending = provider;

        try
        {
            (var user, var open) = await Switcher.SignInAsync(provider);
            // The returned pair is handled exactly as in ContinueAsAsync, so a fresh sign-in and a
            // known account behave the same once the switcher returns.
            await AfterOpenAsync(user, open);
        }
        catch (Exception ex)
        {
            _error = "Sign-in didn't complete. " + ex.Message;
            _busy = false;
            _pending = null;
        }
    }
}
