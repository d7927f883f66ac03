/*
 * Draws a top-bar account chip for the signed-in user and, while open, a menu with identity, sync
 * state, other known accounts to switch to, a provider picker for adding a cloud account, a
 * settings link and sign-out. The tree is built by hand, and four fields decide what appears.
 * _open shows the menu, _adding swaps the add button for provider buttons, _busy disables action
 * buttons while a call is awaited, and _note holds the outcome message. Switching and adding go
 * through the injected switcher. Its AccountOpen result is turned into _note by Report. The style
 * block is emitted on every render, even with no user.
 */
using TeldaRex.Application.Identity;
using TeldaRex.App.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace TeldaRex.App.Components.Shared;

/// <summary>
/// The signed-in account and what can be done with it: who you are, how your data is syncing,
/// the other accounts you can switch to, adding another cloud account, and signing out.
/// </summary>
public class AccountMenu : ComponentBase
{
    /// <summary>
    /// Auth.User decides whether anything besides the style block is drawn. Switcher performs
    /// switch, sign-in and sign-out. Identity supplies the known accounts, the active one and the
    /// providers offered for adding.
    /// </summary>
    [Inject] private AuthState Auth { get; set; } = null!;
    [Inject] private AccountSwitcher Switcher { get; set; } = null!;
    [Inject] private ICloudIdentityService Identity { get; set; } = null!;

    /// <summary>The sync state line; the short form is used on the chip when given.</summary>
    [Parameter] public string SyncText { get; set; } = "";
    /// <summary>
    /// Appended to the "acctm__dot--" and "acctm__sync--" class names. The stylesheet colours only
    /// "ok", "busy" and "err", so "idle" or any other value keeps the muted default dot.
    /// </summary>
    [Parameter] public string SyncClass { get; set; } = "idle";
    [Parameter] public string SyncShort { get; set; } = "";

    /// <summary>
    /// Flipped by the chip's Toggle. Close and SignOutAsync set it back to false.
    /// </summary>
    private bool _open;
    private bool _adding;
    /// <summary>
    /// Set for the length of a switch, add or sign-out call. Every action button renders disabled
    /// from it, so a second press cannot start an overlapping call.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Null hides the note paragraph. Toggle clears it, and so does the start of each switch or
    /// add. Close leaves it, but the menu is hidden then, and reopening through Toggle clears it.
    /// </summary>
    private string? _note;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // With no signed-in user, neither chip nor menu is rendered, only the styles below.
        if (Auth.User is { } user)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "acctm");
            RenderButton(builder, user);
            if (_open) RenderMenu(builder, user);
            builder.CloseElement();
        }
        builder.AddMarkupContent(2, Styles);
    }

    /// <summary>The chip in the top bar: avatar with sync dot, name over address and sync, chevron.</summary>
    private void RenderButton(RenderTreeBuilder builder, AppUser user)
    {
        builder.OpenElement(10, "button");
        builder.AddAttribute(11, "class", "acctm__btn");
        // Blazor re-renders after the handler runs, so aria-expanded and the menu follow the new
        // _open value.
        builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Toggle));
        builder.AddAttribute(13, "aria-haspopup", "menu");
        builder.AddAttribute(14, "aria-expanded", _open ? "true" : "false");
        // The tooltip carries the full SyncText, so the long form stays reachable while the chip
        // itself may show SyncShort.
        builder.AddAttribute(15, "title", user.DisplayName + " · " + SyncText);
        builder.AddAttribute(16, "aria-label", "Account: " + user.DisplayName);

        builder.OpenElement(17, "span");
        builder.AddAttribute(18, "class", "acctm__face");
        builder.OpenElement(19, "span");
        builder.AddAttribute(20, "class", "acctm__av");
        builder.AddContent(21, Initials(user.DisplayName));
        builder.CloseElement();
        builder.OpenElement(22, "span");
        // This dot is hidden by the desktop CSS. Below 760px it is the only sync indicator,
        // because the chip text is hidden there.
        builder.AddAttribute(23, "class", "acctm__dot acctm__dot--" + SyncClass);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(24, "span");
        builder.AddAttribute(25, "class", "acctm__chip");
        builder.OpenElement(26, "b");
        builder.AddContent(27, user.DisplayName);
        builder.CloseElement();
        builder.OpenElement(28, "span");
        builder.AddAttribute(29, "class", "acctm__line acctm__sync--" + SyncClass);
        builder.OpenElement(30, "i");
        // Without an email the provider label stands in. For example, Email null and Provider null
        // gives "On this device only".
        builder.AddContent(31, user.Email ?? ProviderLabel(user.Provider));
        builder.CloseElement();
        builder.OpenElement(32, "span");
        builder.AddAttribute(33, "class", "acctm__state");
        builder.AddMarkupContent(34, "<span class=\"acctm__sdot\"></span>");
        // An empty SyncShort falls back to SyncText.
        builder.AddContent(35, string.IsNullOrEmpty(SyncShort) ? SyncText : SyncShort);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(36, "span");
        builder.AddAttribute(37, "class", "acctm__chev");
        AddIcon(builder, 38, "chevron-down");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>The open menu, over a scrim that closes it.</summary>
    private void RenderMenu(RenderTreeBuilder builder, AppUser user)
    {
        // The scrim is a fixed, full-viewport layer at z-index 129, just under the menu's 130. A
        // click anywhere outside the menu lands on it and closes the menu.
        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "acctm-scrim");
        builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.CloseElement();

        builder.OpenElement(53, "div");
        builder.AddAttribute(54, "class", "acctm__menu");
        builder.AddAttribute(55, "role", "menu");

        builder.OpenElement(56, "div");
        builder.AddAttribute(57, "class", "acctm__me");
        builder.OpenElement(58, "span");
        builder.AddAttribute(59, "class", "acctm__av acctm__av--lg");
        builder.AddContent(60, Initials(user.DisplayName));
        builder.CloseElement();
        builder.OpenElement(61, "span");
        builder.AddAttribute(62, "class", "acctm__meta");
        builder.OpenElement(63, "b");
        builder.AddContent(64, user.DisplayName);
        builder.CloseElement();
        // The email line is written only when there is one. The provider line below is always
        // written.
        if (user.Email is { } email)
        {
            builder.OpenElement(65, "i");
            builder.AddContent(66, email);
            builder.CloseElement();
        }
        builder.OpenElement(67, "i");
        builder.AddContent(68, ProviderLabel(user.Provider));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(69, "div");
        builder.AddAttribute(70, "class", "acctm__sync acctm__sync--" + SyncClass);
        builder.AddMarkupContent(71, "<span class=\"acctm__sdot\"></span>");
        builder.AddContent(72, SyncText);
        builder.CloseElement();

        // Switching and adding are offered only to a user with a cloud provider. A device-only
        // user, whose Provider is null, gets neither section.
        if (user.Provider.HasValue)
        {
            RenderOtherAccounts(builder);
            RenderAdd(builder);
        }

        if (_note is not null)
        {
            builder.OpenElement(73, "p");
            builder.AddAttribute(74, "class", "acctm__note");
            builder.AddContent(75, _note);
            builder.CloseElement();
        }

        builder.OpenElement(76, "a");
        builder.AddAttribute(77, "class", "acctm__item");
        builder.AddAttribute(78, "role", "menuitem");
        builder.AddAttribute(79, "href", "settings");
        // Close runs on the click as well, so the menu is shut when the settings link is followed.
        builder.AddAttribute(80, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        AddIcon(builder, 81, "settings");
        builder.AddContent(84, " Settings");
        builder.CloseElement();

        builder.OpenElement(85, "button");
        builder.AddAttribute(86, "class", "acctm__item acctm__out");
        builder.AddAttribute(87, "role", "menuitem");
        builder.AddAttribute(88, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SignOutAsync));
        // A bool attribute value: Blazor writes disabled when true and omits it when false.
        builder.AddAttribute(89, "disabled", _busy);
        AddIcon(builder, 90, "log-out");
        builder.AddContent(93, " Sign out");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>Every known account other than the active one, each opened or signed into by one press.</summary>
    private void RenderOtherAccounts(RenderTreeBuilder builder)
    {
        // Keeps every account whose Key differs from the active one's. With no active account,
        // each Key is compared against null.
        var others = Identity.Accounts.Where(a => a.Key != Identity.ActiveAccount?.Key).ToList();
        // With nothing to switch to, neither the heading nor any button is written.
        if (others.Count == 0) return;

        builder.AddMarkupContent(100, "<span class=\"acctm__k\">Switch account</span>");
        // Each pass reuses sequence numbers 101–117. With no keys set, the diff pairs these
        // buttons with the previous ones by position.
        foreach (var account in others)
        {
            builder.OpenElement(101, "button");
            builder.AddAttribute(102, "class", "acctm__item acctm__switch");
            builder.AddAttribute(103, "role", "menuitem");
            // The foreach variable is fresh on each pass, so each lambda captures its own account.
            builder.AddAttribute(104, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SwitchAsync(account)));
            builder.AddAttribute(105, "disabled", _busy);
            builder.OpenElement(106, "span");
            builder.AddAttribute(107, "class", "acctm__av acctm__av--sm");
            builder.AddContent(108, Initials(account.DisplayName));
            builder.CloseElement();
            builder.OpenElement(109, "span");
            builder.AddAttribute(110, "class", "acctm__meta");
            builder.OpenElement(111, "b");
            builder.AddContent(112, account.DisplayName);
            builder.CloseElement();
            builder.OpenElement(113, "i");
            builder.AddContent(114, account.Email ?? ProviderLabel(account.Provider));
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(115, "span");
            builder.AddAttribute(116, "class", "acctm__go");
            // The label matches the branch SwitchAsync will take for this account.
            builder.AddContent(117, account.SignedIn ? "Open" : "Sign in");
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>"Add another account", which opens into one button per available provider.</summary>
    private void RenderAdd(RenderTreeBuilder builder)
    {
        // The collapsed state shows one "Add another account" button. Pressing it sets _adding,
        // which expands the section into one button per provider.
        if (_adding)
        {
            builder.AddMarkupContent(140, "<span class=\"acctm__k\">Add an account with</span>");
            foreach (var provider in Identity.AvailableProviders)
            {
                builder.OpenElement(141, "button");
                builder.AddAttribute(142, "class", "acctm__item acctm__provider");
                builder.AddAttribute(143, "role", "menuitem");
                builder.AddAttribute(144, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddAsync(provider)));
                builder.AddAttribute(145, "disabled", _busy);
                AddIcon(builder, 146, "plus");
                builder.AddContent(149, " ");
                // Any provider that is not Microsoft is labelled "Google".
                builder.AddContent(150, provider == CloudProvider.Microsoft ? "Microsoft" : "Google");
                builder.CloseElement();
            }
        }
        else
        {
            builder.OpenElement(160, "button");
            builder.AddAttribute(161, "class", "acctm__item acctm__add");
            builder.AddAttribute(162, "role", "menuitem");
            // Only _adding changes here. Toggle and Close reset it.
            builder.AddAttribute(163, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _adding = true));
            builder.AddAttribute(164, "disabled", _busy);
            AddIcon(builder, 165, "plus");
            builder.AddContent(168, " Add another account");
            builder.CloseElement();
        }
    }

    /// <summary>A 14px icon; takes three sequence numbers from <paramref name="sequence"/>.</summary>
    private static void AddIcon(RenderTreeBuilder builder, int sequence, string name)
    {
        // Uses sequence, sequence+1 and sequence+2, so callers skip ahead. For example, the icon
        // at 81 takes 81–83, and the text after it uses 84.
        builder.OpenComponent<Icon>(sequence);
        builder.AddComponentParameter(sequence + 1, "Name", name);
        builder.AddComponentParameter(sequence + 2, "Size", 14d);
        builder.CloseComponent();
    }

    /// <summary>
    /// Each press resets the add picker and the note, whether it opens or closes the menu.
    /// </summary>
    private void Toggle() { _open = !_open; _adding = false; _note = null; }
    private void Close() { _open = false; _adding = false; }

    /// <summary>
    /// Opens an account that is already signed in, or signs into it first when it is not.
    /// </summary>
    private async Task SwitchAsync(KnownAccount account)
    {
        // The note is cleared and _busy set before the first await. Blazor renders when the
        // handler first yields, so the buttons show as disabled during the call.
        _busy = true; _note = null;
        try
        {
            // A signed-in account is switched to directly. Otherwise the switcher signs in with
            // the account's provider, and only the AccountOpen in Item2 is kept. The note then
            // uses the known account's name, not the returned user's.
            var open = account.SignedIn
                ? await Switcher.SwitchToAsync(account)
                : (await Switcher.SignInAsync(account.Provider)).Item2;
            // Any exception becomes a note that carries its message. The finally clears _busy on
            // both paths.
            Report(open, account.DisplayName);
        }
        catch (Exception ex) { _note = "That did not complete. " + ex.Message; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Signs in with a chosen provider and reports the outcome under the display name of the user
    /// that comes back.
    /// </summary>
    private async Task AddAsync(CloudProvider provider)
    {
        _busy = true; _note = null;
        try
        {
            var (user, open) = await Switcher.SignInAsync(provider);
            Report(open, user.DisplayName);
        }
        catch (Exception ex) { _note = "Sign-in didn't complete. " + ex.Message; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Tells the user how the account change takes effect: a restart under way, a restart they have
    /// to do themselves, or already in place.
    /// </summary>
    private void Report(AccountOpen open, string name)
    {
        // Any AccountOpen other than Restarting or ReopenToFinish reads as already signed in.
        _note = open switch
        {
            AccountOpen.Restarting => "Opening " + name + "…",
            AccountOpen.ReopenToFinish => "TeldaRex will open as " + name + ". Close it and open it again to finish.",
            _ => "You are signed in as " + name + ".",
        };
    }

    /// <summary>
    /// No catch here, so a failure escapes the handler. The finally still clears _busy and closes
    /// the menu.
    /// </summary>
    private async Task SignOutAsync()
    {
        _busy = true;
        try { await Switcher.SignOutAsync(); }
        finally { _busy = false; _open = false; }
    }

    /// <summary>
    /// A null provider, or any value other than the two listed, reads as a device-only account.
    /// </summary>
    private static string ProviderLabel(CloudProvider? provider) => provider switch
    {
        CloudProvider.Microsoft => "Microsoft account",
        CloudProvider.Google => "Google account",
        _ => "On this device only",
    };

    /// <summary>Up to two initials; "?" when the name is blank.</summary>
    private static string Initials(string name)
    {
        // Splits on spaces only and drops empty pieces. For example, "  jane q doe " gives
        // ["jane","q","doe"], so "JD" from first and last. "jane" gives "J". An empty or all-space
        // name gives no parts, so "?".
        var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return "?";
        return parts.Length == 1
            ? parts[0][..1].ToUpperInvariant()
            : (parts[0][..1] + parts[^1][..1]).ToUpperInvariant();
    }

    /// <summary>
    /// Every class carries the acctm prefix. Below 760px the chip collapses to the bare avatar with
    /// its sync dot. The ok, busy and err classes colour both the dot and the sync line's small
    /// dot.
    /// </summary>
    private const string Styles = """
        <style>
            .acctm { position:relative; flex-shrink:0; }
            /* Desktop: a chip in the top bar's pill rhythm - avatar, name over address and sync, chevron. */
            .acctm__btn { display:flex; align-items:center; gap:9px; max-width:260px; height:34px; padding:0 10px 0 3px;
                border:1px solid var(--border-rail); border-radius:99px; background:var(--surface-solid); color:var(--text-strong);
                font:inherit; text-align:left; cursor:pointer; transition:border-color var(--transition); }
            .acctm__btn:hover, .acctm__btn[aria-expanded="true"] { border-color:var(--brand-500); }
            .acctm__face { position:relative; display:inline-flex; flex-shrink:0; }
            .acctm__btn .acctm__av { width:26px; height:26px; font-size:10.5px; }
            .acctm__btn .acctm__dot { display:none; }
            .acctm__chip { display:flex; flex-direction:column; min-width:0; flex:1; line-height:1.2; }
            .acctm__chip b { font-weight:800; font-size:12px; color:var(--text-strong); overflow:hidden; text-overflow:ellipsis; white-space:nowrap; }
            .acctm__line { display:flex; align-items:center; gap:6px; min-width:0; font-size:var(--step-2xs); color:var(--text-muted); white-space:nowrap; }
            .acctm__line i { font-style:normal; overflow:hidden; text-overflow:ellipsis; min-width:0; }
            .acctm__state { display:inline-flex; align-items:center; gap:4px; flex-shrink:0; }
            .acctm__state .acctm__sdot { width:6px; height:6px; }
            .acctm__chev { display:inline-flex; flex-shrink:0; color:var(--text-muted); transition:transform var(--transition); }
            .acctm__btn[aria-expanded="true"] .acctm__chev { transform:rotate(180deg); }
            /* Phone: the top bar sits beside the page title with no room, so the avatar alone, sync on its dot. */
            @media (max-width:760px) {
                .acctm__btn { width:34px; height:34px; padding:0; border:0; border-radius:50%; background:none; gap:0; }
                .acctm__btn .acctm__av { width:34px; height:34px; font-size:12px; }
                .acctm__btn .acctm__dot { display:block; }
                .acctm__chip, .acctm__chev { display:none; }
            }
            .acctm__av { display:inline-flex; align-items:center; justify-content:center; width:34px; height:34px; border-radius:50%;
                background:var(--brand-900); color:#fff; font-weight:800; font-size:12px; flex-shrink:0; }
            .acctm__av--lg { width:42px; height:42px; font-size:14px; }
            .acctm__av--sm { width:28px; height:28px; font-size:11px; }
            .acctm__dot { position:absolute; right:-1px; bottom:-1px; width:11px; height:11px; border-radius:50%;
                background:var(--text-muted); box-shadow:0 0 0 2px var(--bg-0); }
            .acctm__dot--ok, .acctm__sync--ok .acctm__sdot { background:var(--brand-500); }
            .acctm__dot--busy, .acctm__sync--busy .acctm__sdot { background:var(--gold-600); }
            .acctm__dot--err, .acctm__sync--err .acctm__sdot { background:var(--red-600); }
            .acctm-scrim { position:fixed; inset:0; z-index:129; }
            .acctm__menu { position:absolute; top:calc(100% + 8px); right:0; z-index:130; width:min(320px, calc(calc(100vw / var(--zoom, 1)) - 24px));
                background:var(--surface); border:1px solid var(--border); border-radius:var(--radius); padding:12px;
                box-shadow:0 24px 60px -24px rgba(0,0,0,0.45); display:flex; flex-direction:column; gap:4px;
                animation:acctm-in 140ms ease-out; }
            @keyframes acctm-in { from { opacity:0; transform:translateY(-4px); } to { opacity:1; transform:none; } }
            .acctm__me { display:flex; align-items:center; gap:10px; padding:4px 4px 8px; }
            .acctm__meta { display:flex; flex-direction:column; min-width:0; flex:1; text-align:left; }
            .acctm__meta b { font-weight:800; color:var(--text-strong); overflow:hidden; text-overflow:ellipsis; white-space:nowrap; }
            .acctm__meta i { font-style:normal; font-size:var(--step-xs); color:var(--text-muted); overflow:hidden; text-overflow:ellipsis; white-space:nowrap; }
            .acctm__sync { display:flex; align-items:center; gap:8px; font-size:var(--step-xs); color:var(--text); padding:6px 4px 10px;
                border-bottom:1px solid var(--divider); margin-bottom:4px; }
            .acctm__sdot { width:8px; height:8px; border-radius:50%; background:var(--text-muted); }
            .acctm__k { font-size:var(--step-2xs); font-weight:800; letter-spacing:0.08em; text-transform:uppercase; color:var(--text-muted); padding:8px 4px 2px; }
            .acctm__item { display:flex; align-items:center; gap:10px; width:100%; padding:8px; border:0; border-radius:var(--radius-sm);
                background:none; color:var(--text-strong); font:inherit; font-size:var(--step-sm); text-align:left; cursor:pointer; text-decoration:none; }
            .acctm__item:hover:not(:disabled) { background:var(--brand-050); }
            .acctm__go { font-size:var(--step-xs); font-weight:800; color:var(--brand-500); }
            .acctm__out { color:var(--red-600); border-top:1px solid var(--divider); border-radius:0 0 var(--radius-sm) var(--radius-sm); margin-top:4px; }
            .acctm__note { font-size:var(--step-xs); background:var(--brand-050); border-radius:var(--radius-sm); padding:8px; margin:4px 0; }
        </style>
        """;
}
