using TeldaRex.Domain.Loans;

namespace TeldaRex.Application.Loans;

/// <summary>
/// A persisted what-if offer: its stored <see cref="Input"/>, the (current-engine) computed
/// <see cref="Preview"/>, its <see cref="Releases"/>, and — once a
/// disbursement has created it — the <see cref="ConvertedLoanId"/>.
/// </summary>
public sealed record OfferView(
    Guid Id,
    OfferInput Input,
    OfferPreview Preview,
    IReadOnlyList<PlannedRelease> Releases,
    string ReleaseBasis,
    Guid? ConvertedLoanId);
