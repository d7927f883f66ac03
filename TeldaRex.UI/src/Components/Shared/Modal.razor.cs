using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace TeldaRex.App.Components.Shared;

public partial class Modal
{
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public string? Label { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }
    [Parameter] public bool CloseOnScrim { get; set; }
    [Parameter] public string? Width { get; set; }   // optional box width, e.g. "460px"
    [Parameter] public string? Class { get; set; }
    [Parameter] public string? Title { get; set; }
    [Parameter] public bool HideClose { get; set; }

    /// <summary>
    /// This is the dialog root, which takes focus so that its keydown handler hears Escape.
    /// </summary>
    private ElementReference _root;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // A modal takes the keyboard: move focus into it the moment it opens. A test or
        // a node without a layout box cannot be focused; that changes nothing about what is on screen.
        if (firstRender) try { await _root.FocusAsync(preventScroll: true); } catch { }
    }

    /// <summary>
    /// With no handler bound, closing does nothing and the dialog stays open.
    /// </summary>
    private Task Close() => OnClose.HasDelegate ? OnClose.InvokeAsync() : Task.CompletedTask;

    private Task OnKeyDown(KeyboardEventArgs e) => e.Key == "Escape" ? Close() : Task.CompletedTask;

    /// <summary>
    /// A click on the backdrop closes the dialog only when CloseOnScrim is set. By default a stray
    /// click keeps the form.
    /// </summary>
    private Task OnScrim() => CloseOnScrim ? Close() : Task.CompletedTask;
}
