using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms; // InputFileChangeEventArgs
using Microsoft.AspNetCore.Components.Web;
using TeldaRex.App.Services;
using TeldaRex.Application.Ingestion; // IngestFile
using TeldaRex.Application.Insurance;

namespace TeldaRex.App.Components.Shared;

/// <summary>
/// The whole guided flow for ONE policy document: pick or drop the PDF, let the AI read it, then
/// review what it found before anything is saved. Used both for the first policy (on the Insurance
/// page) and to add a document to an existing one (inside that policy's drill-down).
///
/// <para>
/// <b>Nothing is committed until the user confirms.</b> The read returns a draft; the form is
/// prefilled from it; only the explicit save creates (or updates) rows and copies the file. A policy
/// document the AI misreads and that we silently saved would be exactly the wrong-numbers bug this
/// product exists to be free of.
/// </para>
/// </summary>
public partial class PolicyUpload : ComponentBase
{
    private enum Phase { Pick, Reading, NeedsPassword, Review }

    // ----------------------------------------------------------------- inputs

    /// <summary>When set, the finished document joins this policy instead of starting a new one.</summary>
    [Parameter] public Guid? AttachToPolicyId { get; set; }

    /// <summary>The committed policy's id, so the host can navigate to it / refresh.</summary>
    [Parameter] public EventCallback<Guid> OnCommitted { get; set; }

    [Parameter] public EventCallback OnCancel { get; set; }

    [Inject] IAppPlatform Platform { get; set; } = default!;
    [Inject] AppSession Session { get; set; } = default!;
    [Inject] InsuranceHandoff Handoff { get; set; } = default!;
    [Inject] IPolicyDocumentService Docs { get; set; } = default!;

    // ----------------------------------------------------------------- state

    private string _password = "";

    private Phase _phase = Phase.Pick;
    /// <summary>
    /// Counts nested dragenter events against dragleave, so moving over child elements doesn't
    /// flicker the highlight; the markup clamps it at zero.
    /// </summary>
    private int _dragDepth;
    private bool _busy;
    private bool _readingAi;
    private string? _error;
    private string? _message;
    private string? _fileName;
    private IngestFile? _file;
    private Guid? _documentId;
    private InsurancePolicyDraft? _draft;

    // ----------------------------------------------------------------- lifecycle

    protected override async Task OnInitializedAsync()
    {
        // A file handed over from elsewhere (e.g. dropped on the Insurance page) is read right away.
        if (Handoff.Take() is (var bytes, var name, var password))
        {
            _file = new IngestFile(name, bytes);
            _fileName = name;
            await ReadAsync(password);
        }
    }

    // ----------------------------------------------------------------- pick / drop

    private async Task PickAsync()
    {
        _error = null;
        _busy = true;
        try
        {
            var picked = await Platform.PickFileAsync("Choose a policy document", PickKind.Pdf);
            // A cancelled picker is not an error; the finally still clears the busy flag.
            if (picked is null) return; // cancelled

            await using var stream = await picked.OpenReadAsync();
            using var ms = new MemoryStream();
            await stream.CopyToAsync(ms);
            _file = new IngestFile(picked.FileName, ms.ToArray());
            _fileName = picked.FileName;
            await ReadAsync();
        }
        catch (Exception ex)
        {
            // Some platform exceptions carry no message, so a fixed text keeps the error line from
            // showing blank.
            _error = string.IsNullOrWhiteSpace(ex.Message) ? "Couldn't open the file picker." : ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task OnDroppedAsync(InputFileChangeEventArgs e)
    {
        // A drop ends the drag without a matching dragleave, so the depth counter is zeroed here
        // or the highlight would stay on.
        _dragDepth = 0;
        _error = null;
        _busy = true;
        try
        {
            var file = e.File;
            // The read stops at 64 MiB (64 × 1024 × 1024 = 67,108,864 bytes); a larger drop throws
            // and its message is shown as the error.
            await using var stream = file.OpenReadStream(maxAllowedSize: 64L * 1024 * 1024);
            using var ms = new MemoryStream();
            await stream.CopyToAsync(ms);
            _file = new IngestFile(file.Name, ms.ToArray());
            _fileName = file.Name;
            await ReadAsync();
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    // ----------------------------------------------------------------- read

    private async Task OnPasswordKeyAsync(KeyboardEventArgs e)
    {
        // Matches the Unlock button's disabled rule so Enter can't submit an empty password.
        if (e.Key == "Enter" && !string.IsNullOrEmpty(_password)) await UnlockAsync();
    }

    private async Task UnlockAsync()
    {
        if (string.IsNullOrEmpty(_password)) return;
        _busy = true;
        // The password is only sent on explicit unlock; the same file bytes are re-read with it.
        try { await ReadAsync(_password); }
        finally { _busy = false; }
    }

    /// <summary>
    /// Run the read and move to the phase its outcome calls for. A duplicate of a document already
    /// held is reported and the host is sent to that policy.
    /// </summary>
    private async Task ReadAsync(string? password = null)
    {
        // Without a file there is nothing to read; this also covers an unlock after Reset.
        if (_file is null) return;

        _phase = Phase.Reading;
        _readingAi = true;
        _error = null;
        // Forces a render before the await so the progress bar shows while the AI read runs.
        StateHasChanged();

        try
        {
            var result = await Docs.IngestAsync(
                Session.HouseholdId, _file, password, null, AttachToPolicyId);

            switch (result.Status)
            {
                case PolicyIngestStatus.Staged:
                    _documentId = result.DocumentId;
                    _draft = result.Draft;
                    _phase = Phase.Review;
                    break;

                case PolicyIngestStatus.NeedsPassword:
                    // The message is kept for the password phase and only cleared by Reset, so it
                    // stays visible across repeated unlock attempts.
                    _message = result.Message;
                    _phase = Phase.NeedsPassword;
                    break;

                case PolicyIngestStatus.AlreadyExists:
                    // Nothing was added — but the user should see it (they clicked Upload, and now
                    // there's no policy where they expected one) and be taken there.
                    _error = result.Message;
                    _phase = Phase.Pick;
                    // Navigating to the existing policy reuses OnCommitted, so the host treats a
                    // duplicate like a finished save of that policy.
                    if (result.PolicyId is { } policyId)
                        await OnCommitted.InvokeAsync(policyId);
                    break;

                default:
                    _error = result.Message ?? "Couldn't read this file.";
                    _phase = Phase.Pick;
                    break;
            }
        }
        catch (Exception ex)
        {
            _error = ex.Message;
            _phase = Phase.Pick;
        }
        finally
        {
            // Only the AI flag is cleared here; the phase was already set by the outcome above.
            _readingAi = false;
        }
    }

    // ----------------------------------------------------------------- confirm / discard

    private async Task CommitAsync(Guid documentId, PolicyInput input)
    {
        _busy = true;
        _error = null;
        try
        {
            // Only this call creates or updates rows; the read beforehand only produced a draft
            // and a document id.
            var policyId = await Docs.CommitAsync(Session.HouseholdId, documentId, input);
            await OnCommitted.InvokeAsync(policyId);
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task DiscardAsync()
    {
        if (_documentId is { } id)
        {
            // A failed discard is swallowed so Cancel always returns the user to the pick state
            // and the host.
            try { await Docs.DiscardAsync(Session.HouseholdId, id); }
            catch { }
        }
        Reset();
        if (OnCancel.HasDelegate) await OnCancel.InvokeAsync();
    }

    private void Reset()
    {
        // Returns to a clean pick state; the password is cleared so it isn't reused for the next
        // file.
        _phase = Phase.Pick;
        _file = null;
        _fileName = null;
        _documentId = null;
        _draft = null;
        _password = "";
        _message = null;
        _error = null;
    }
}
