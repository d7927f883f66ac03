/*
 * Renders a filter that picks which household member's figures the views show, backed by the
 * shared PersonView store keyed by the session's household. On init it loads accounts and members,
 * keeps the members who hold an account, and clears any stored choice that points outside that
 * list. When at least two people are offered, it projects a pill row and a compact menu into the
 * "topbar-who" section and may add a note paragraph where it is placed. Clicks write the choice to
 * PersonView through Pick, and every switch re-renders when PersonView raises Changed. It
 * subscribes at init and unsubscribes on Dispose.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Sections;
using Microsoft.AspNetCore.Components.Web;
using TeldaRex.Application.Accounts;
using TeldaRex.Application.Members;
using TeldaRex.App.Services;

namespace TeldaRex.App.Components.Shared;

// The shared switch that picks whose figures are shown. It offers every
// household member who holds an account. Choosing a person filters the views;
// choosing everyone clears the filter. Wide screens get pills in the top bar,
// narrow screens a compact menu. The choice lives in PersonView, so every
// switch sees each change the others make.
public class PersonSwitch : ComponentBase, IDisposable
{
    [Inject] private IAccountService Accounts { get; set; } = default!;
    [Inject] private IMemberService Members { get; set; } = default!;
    /// <summary>
    /// Session.HouseholdId keys every read and write on View, and SelfMemberId drives both the list
    /// order and the fallback in Current.
    /// </summary>
    [Inject] private AppSession Session { get; set; } = default!;
    [Inject] private PersonView View { get; set; } = default!;

    // False hides the Everyone option.
    [Parameter] public bool AllowEveryone { get; set; } = true;

    // Page-specific label beside the switcher. It receives the first name of
    // the current person and is not shown while Everyone is selected.
    [Parameter] public Func<string, string?>? Note { get; set; }

    /// <summary>
    /// Open state of the compact menu, held per instance and not shared through PersonView. The
    /// button toggles it, and a scrim click or a menu pick clears it.
    /// </summary>
    bool _open;

    /// <summary>
    /// Emitted as raw markup at the end of every render. Below 760px the media query hides the pill
    /// row inside the top bar and shows the who-mini button and menu instead.
    /// </summary>
    const string Styles = """
        <style>
            .who-scope { margin:-6px 0 14px; font-size:var(--step-xs); color:var(--text-muted); }
            .topbar__who .dash-who .pill-tab { padding:5px 11px; }
            .dash-who { flex-shrink:0; flex-wrap:nowrap; }
            .who-mini { display:none; position:relative; }
            @media (max-width:760px) {
                .topbar__who .dash-who { display:none; }
                .who-mini { display:block; }
                .who-scope { margin:-4px 0 10px; }
                .who-mini__btn { display:inline-grid; place-items:center; width:36px; height:36px; border-radius:50%; border:1px solid var(--border-rail);
                    background:var(--surface-solid); color:var(--text); font:800 11px var(--font-body); cursor:pointer; }
                .who-mini__btn--on { background:var(--brand-500); border-color:var(--brand-500); color:var(--on-brand); }
                .who-mini__scrim { position:fixed; inset:0; z-index:120; }
                .who-mini__menu { position:absolute; top:calc(100% + 8px); right:0; z-index:121; display:flex; flex-direction:column; gap:2px; min-width:190px;
                    padding:8px; border:1px solid var(--border); border-radius:var(--radius-sm); background:var(--surface-solid); box-shadow:var(--shadow-pop); }
                .who-mini__head { padding:2px 8px 6px; font-size:var(--step-2xs); color:var(--text-muted); text-transform:uppercase; letter-spacing:.08em; }
                .who-mini__opt { display:flex; align-items:center; gap:10px; min-height:40px; padding:0 8px; border:0; border-radius:8px; background:none;
                    color:var(--text); font:600 var(--step-sm) var(--font-body); text-align:left; cursor:pointer; }
                .who-mini__opt--on { background:var(--surface-2); color:var(--text-strong); }
                .who-mini__av { display:inline-grid; place-items:center; width:24px; height:24px; border-radius:50%; background:var(--brand-500); color:var(--on-brand); font-size:10px; font-weight:800; }
            }
        </style>
        """;

    /// <summary>
    /// Sequence numbers are constants tied to each call site so the renderer can match frames
    /// between renders. Items inside loops reuse the same numbers on each pass.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // With fewer than two people there is nothing to choose, so neither the top-bar content
        // nor the note renders. Only the styles are emitted.
        if (_people.Count >= 2)
        {
            builder.OpenComponent<SectionContent>(0);
            builder.AddComponentParameter(1, "SectionName", "topbar-who");
            builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(topbar =>
            {
                // Current is computed once per fragment run so the button, its label and the menu
                // options all agree on the selection.
                var current = Current;
                // The pill row and the mini menu share one section content, and the CSS decides
                // which one is visible at a given width.
                topbar.AddContent(3, Pills);
                topbar.AddMarkupContent(4, "\r\n        ");
                topbar.OpenElement(5, "div");
                topbar.AddAttribute(6, "class", "who-mini");

                topbar.OpenElement(7, "button");
                topbar.AddAttribute(8, "type", "button");
                topbar.AddAttribute(9, "class", "who-mini__btn " + (current is null ? "" : "who-mini__btn--on"));
                topbar.AddAttribute(10, "aria-expanded", _open ? "true" : "false");
                topbar.AddAttribute(11, "aria-label", "Whose figures: " + (current is not null ? FirstName(current.DisplayName) : "everyone"));
                // The callback is bound to this component, so after the toggle runs this switch
                // re-renders and the section content updates.
                topbar.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _open = !_open));
                if (current is not null)
                {
                    topbar.OpenElement(13, "span");
                    topbar.AddContent(14, Initials(current.DisplayName));
                    topbar.CloseElement();
                }
                else
                {
                    topbar.OpenComponent<Icon>(15);
                    topbar.AddComponentParameter(16, "Name", "users");
                    topbar.AddComponentParameter(17, "Size", 16d);
                    topbar.CloseComponent();
                }
                topbar.CloseElement();

                // The scrim is fixed over the whole screen at z-index 120, one layer below the
                // menu. A click anywhere outside the menu lands on it and closes the menu.
                if (_open)
                {
                    topbar.OpenElement(18, "div");
                    topbar.AddAttribute(19, "class", "who-mini__scrim");
                    topbar.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _open = false));
                    topbar.CloseElement();
                    topbar.AddMarkupContent(21, "\r\n                ");

                    topbar.OpenElement(22, "div");
                    topbar.AddAttribute(23, "class", "who-mini__menu");
                    topbar.AddAttribute(24, "role", "radiogroup");
                    topbar.AddAttribute(25, "aria-label", "Whose figures");
                    topbar.AddMarkupContent(26, "<span class=\"who-mini__head\">Show figures for</span>");
                    if (AllowEveryone)
                    {
                        topbar.OpenElement(27, "button");
                        topbar.AddAttribute(28, "class", "who-mini__opt " + (current is null ? "who-mini__opt--on" : ""));
                        topbar.AddAttribute(29, "role", "radio");
                        topbar.AddAttribute(30, "aria-checked", current is null ? "true" : "false");
                        // PickFromMenu closes the menu before it writes the choice, so the next
                        // render no longer shows the open list.
                        topbar.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PickFromMenu(null)));
                        topbar.OpenComponent<Icon>(32);
                        topbar.AddComponentParameter(33, "Name", "users");
                        topbar.AddComponentParameter(34, "Size", 15d);
                        topbar.CloseComponent();
                        topbar.AddContent(35, " Everyone");
                        topbar.CloseElement();
                    }
                    foreach (var m in _people)
                    {
                        // When current is null (Everyone), the lifted comparison is false for
                        // every member, so only the Everyone option is marked checked.
                        var on = current?.Id == m.Id;
                        topbar.OpenElement(36, "button");
                        topbar.AddAttribute(37, "class", "who-mini__opt " + (on ? "who-mini__opt--on" : ""));
                        topbar.AddAttribute(38, "role", "radio");
                        topbar.AddAttribute(39, "aria-checked", on ? "true" : "false");
                        // The foreach variable is fresh on each iteration, so each button's lambda
                        // picks its own member's Id.
                        topbar.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PickFromMenu(m.Id)));
                        topbar.OpenElement(41, "span");
                        topbar.AddAttribute(42, "class", "who-mini__av");
                        topbar.AddContent(43, Initials(m.DisplayName));
                        topbar.CloseElement();
                        topbar.AddContent(44, " ");
                        topbar.AddContent(45, m.DisplayName);
                        topbar.CloseElement();
                    }
                    topbar.CloseElement();
                }
                topbar.CloseElement();
            }));
            builder.CloseComponent();
        }

        // The note needs a resolved person. With AllowEveryone false, Current falls back to a
        // member, so the note shows whenever Note is set and two or more people are offered.
        if (Note is not null && Current is { } person && _people.Count >= 2)
        {
            builder.OpenElement(46, "p");
            builder.AddAttribute(47, "class", "dash-scope who-scope");
            builder.AddContent(48, Note(FirstName(person.DisplayName)));
            builder.CloseElement();
        }

        builder.AddMarkupContent(49, Styles);
    }

    /// <summary>
    /// Used only by the compact menu. The pill row calls Pick directly because it has no open state
    /// to reset.
    /// </summary>
    void PickFromMenu(Guid? id) { _open = false; Pick(id); }

    /// <summary>
    /// Takes the first letter of up to two space-separated words and upper-cases it, so "ann marie
    /// lee" gives "AM". An empty or all-space name gives "".
    /// </summary>
    static string Initials(string name) =>
        string.Concat(name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(w => char.ToUpperInvariant(w[0])));

    /// <summary>
    /// This list stays empty until OnInitializedAsync finishes loading. A render before then emits
    /// only the styles.
    /// </summary>
    List<MemberView> _people = new();

    /// <summary>
    /// Re-read on every access, and null means Everyone. Example: if the store holds an id missing
    /// from _people, the result is null when AllowEveryone is true. When it is false, the result is
    /// the signed-in member if offered, otherwise the first person, and null only if _people is
    /// empty.
    /// </summary>
    MemberView? Current
    {
        get
        {
            var id = View.For(Session.HouseholdId);
            // Without Everyone to fall back on, show the signed-in member,
            // otherwise the first one offered.
            var person = _people.FirstOrDefault(p => p.Id == id);
            if (person is null && !AllowEveryone)
            {
                person = _people.FirstOrDefault(p => p.Id == Session.SelfMemberId) ?? _people.FirstOrDefault();
            }
            return person;
        }
    }

    protected override async Task OnInitializedAsync()
    {
        // Subscribing before the awaits means changes made elsewhere during loading still trigger
        // a re-render.
        View.Changed += OnChanged;
        // Only members who hold an account are offered, the signed-in member first.
        var accounts = await Accounts.ListAsync(Session.HouseholdId);
        var members = await Members.ListAsync(Session.HouseholdId);
        // OrderBy on a bool puts false before true, so the signed-in member (false) leads and the
        // rest follow by name. With self "Zoe" and others "Ben" and "Ann", the order is Zoe, Ann,
        // Ben.
        _people = members.Where(m => accounts.Any(a => a.MemberId == m.Id))
                         .OrderBy(m => m.Id != Session.SelfMemberId)
                         .ThenBy(m => m.DisplayName)
                         .ToList();
        // A stored choice for someone this switch does not offer is reset to null, so the filter
        // falls back to Everyone. A null choice is left as it is.
        var chosen = View.For(Session.HouseholdId);
        if (chosen is not null && _people.All(p => p.Id != chosen))
        {
            View.Set(Session.HouseholdId, null);
        }
    }

    /// <summary>
    /// InvokeAsync runs StateHasChanged on the component's dispatcher, whatever thread raised
    /// Changed. The returned task is not awaited.
    /// </summary>
    void OnChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Unsubscribing stops PersonView from holding this component and calling StateHasChanged on it
    /// after disposal.
    /// </summary>
    public void Dispose() => View.Changed -= OnChanged;

    /// <summary>
    /// Writes to the store for the current household, and null stands for Everyone.
    /// </summary>
    void Pick(Guid? id) => View.Set(Session.HouseholdId, id);

    /// <summary>
    /// Returns the first space-separated word, so "  Ann Lee" gives "Ann". A blank name has no
    /// words, so the name itself is returned.
    /// </summary>
    static string FirstName(string name) => name.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? name;

    /// <summary>
    /// A new fragment is built on each read, and it reads Current when it renders. Its sequence
    /// numbers start at 50, so they stay clear of those in the section fragment.
    /// </summary>
    RenderFragment Pills => __b =>
    {
        var current = Current;
        __b.OpenElement(50, "div");
        __b.AddAttribute(51, "class", "dash-who pill-tabs");
        __b.AddAttribute(52, "role", "radiogroup");
        __b.AddAttribute(53, "aria-label", "Whose figures");
        if (AllowEveryone)
        {
            __b.OpenElement(54, "button");
            __b.AddAttribute(55, "class", "pill-tab " + (current is null ? "active" : ""));
            __b.AddAttribute(56, "role", "radio");
            __b.AddAttribute(57, "aria-checked", current is null ? "true" : "false");
            __b.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Pick(null)));
            __b.AddContent(59, "Everyone");
            __b.CloseElement();
        }
        foreach (var m in _people)
        {
            var on = current?.Id == m.Id;
            __b.OpenElement(60, "button");
            __b.AddAttribute(61, "class", "pill-tab " + (on ? "active" : ""));
            __b.AddAttribute(62, "role", "radio");
            __b.AddAttribute(63, "aria-checked", on ? "true" : "false");
            // Each pill carries its member's Id as data-member, next to the radio role and checked
            // state.
            __b.AddAttribute(64, "data-member", m.Id);
            __b.AddAttribute(65, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Pick(m.Id)));
            __b.AddContent(66, FirstName(m.DisplayName));
            __b.CloseElement();
        }
        __b.CloseElement();
    };
}
