using TeldaRex.Application.Assistant;

namespace TeldaRex.App.Services;

/// <summary>
/// Whether the assistant sheet is open, and which conversation it is showing.
/// </summary>
/// <remarks>
/// On the desktop the open flag survives a reload.
/// </remarks>
public sealed class AssistantFlow
{
    const string OpenKey = "ww-assistant-open";
    const string SlowNoteKey = "ww-assistant-slow-note";
    const string WebKey = "ww-assistant-web";

    public event Action? Changed;

    /// <summary>
    /// Off desktop the assistant always starts closed, whatever was stored.
    /// </summary>
    public AssistantFlow() => IsOpen = AssistantModelStore.IsDesktop && PreferenceStore.Get( OpenKey, "" ) == "1";

    public bool IsOpen { get; private set; }

    /// <remarks>
    /// In memory and not remembered.
    /// </remarks>
    public Guid? ConversationId { get; set; }

    /// <remarks>
    /// What a person is looking at, which is what <see cref="ActivePage"/> offers back
    /// unless they dismissed it.
    /// </remarks>
    public PageContext? Page { get; private set; }

    /// <remarks>Cleared by changing page, so each screen starts from its own situation.</remarks>
    public bool PageDismissed { get; private set; }

    /// <summary>The page to offer the assistant, <c>null</c> once it has been dismissed.</summary>
    public PageContext? ActivePage => PageDismissed ? null : Page;

    /// <remarks>
    /// <see langword="true"/> unless switched off.
    /// </remarks>
    public bool WebSearch
    {
        // Anything but "1" reads as off, so only an explicit "0" or other value switches it off.
        get => PreferenceStore.Get( WebKey, "1" ) == "1";
        set
        {
            PreferenceStore.Set( WebKey, value ? "1" : "0" );
            Changed?.Invoke();
        }
    }

    /// <remarks>
    /// Shown once and remembered.
    /// </remarks>
    public bool SlowNoteSeen
    {
        get => PreferenceStore.Get( SlowNoteKey, "" ) == "1";
        set
        {
            // Unset is written as empty rather than "0"; either reads as unseen.
            PreferenceStore.Set( SlowNoteKey, value ? "1" : "" );
            Changed?.Invoke();
        }
    }

    public void Open()
    {
        // Repeated opens neither rewrite the preference nor notify again.
        if ( IsOpen )
        {
            return;
        }

        IsOpen = true;

        Remember();
        Changed?.Invoke();
    }

    public void Close()
    {
        if ( !IsOpen )
        {
            return;
        }

        IsOpen = false;

        Remember();
        Changed?.Invoke();
    }

    public void Toggle()
    {
        if ( IsOpen )
        {
            Close();
        }
        else
        {
            Open();
        }
    }

    /// <remarks>Only where it stays open, since anywhere else coming back shows a page.</remarks>
    private void Remember()
    {
        if ( AssistantModelStore.IsDesktop )
        {
            PreferenceStore.Set( OpenKey, IsOpen ? "1" : "0" );
        }
    }

    public void SetPage( PageContext? page )
    {
        // Equal contexts, as judged by PageContext equality, change nothing and raise nothing.
        if ( page == Page )
        {
            return;
        }

        // A dismissal sticks while the page name stays the same, even if other context changes.
        if ( page?.Page != Page?.Page )
        {
            PageDismissed = false;
        }

        Page = page;
        Changed?.Invoke();
    }

    /// <remarks>Until the next time this person goes somewhere else.</remarks>
    public void DismissPage()
    {
        PageDismissed = true;
        Changed?.Invoke();
    }

    /// <remarks>
    /// Names the page from the first segment of the relative path; an unknown path clears it.
    /// </remarks>
    public void SetRoute( string relativePath )
    {
        // Query and fragment are dropped before matching, so "/loans/5?x=1" becomes "loans/5".
        string path = relativePath.Split( ['?', '#'] )[0].Trim( '/' );
        string top = path.Split( '/' )[0];
        string? page = top switch
        {
            "" => "Dashboard",
            "wealth" => "Wealth",
            "accounts" => path.Contains( '/' ) ? "Account" : "Wealth",
            "transactions" => "Transactions",
            "assistant" => "Assistant",
            "budget" => "Budget",
            "goals" => "Goals",
            "investments" => "Wealth",
            "insurance" => path.Contains( '/' ) ? "Insurance policy" : "Insurance",
            "loans" => path.Contains( '/' ) ? "Loan" : "Loans",
            "assets" => path.Contains( "property" ) ? "Property" : "Assets",
            "tax-center" => "Tax",
            "calendar" => "Calendar",
            "notifications" => "Notifications",
            "settings" => "Settings",
            "gold" => "Gold",
            _ => null
        };

        if ( page is not null )
        {
            // Keeps richer context set for the same page from being replaced by a bare one on
            // navigation.
            if ( Page?.Page == page )
            {
                return;
            }

            SetPage( new PageContext( page ) );
            return;
        }

        // Unknown routes clear the page, which also clears any dismissal.
        SetPage( null );
    }
}
