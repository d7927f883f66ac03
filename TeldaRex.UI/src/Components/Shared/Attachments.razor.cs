/*
 * Lists, opens, attaches, uploads and removes the files of one owner within the session's
 * household, all through the injected attachment service. After attaching, uploading or removing,
 * the list is fetched again from the service rather than patched locally. Errors from picking and
 * opening are shown through _note, and _busy covers only the pick-and-attach flow.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using TeldaRex.App.Services;
using TeldaRex.Application.Documents;
using TeldaRex.Application.Insurance;
using TeldaRex.Domain.Enums;

namespace TeldaRex.App.Components.Shared;

/// <summary>
/// Attachments on one entity (a property, a loan, a claim): list, open, add, copy to the
/// cloud, remove.
/// </summary>
public partial class Attachments
{
    [Inject] private IAppPlatform Platform { get; set; } = null!;
    [Inject] private Toasts Toasts { get; set; } = null!;
    [Inject] private AppSession Session { get; set; } = null!;
    [Inject] private IAttachmentService Files { get; set; } = null!;

    [Parameter, EditorRequired] public AttachmentOwner OwnerKind { get; set; }
    [Parameter, EditorRequired] public Guid OwnerId { get; set; }

    /// <summary>What the Add button assumes before the family classifies the file.</summary>
    [Parameter] public AttachmentKind DefaultKind { get; set; } = AttachmentKind.Other;
    [Parameter] public string Title { get; set; } = "Documents";

    /// <summary>
    /// Null until the first load finishes, which is different from an owner with no files.
    /// </summary>
    private IReadOnlyList<AttachmentInfo>? _items;
    private bool _busy;
    private string? _note;

    /// <summary>
    /// Runs again whenever parameters change, so a reused instance pointed at another owner lists
    /// that owner's files.
    /// </summary>
    protected override Task OnParametersSetAsync() => LoadAsync();

    private async Task LoadAsync()
        => _items = await Files.ListAsync(Session.HouseholdId, OwnerKind, OwnerId);

    private async Task PickAsync()
    {
        _busy = true;
        _note = null;
        try
        {
            var picked = await Platform.PickFileAsync("Choose a file", PickKind.Any);
            // A cancelled picker gives null, and the finally block still clears _busy.
            if (picked is null) return;

            // The whole file is buffered in memory because the service takes the content as a byte
            // array.
            await using var stream = await picked.OpenReadAsync();
            using var ms = new System.IO.MemoryStream();
            await stream.CopyToAsync(ms);

            await Files.AttachAsync(Session.HouseholdId, OwnerKind, OwnerId, DefaultKind,
                picked.FileName, ms.ToArray(), picked.ContentType);
            await LoadAsync();
            Toasts.Show("Attached " + picked.FileName);
        }
        catch (Exception exception)
        {
            _note = exception.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task OpenAsync(AttachmentInfo a)
    {
        try
        {
            var path = await Files.OpenAsync(Session.HouseholdId, a.Id);
            await Platform.OpenFileAsync(path, a.FileName);
        }
        catch (Exception exception)
        {
            _note = exception.Message;
        }
    }

    private async Task UploadAsync(AttachmentInfo a)
    {
        var ok = await Files.UploadAsync(Session.HouseholdId, a.Id);
        // A failed upload is reported as a note, not an exception, and the next successful upload
        // clears it.
        _note = ok ? null : "The cloud copy could not be made right now; it will be retried.";
        await LoadAsync();
    }

    private async Task RemoveAsync(AttachmentInfo a)
    {
        await Files.RemoveAsync(Session.HouseholdId, a.Id);
        await LoadAsync();
    }

    /// <summary>
    /// Any value other than the three named places reads as "missing".
    /// </summary>
    internal static string Where(DocumentPlace place) => place switch
    {
        DocumentPlace.Both => "device + cloud",
        DocumentPlace.Device => "this device",
        DocumentPlace.Cloud => "cloud",
        _ => "missing",
    };

    /// <summary>
    /// For example, 1536 bytes is at least 1024 but below 1048576, so it shows "1.5 KB", while 500
    /// shows "500 B".
    /// </summary>
    internal static string Size(long bytes)
        => bytes >= 1024 * 1024 ? $"{bytes / 1024d / 1024d:0.#} MB"
         : bytes >= 1024 ? $"{bytes / 1024d:0.#} KB"
         : $"{bytes} B";
}
