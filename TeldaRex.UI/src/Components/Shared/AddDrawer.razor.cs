/*
 * Shows the quick-add form in a modal only while the shared add flow is open, re-rendering
 * whenever the flow raises Changed. It subscribes in OnInitialized and unsubscribes in Dispose.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using TeldaRex.App.Services;

namespace TeldaRex.App.Components.Shared;

/// <summary>
/// The quick-add drawer: a modal holding the quick-add form, shown while the add flow is open.
/// </summary>
public class AddDrawer : ComponentBase, IDisposable
{
    [Inject] private AddFlow Flow { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A closed flow renders nothing at all.
        if (!Flow.IsOpen) return;

        builder.OpenComponent<Modal>(0);
        builder.AddComponentParameter(1, "Label", "Record something");
        builder.AddComponentParameter(2, "OnClose", EventCallback.Factory.Create(this, Flow.Close));
        builder.AddComponentParameter(3, "CloseOnScrim", true);
        builder.AddComponentParameter(4, "HideClose", true);
        builder.AddComponentParameter(5, "Width", "520px");
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(7, "div");
            content.AddAttribute(8, "class", "adrawer");
            content.OpenComponent<QuickAdd>(9);
            // When Generation changes, Blazor builds a new QuickAdd and drops the old one's form
            // state.
            content.SetKey(Flow.Generation);
            content.CloseComponent();
            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    protected override void OnInitialized() => Flow.Changed += OnChanged;

    /// <summary>
    /// InvokeAsync routes the re-render through the renderer's context, whichever thread raised
    /// Changed.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    public void Dispose() => Flow.Changed -= OnChanged;
}
