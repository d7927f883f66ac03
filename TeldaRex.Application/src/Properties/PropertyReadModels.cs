using System;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Properties;

/// <summary>One loan backing a property, with its sanctioned and disbursed amounts.</summary>
public sealed record PropertyLoanCard(Guid LoanId, string Name, string Lender, LoanStatus Status, decimal Sanctioned, decimal Disbursed);

/// <summary>One fund-split line on a disbursement timeline entry.</summary>
public sealed record LoanFunding(Guid LoanId, string LoanName, decimal Amount);

/// <summary>One entry on the property's chronological timeline.</summary>
public sealed record TimelineEvent(DateOnly Date, string Kind, string Title, decimal? Amount, Guid? SourceId);

/// <summary>One (date, value, source) point on the valuation history.</summary>
public sealed record ValuationPoint(DateOnly AsOf, decimal Value, ValuationSource Source);

/// <summary>The next scheduled payment tied to a property's loans.</summary>
public sealed record NextPayment(DateOnly DueDate, decimal Amount, string What, Guid SourceId);
