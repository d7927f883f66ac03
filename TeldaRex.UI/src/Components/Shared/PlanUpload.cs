/*
 * Lets the user bring in a payment plan by choosing a file, taking a photo or dropping a file,
 * then hands the result to PlanEditor. PickAsync, CaptureAsync and OnDroppedAsync each open a
 * stream and pass it to ReadAsync. ReadAsync buffers the bytes, asks the import service for a
 * draft, and either keeps the draft or records an error. The render switches to PlanEditor
 * whenever _draft is set, and returns to the drop panel when the editor is cancelled. _busy,
 * _reading, _fileName, _error and _dragDepth are shared between the handlers and the render, and
 * decide what the panel shows.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TeldaRex.App.Services;
using TeldaRex.Application.Ingestion;
using TeldaRex.Application.Ingestion.Plans;
using TeldaRex.Application.Properties;

namespace TeldaRex.App.Components.Shared;

/// <summary>
/// Brings in the builder's payment plan, which nobody types by hand.
///
/// A PDF is read exactly. A photograph of a schedule is read with the
/// device's own text recogniser and, where it does not think the grid
/// is a grid, with the model the tenant chose for images. Either way
/// the result is a <i>draft</i>: it is put through the same editor as
/// a plan drawn from nothing, so every row can still be corrected and
/// nothing is recorded until they save.
///
/// Nothing leaves the device until the user has picked, dropped or
/// photographed a file, and a photograph never leaves it at all; only
/// the text and the grid an image produces are sent, to the model the
/// tenant enabled for images.
/// </summary>
public class PlanUpload : ComponentBase
{
    /// <summary>
    /// Sent both to the import service and to PlanEditor.
    /// </summary>
    [Parameter, EditorRequired] public Guid PropertyId { get; set; }
    /// <summary>The figure the schedule should add up to, for the check.</summary>
    [Parameter] public decimal AgreementValue { get; set; }
    /// <summary>
    /// Passed to PlanEditor unchanged; this component never reads it.
    /// </summary>
    [Parameter] public PaymentPlanView? Existing { get; set; }
    [Parameter] public EventCallback OnSaved { get; set; }
    /// <summary>
    /// The Cancel button is rendered only when the parent supplies this. Cancelling inside
    /// PlanEditor does not call it; it clears _draft instead.
    /// </summary>
    [Parameter] public EventCallback OnCancel { get; set; }

    [Inject] private IAppPlatform Platform { get; set; } = default!;
    [Inject] private AppSession Session { get; set; } = default!;
    [Inject] private IPaymentPlanImportService Import { get; set; } = default!;

    /// <summary>
    /// Counts dragenter events minus dragleave events, because moving over child elements fires
    /// enter and leave in pairs. Entering the panel and then the icon gives 2, and leaving the icon
    /// gives 1, so the highlight stays on until the pointer really leaves.
    /// </summary>
    private int _dragDepth;
    /// <summary>
    /// _busy covers the whole operation, picker or camera included, and disables the buttons.
    /// _reading is true only while the import runs, and switches the hint to the progress view.
    /// </summary>
    private bool _busy, _reading, _cameraOffered;
    private string? _error, _fileName;
    /// <summary>
    /// When this is non-null, the render shows PlanEditor in place of the drop panel.
    /// </summary>
    private PaymentPlanDraft? _draft;

    /// <summary>
    /// Added after either branch, so these rules are present while the editor is showing too.
    /// </summary>
    private const string Styles =
        "<style>\r\n" +
        "    .plan-drop { position:relative; border:2px dashed var(--dashed); border-radius:var(--radius); background:var(--surface-2);\r\n" +
        "        text-align:center; padding:32px 20px; margin-bottom:12px; transition:border-color var(--transition), background var(--transition); }\r\n" +
        "    .plan-drop--over { border-color:var(--brand-500); background:var(--brand-050); }\r\n" +
        "    .plan-drop__input { position:absolute; inset:0; width:100%; height:100%; opacity:0; pointer-events:none; }\r\n" +
        "    .plan-drop--over .plan-drop__input { pointer-events:auto; }\r\n" +
        "    .plan-drop__icon { display:inline-grid; place-items:center; width:52px; height:52px; border-radius:50%;\r\n" +
        "        background:var(--brand-050); color:var(--brand-500); margin-bottom:10px; }\r\n" +
        "    .plan-drop__title { font-family:var(--font-display); font-weight:400; font-size:var(--step-lg); color:var(--text-strong); margin:0 0 6px; }\r\n" +
        "    .plan-drop__hint { color:var(--text-tertiary); font-size:var(--step-sm); max-width:480px; margin:0 auto 18px; line-height:1.5; }\r\n" +
        "    .plan-drop__buttons { display:flex; gap:10px; justify-content:center; flex-wrap:wrap; }\r\n" +
        "    .plan-drop__drophint { color:var(--text-muted); font-size:var(--step-xs); margin:12px 0 0; }\r\n" +
        "    .plan-drop__error { color:var(--red-600); font-weight:600; margin-top:14px; font-size:var(--step-sm); }\r\n" +
        "    .plan-drop__bar { max-width:320px; margin:0 auto; }\r\n" +
        "    .plan-drop__fill { width:40%; animation:plan-sweep 1.4s ease-in-out infinite alternate; }\r\n" +
        "    @keyframes plan-sweep { from { margin-left:0; } to { margin-left:60%; } }\r\n" +
        "</style>";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (_draft is not null)
        {
            builder.OpenComponent<PlanEditor>(0);
            builder.AddComponentParameter(1, "PropertyId", PropertyId);
            builder.AddComponentParameter(2, "AgreementValue", AgreementValue);
            builder.AddComponentParameter(3, "Existing", Existing);
            builder.AddComponentParameter(4, "Draft", _draft);
            builder.AddComponentParameter(5, "OnSaved", EventCallback.Factory.Create(this, OnSaved));
            // Clearing _draft re-renders this component with the drop panel. Any earlier _fileName
            // stays in place, but it is only shown while reading.
            builder.AddComponentParameter(6, "OnCancel", EventCallback.Factory.Create(this, () => { _draft = null; }));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(7, "div");
            // The --over modifier also gives the invisible file input pointer events, as the
            // styles show.
            builder.AddAttribute(8, "class", "plan-drop " + (_dragDepth > 0 ? "plan-drop--over" : ""));
            builder.AddAttribute(9, "ondragenter", EventCallback.Factory.Create<DragEventArgs>(this, () => { _dragDepth++; }));
            builder.AddAttribute(10, "ondragleave", EventCallback.Factory.Create<DragEventArgs>(this, () => { _dragDepth = Math.Max(0, _dragDepth - 1); }));
            // Cancelling the default on dragover is what lets the element accept a drop at all
            // under HTML drag and drop.
            builder.AddEventPreventDefaultAttribute(11, "ondragover", true);
            // Only resets the highlight; the dropped file itself arrives through the InputFile's
            // OnChange.
            builder.AddAttribute(12, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, () => { _dragDepth = 0; }));

            // Per the styles, the input fills the whole panel at zero opacity and ignores the
            // pointer unless a drag is over it. Clicks therefore reach the buttons, while a drop
            // lands on the input.
            builder.OpenComponent<InputFile>(13);
            builder.AddComponentParameter(14, "class", "plan-drop__input");
            builder.AddComponentParameter(15, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnDroppedAsync));
            builder.AddComponentParameter(16, "accept", "application/pdf,image/*");
            builder.CloseComponent();
            builder.AddMarkupContent(17, "\r\n        ");

            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "plan-drop__icon");
            builder.OpenComponent<Icon>(20);
            builder.AddComponentParameter(21, "Name", "file-up");
            builder.AddComponentParameter(22, "Size", 26d);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(23, "\r\n        ");
            builder.AddMarkupContent(24, "<h2 class=\"plan-drop__title\">Import the builder's payment plan</h2>");

            // The progress view replaces the hint and the buttons, so no new pick can start while
            // a file is being read.
            if (_reading)
            {
                builder.OpenElement(25, "p");
                builder.AddAttribute(26, "class", "plan-drop__hint");
                builder.AddContent(27, "Reading ");
                builder.OpenElement(28, "b");
                builder.AddContent(29, _fileName);
                builder.CloseElement();
                builder.AddMarkupContent(30, "…");
                builder.CloseElement();
                builder.AddMarkupContent(31, "\r\n            ");
                // The fill is 40% wide and its margin sweeps from 0 to 60%, so it runs back and
                // forth without passing the bar's end (40 + 60 = 100).
                builder.AddMarkupContent(32, "<div class=\"bar plan-drop__bar\"><div class=\"bar__fill plan-drop__fill\"></div></div>");
            }
            else
            {
                builder.OpenElement(33, "p");
                builder.AddAttribute(34, "class", "plan-drop__hint");
                builder.AddMarkupContent(35, "\r\n                The payment schedule as a PDF, or a photo of the page. A digital PDF is read exactly.\r\n");
                if (Import.CanReadImages)
                {
                    builder.AddContent(36, "A photo or scan is read by this device's text recognition");
                    var aiLabel = Import.AiLabel;
                    // When the service has no AI label, this clause is left out and the sentence
                    // ends after the device's text recognition.
                    builder.AddContent(37, aiLabel != null ? " and, where that is not a table, by " + aiLabel : "");
                    builder.AddContent(38, ".");
                }
                else
                {
                    builder.AddContent(39, "This device cannot read text off a photo, so a photo would have to be typed in.");
                }
                builder.AddMarkupContent(40, "                Nothing is uploaded, and you check every row before it is saved.\r\n            ");
                builder.CloseElement();
                builder.AddMarkupContent(41, "\r\n            ");

                builder.OpenElement(42, "div");
                builder.AddAttribute(43, "class", "plan-drop__buttons");

                builder.OpenElement(44, "button");
                builder.AddAttribute(45, "class", "btn btn--accent plan-drop__pick");
                builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PickAsync));
                // Stops a second picker from opening while one is running. A drop onto the input
                // is not blocked by this.
                builder.AddAttribute(47, "disabled", _busy);
                builder.OpenComponent<Icon>(48);
                builder.AddComponentParameter(49, "Name", "folder-open");
                builder.AddComponentParameter(50, "Size", 14d);
                builder.CloseComponent();
                builder.AddMarkupContent(51, " Choose a file\r\n                ");
                builder.CloseElement();

                // Set once in OnInitialized, so a change in camera support is not picked up later.
                if (_cameraOffered)
                {
                    builder.OpenElement(52, "button");
                    builder.AddAttribute(53, "class", "btn plan-drop__camera");
                    builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CaptureAsync));
                    builder.AddAttribute(55, "disabled", _busy);
                    builder.OpenComponent<Icon>(56);
                    builder.AddComponentParameter(57, "Name", "smartphone");
                    builder.AddComponentParameter(58, "Size", 14d);
                    builder.CloseComponent();
                    builder.AddMarkupContent(59, " Take a photo\r\n                    ");
                    builder.CloseElement();
                }

                if (OnCancel.HasDelegate)
                {
                    builder.OpenElement(60, "button");
                    builder.AddAttribute(61, "class", "btn");
                    builder.AddAttribute(62, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnCancel.InvokeAsync()));
                    builder.AddContent(63, "Cancel");
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.AddMarkupContent(64, "\r\n            ");
                builder.AddMarkupContent(65, "<p class=\"plan-drop__drophint\">or drop it here</p>");
            }

            // Shown below either view, so an error from an earlier attempt stays visible until the
            // next attempt clears it.
            if (_error != null)
            {
                builder.OpenElement(66, "p");
                builder.AddAttribute(67, "class", "plan-drop__error");
                builder.AddContent(68, _error);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.AddMarkupContent(69, Styles);
    }

    /// <summary>
    /// Read once, when the component is first initialised.
    /// </summary>
    protected override void OnInitialized()
        => _cameraOffered = Platform.CanCapturePhoto;

    private async Task PickAsync()
    {
        // Blazor renders when the handler first yields, so the buttons are already disabled while
        // the picker is open.
        _error = null; _busy = true;
        try
        {
            var picked = await Platform.PickFileAsync("Choose the payment plan", PickKind.PdfOrImage);
            // A null result means nothing was chosen. This returns quietly, with no error, and the
            // finally block still clears _busy.
            if (picked is null) return;

            // The stream can be disposed once ReadAsync returns, because ReadAsync copies all of
            // it before importing.
            await using var stream = await picked.OpenReadAsync();
            await ReadAsync(picked.FileName, stream);
        }
        catch (Exception ex) { _error = string.IsNullOrWhiteSpace(ex.Message) ? "Couldn't open the file picker." : ex.Message; }
        finally { _busy = false; }
    }

    private async Task CaptureAsync()
    {
        _error = null; _busy = true;
        try
        {
            var shot = await Platform.CapturePhotoAsync("Photograph the payment plan");
            // As with picking, a null shot returns without an error.
            if (shot is null) return;

            await using var stream = await shot.OpenReadAsync();
            await ReadAsync(shot.FileName, stream);
        }
        catch (UnauthorizedAccessException) { _error = "Camera access was not allowed."; }
        catch (Exception ex) { _error = string.IsNullOrWhiteSpace(ex.Message) ? "Couldn't open the camera." : ex.Message; }
        finally { _busy = false; }
    }

    /// <summary>MAUI Blazor does not surface native drag-and-drop to the WebView, so here a drop is a
    /// file input the OS has filled for us. On the web it is the browser's own drop.</summary>
    private async Task OnDroppedAsync(InputFileChangeEventArgs e)
    {
        // Clears the drag count here too, since a change can come from the input without a
        // matching drop event being handled.
        _dragDepth = 0; _error = null; _busy = true;
        try
        {
            // The limit is 64 × 1024 × 1024 = 67,108,864 bytes. A larger file makes the read fail,
            // and that exception's message becomes the shown error.
            await using var stream = e.File.OpenReadStream(maxAllowedSize: 64L * 1024 * 1024);
            await ReadAsync(e.File.Name, stream);
        }
        catch (Exception ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Buffers the whole file into memory first. Only then does it mark the read as under way and
    /// call the import, so the caller's stream is fully drained before it is disposed.
    /// </summary>
    private async Task ReadAsync(string fileName, Stream stream)
    {
        using var ms = new MemoryStream();
        await stream.CopyToAsync(ms);

        // StateHasChanged is needed here: once a handler has passed its first await, Blazor will
        // not render again until the handler completes, so without it the "Reading" view would
        // never appear.
        _fileName = fileName; _reading = true; StateHasChanged();
        try
        {
            // The household comes from the current session; the property and agreement value come
            // from the parameters.
            var draft = await Import.ReadAsync(
                householdId: Session.HouseholdId,
                propertyId: PropertyId,
                file: new IngestFile(fileName, ms.ToArray()),
                agreementValue: AgreementValue);

            // An empty draft is not kept. Its warnings are joined with spaces into the error text,
            // so ["No table found.", "Try a PDF."] becomes "No table found. Try a PDF.", and an
            // empty warning list gives an empty error string. A non-empty draft makes the next
            // render show PlanEditor.
            if (draft.IsEmpty) _error = string.Join(" ", draft.Warnings);
            else _draft = draft;
        }
        catch (Exception ex) { _error = ex.Message; }
        finally { _reading = false; }
    }
}
