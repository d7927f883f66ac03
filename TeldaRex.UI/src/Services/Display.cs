/*
 * Turns domain enum values, stock symbols and stored icon keys into the text labels and icon names
 * the UI shows. The class keeps no state beyond readonly arrays and a dictionary built once when
 * the type initialises, so any method can be called at any time and in any order. Most mappings
 * are a switch whose discard arm supplies the fallback, so an unlisted or out-of-range enum value
 * still gets a label or icon. Several icon names are shared across mappings, which ties the icon
 * sets to one another. CategoryOptions is the one routine that reorders data, flattening
 * categories into a parent-then-children list for pickers.
 */
using TeldaRex.Domain.Enums;

namespace TeldaRex.App.Services;

/// <summary>Human-readable labels for domain enums.</summary>
public static class Display
{
    /// <summary>The categories a user may pick for an insurance policy — i.e. everything but
    /// <see cref="InsuranceCategory.Unknown"/>.</summary>
    public static readonly InsuranceCategory[] InsuranceCategoryChoices =
        Enum.GetValues<InsuranceCategory>().Where(c => c != InsuranceCategory.Unknown).ToArray();

    /// <summary>
    /// Unknown and any value without a case fall through to "Not set".
    /// </summary>
    public static string InsuranceCategoryLabel(InsuranceCategory c) => c switch
    {
        InsuranceCategory.Term => "Term life",
        InsuranceCategory.WholeLife => "Whole life",
        InsuranceCategory.Endowment => "Endowment",
        InsuranceCategory.MoneyBack => "Money back",
        InsuranceCategory.Ulip => "ULIP",
        InsuranceCategory.PensionAnnuity => "Pension / annuity",
        InsuranceCategory.ChildPlan => "Child plan",
        InsuranceCategory.Health => "Health",
        InsuranceCategory.HealthFamilyFloater => "Health (family floater)",
        InsuranceCategory.CriticalIllness => "Critical illness",
        InsuranceCategory.PersonalAccident => "Personal accident",
        InsuranceCategory.Motor => "Motor",
        InsuranceCategory.Home => "Home",
        InsuranceCategory.Travel => "Travel",
        InsuranceCategory.Other => "Other",
        InsuranceCategory.SuperTopUp => "Super top-up",
        InsuranceCategory.TermRider => "Term rider",
        _ => "Not set",
    };

    /// <summary>A Phosphor icon name for the category group.</summary>
    public static string InsuranceCategoryIcon(InsuranceCategory c) => c switch
    {
        InsuranceCategory.PensionAnnuity => "piggy-bank",
        InsuranceCategory.Health or InsuranceCategory.HealthFamilyFloater or InsuranceCategory.CriticalIllness => "heart-pulse",
        InsuranceCategory.PersonalAccident => "alert-triangle",
        InsuranceCategory.Motor => "car",
        InsuranceCategory.Home => "house",
        InsuranceCategory.Travel => "plane",
        InsuranceCategory.Other or InsuranceCategory.Unknown => "umbrella",
        _ => "shield",
    };

    /// <summary>Life / health / general grouping for an insurance category.</summary>
    public static string InsuranceGroup(InsuranceCategory c) => c.IsLife() ? "Life" : c.IsHealth() ? "Health" : c == InsuranceCategory.Unknown ? "Other" : "General";

    /// <summary>What the policy amount means for the category — sum insured vs sum assured vs IDV.</summary>
    public static string CoverLabel(InsuranceCategory c) => c switch
    {
        InsuranceCategory.Motor => "IDV",
        InsuranceCategory.Health or InsuranceCategory.HealthFamilyFloater or InsuranceCategory.CriticalIllness
            or InsuranceCategory.PersonalAccident or InsuranceCategory.Home or InsuranceCategory.Travel => "Sum insured",
        _ => "Sum assured",
    };

    /// <summary>
    /// Only four members are named, so Yearly, any unlisted member and any out-of-range number all
    /// read "Yearly".
    /// </summary>
    public static string PremiumFrequencyLabel(PremiumFrequency f) => f switch
    {
        PremiumFrequency.Single => "Single premium",
        PremiumFrequency.Monthly => "Monthly",
        PremiumFrequency.Quarterly => "Quarterly",
        PremiumFrequency.HalfYearly => "Half-yearly",
        _ => "Yearly",
    };

    /// <summary>
    /// Cancelled has no arm of its own: it, any unlisted member and any out-of-range value read
    /// "Cancelled".
    /// </summary>
    public static string PolicyStatusLabel(PolicyStatus s) => s switch
    {
        PolicyStatus.Active => "Active",
        PolicyStatus.Lapsed => "Lapsed",
        PolicyStatus.Matured => "Matured",
        PolicyStatus.Surrendered => "Surrendered",
        PolicyStatus.Expired => "Expired",
        _ => "Cancelled",
    };

    /// <summary>
    /// PremiumOverdue uses the same "alert-triangle" glyph as the PersonalAccident insurance icon.
    /// Unlisted kinds get the generic "bell".
    /// </summary>
    public static string NotificationKindIcon(NotificationKind k) => k switch
    {
        NotificationKind.PremiumDue => "calendar-clock",
        NotificationKind.PremiumOverdue => "alert-triangle",
        NotificationKind.PolicyRenewal => "refresh-cw",
        NotificationKind.Maturity => "coins",
        NotificationKind.SurvivalBenefit => "hand-coins",
        NotificationKind.NeedsReview => "file-text",
        NotificationKind.Goal => "gift",
        _ => "bell",
    };

    /// <summary>Human-readable label for each asset class.</summary>
    public static string AssetClassLabel(AssetClass assetClass) => assetClass switch
    {
        AssetClass.Cash => "Cash",
        AssetClass.EquityIndia => "Equity (India)",
        AssetClass.EquityInternational => "Equity (International)",
        AssetClass.MutualFund => "Mutual Fund",
        AssetClass.FixedIncome => "Fixed Income",
        AssetClass.Bullion => "Bullion",
        AssetClass.RealEstate => "Real Estate",
        AssetClass.UnlistedShares => "Unlisted Shares",
        AssetClass.Retirement => "Provident Fund",
        AssetClass.Insurance => "Insurance",
        AssetClass.Other => "Other",
        AssetClass.DigitalGold => "Digital Gold",
        AssetClass.DigitalSilver => "Digital Silver",
        AssetClass.Liability => "Liability",
        _ => "Unknown"
    };

    /// <summary>Symbol → office domain of the issuer, for company logos. Keyed by the bare symbol,
    /// without an exchange suffix such as <c>.NS</c>.</summary>
    private static readonly Dictionary<string, string> SecurityDomains = new(StringComparer.OrdinalIgnoreCase)
    {
        ["INFY"] = "infosys.com", ["WIPRO"] = "wipro.com", ["HCLTECH"] = "hcltech.com", ["TECHM"] = "techmahindra.com",
        ["ICICIBANK"] = "icicibank.com", ["KOTAKBANK"] = "kotak.com", ["ITC"] = "itcportal.com", ["HINDUNILVR"] = "hul.co.in",
        ["NESTLEIND"] = "nestle.in", ["SUNPHARMA"] = "sunpharma.com", ["DRREDDY"] = "drreddys.com", ["TATASTEEL"] = "tatasteel.com",
        ["BHARTIARTL"] = "airtel.in", ["AAPL"] = "apple.com", ["MSFT"] = "microsoft.com", ["GOOGL"] = "google.com",
        ["GOOG"] = "google.com", ["AMZN"] = "amazon.com", ["META"] = "meta.com", ["NFLX"] = "netflix.com",
        ["NVDA"] = "nvidia.com", ["TSLA"] = "tesla.com", ["ORCL"] = "oracle.com", ["CRM"] = "salesforce.com",
        ["SAP"] = "sap.com", ["JPM"] = "jpmorganchase.com", ["BAC"] = "bankofamerica.com", ["V"] = "visa.com",
        ["MA"] = "mastercard.com", ["JNJ"] = "jnj.com", ["PFE"] = "pfizer.com", ["KO"] = "coca-cola.com",
        ["PEP"] = "pepsico.com", ["PG"] = "pg.com", ["WMT"] = "walmart.com", ["CAT"] = "caterpillar.com",
        ["GE"] = "ge.com", ["DIS"] = "disney.com",
    };

    /// <summary>The issuer's domain behind a security's symbol (any exchange suffix is ignored), or null
    /// when the symbol is blank or not known.</summary>
    public static string? SecurityDomain(string? symbol)
    {
        // Null, empty and whitespace-only symbols return here, so the Trim below never sees null.
        if (string.IsNullOrWhiteSpace(symbol)) return null;
        // Trimming first lets padded input such as " INFY.NS " reduce to the key "INFY".
        var root = symbol.Trim();
        // Only the first dot is used, so "A.B.C" reduces to "A".
        var dot = root.IndexOf('.');
        // The test is dot > 0 rather than >= 0, so a symbol that begins with a dot keeps its full
        // text. Such a symbol then finds no key and yields null. For "INFY.NS" the dot sits at
        // index 4 and the root becomes "INFY".
        if (dot > 0) root = root[..dot];
        // The dictionary compares keys ignoring case, so "infy.ns" finds the same entry. An
        // unknown root returns null rather than throwing.
        return SecurityDomains.GetValueOrDefault(root);
    }

    /// <summary>
    /// Bullion and DigitalGold share "coins". Liability has no arm and gets "circle-dashed", like
    /// any unlisted or out-of-range value.
    /// </summary>
    public static string AssetClassIcon(AssetClass assetClass) => assetClass switch
    {
        AssetClass.Cash => "wallet",
        AssetClass.EquityIndia => "trending-up",
        AssetClass.EquityInternational => "globe",
        AssetClass.MutualFund => "layers",
        AssetClass.FixedIncome => "landmark",
        AssetClass.Bullion => "coins",
        AssetClass.RealEstate => "house",
        AssetClass.UnlistedShares => "briefcase",
        AssetClass.Retirement => "piggy-bank",
        AssetClass.Insurance => "shield",
        AssetClass.Other => "shapes",
        AssetClass.DigitalGold => "coins",
        AssetClass.DigitalSilver => "gem",
        _ => "circle-dashed"
    };

    /// <summary>A Phosphor icon for a category — prefers the stored icon key, else guesses from the name.</summary>
    public static string CategoryIcon(string? iconKey, string? name = null)
    {
        // Only a null iconKey falls back to name. An empty iconKey stays empty and maps to
        // "shapes" even when a name is given. The lowercasing lets "Food & Dining" match "food &
        // dining".
        var key = (iconKey ?? name ?? "").Trim().ToLowerInvariant();
        // In the discard arm, a non-empty iconKey is treated as an icon name already and returned
        // normalised, so "Coffee" gives "coffee". When the key came from name, an unmatched value
        // gives "shapes" instead. A whitespace-only iconKey trims to "" and is caught by the ""
        // arm first.
        return key switch
        {
            "salary" => "banknote",
            "food" or "food & dining" => "utensils",
            "shopping" => "shopping-bag",
            "transport" => "car",
            "bills" or "bills & utilities" => "receipt",
            "entertainment" or "fun" => "clapperboard",
            "health" => "heart-pulse",
            "transfer" or "transfers" => "arrow-left-right",
            "invest" or "investments" => "trending-up",
            "cash" => "wallet",
            "fees" or "fees & charges" => "badge-percent",
            "groceries" => "shopping-cart",
            "housing" => "house",
            "education" => "graduation-cap",
            "travel" => "plane",
            "interest" => "landmark",
            "dividend" or "dividends" => "hand-coins",
            "refund" or "refunds" => "repeat",
            "" => "shapes",
            _ => iconKey is { Length: > 0 } ? key : "shapes"
        };
    }

    /// <summary>Top-level categories with their children nested under them: parents first, each followed by
    /// its children (labelled with the parent's name and "› ").</summary>
    public static IEnumerable<(TeldaRex.Application.Transactions.CategoryDto Cat, string Label)> CategoryOptions(
        IEnumerable<TeldaRex.Application.Transactions.CategoryDto> categories)
    {
        // The input is materialised once because it is scanned three times: for ids, for tops and
        // once per top for children.
        var list = categories.ToList();
        // This id set lets the next line spot categories whose parent is absent from the list.
        var ids = list.Select(c => c.Id).ToHashSet();
        // A category counts as top-level when it has no parent or its parent is missing from the
        // input. Such orphans still appear, listed as tops under their own name. Tops are ordered
        // by Kind, then by Name.
        var tops = list.Where(c => c.ParentId is null || !ids.Contains(c.ParentId.Value)).OrderBy(c => c.Kind).ThenBy(c => c.Name);
        // Children are matched only against tops, one level deep. A category whose parent is
        // itself a child is not yielded anywhere.
        foreach (var top in tops)
        {
            // A top-level entry is labelled with its bare name.
            yield return (top, top.Name);
            // Children are sorted by name and labelled "Parent › Child". For example, "Dining"
            // under "Food" reads "Food › Dining".
            foreach (var child in list.Where(c => c.ParentId == top.Id).OrderBy(c => c.Name))
                yield return (child, top.Name + " › " + child.Name);
        }
    }

    /// <summary>Circular icons offered for a goal's picture (Phosphor names) — aspirational ones first,
    /// and never a bank/credit-card glyph, since a goal is an aim rather than a container.</summary>
    public static readonly string[] GoalIconChoices =
        ["target", "shield", "piggy-bank", "plane", "car", "house", "graduation-cap", "heart-pulse", "gift", "gem", "sparkles", "coins"];

    /// <summary>A Phosphor icon for a goal's icon key; the generic target for an unset/unknown key (and the
    /// tolerated legacy <c>cap</c> alias for graduation-cap).</summary>
    public static string GoalIcon(string? iconKey)
    {
        // Null becomes empty, and trimming and lowercasing let " Plane " match "plane".
        // Lowercasing matters because the Contains check below is case-sensitive.
        var key = (iconKey ?? "").Trim().ToLowerInvariant();
        // Any key outside GoalIconChoices, including a valid icon that is only in
        // CategoryIconChoices such as "coffee", falls back to "target". The result is therefore
        // always a member of GoalIconChoices.
        return key switch
        {
            "" => "target",
            "cap" => "graduation-cap",
            _ => GoalIconChoices.Contains(key) ? key : "target",
        };
    }

    /// <summary>Curated icons offered for a category in the picker.</summary>
    public static readonly string[] CategoryIconChoices =
    {
        "utensils", "coffee", "shopping-bag", "shopping-cart", "shirt", "car", "fuel", "bus", "plane",
        "receipt", "smartphone", "clapperboard", "heart-pulse", "dumbbell", "graduation-cap", "house", "paw-print", "gift",
        "banknote", "trending-up", "wallet", "coins", "piggy-bank", "hand-coins", "credit-card", "landmark", "gem", "badge-percent", "sparkles",
        "activity", "file-text", "shapes", "users", "baby", "shield", "building", "briefcase", "hammer"
    };

    /// <summary>
    /// Types without an arm, such as Loan, Cash, Insurance, RsuAccount, EsppAccount, Nps, Epf and
    /// Ppf, all get "wallet".
    /// </summary>
    public static string AccountTypeIcon(AccountType type) => type switch
    {
        AccountType.CreditCard => "credit-card",
        AccountType.Savings or AccountType.Current => "landmark",
        AccountType.Equity or AccountType.MutualFundFolio => "trending-up",
        AccountType.GoldHolding or AccountType.DigitalMetal => "coins",
        AccountType.RealEstate => "house",
        AccountType.FixedDeposit or AccountType.RecurringDeposit => "piggy-bank",
        _ => "wallet"
    };

    /// <summary>The option label for an account type when it is <i>added by the user</i> — retirement
    /// schemes get their full name; everything else uses <see cref="AccountTypeLabel"/>.</summary>
    public static string AccountTypeOption(AccountType type) => type switch
    {
        AccountType.Ppf => "Public Provident Fund (PPF)",
        AccountType.Epf => "Employee Provident Fund (EPF)",
        AccountType.Nps => "National Pension System (NPS)",
        _ => AccountTypeLabel(type)
    };

    /// <summary>
    /// DigitalMetal is labelled as covering silver too. Values without a case read "Unknown".
    /// </summary>
    public static string AccountTypeLabel(AccountType type) => type switch
    {
        AccountType.Savings => "Savings",
        AccountType.Current => "Current",
        AccountType.CreditCard => "Credit Card",
        AccountType.FixedDeposit => "Fixed Deposit",
        AccountType.RecurringDeposit => "Recurring Deposit",
        AccountType.Equity => "Equity",
        AccountType.MutualFundFolio => "Mutual Fund Folio",
        AccountType.RsuAccount => "RSU Account",
        AccountType.EsppAccount => "ESPP Account",
        AccountType.Nps => "NPS",
        AccountType.Epf => "EPF",
        AccountType.Ppf => "PPF",
        AccountType.Insurance => "Insurance",
        AccountType.Loan => "Loan",
        AccountType.Cash => "Cash",
        AccountType.RealEstate => "Real Estate",
        AccountType.GoldHolding => "Gold Holding",
        AccountType.DigitalMetal => "Digital Gold / Silver",
        _ => "Unknown"
    };

    /// <summary>
    /// Other and any unlisted or out-of-range value both read "Other".
    /// </summary>
    public static string PropertyTypeLabel(PropertyType t) => t switch
    {
        PropertyType.Apartment => "Apartment",
        PropertyType.Villa => "Villa",
        PropertyType.Plot => "Plot",
        PropertyType.Commercial => "Commercial",
        _ => "Other"
    };

    /// <summary>
    /// Unlike most labels here, the fallback is the enum's own name via ToString. An out-of-range
    /// numeric value therefore prints as its number rather than a fixed word.
    /// </summary>
    public static string PropertyStatusLabel(PropertyStatus s) => s switch { PropertyStatus.Booked => "Booked", PropertyStatus.UnderConstruction => "Under construction", PropertyStatus.HandedOver => "Handed over", PropertyStatus.SelfOccupied => "Self-occupied", PropertyStatus.LetOut => "Let out", PropertyStatus.Sold => "Sold", _ => s.ToString() };
    /// <summary>
    /// Custom and any unlisted kind read "Custom".
    /// </summary>
    public static string PaymentPlanKindLabel(PaymentPlanKind k) => k switch { PaymentPlanKind.ConstructionLinked => "Construction-linked", PaymentPlanKind.TimeLinked => "Time-linked", PaymentPlanKind.PossessionLinked => "Possession-linked", _ => "Custom" };
    /// <summary>
    /// Abbreviated members are spelled out for display, for example Plc becomes "Preferential
    /// location charge". Unlisted kinds read "Other".
    /// </summary>
    public static string CostLineKindLabel(CostLineKind k) => k switch { CostLineKind.Gst => "GST", CostLineKind.StampDuty => "Stamp duty", CostLineKind.RegistrationFee => "Registration", CostLineKind.Legal => "Legal and documentation", CostLineKind.Brokerage => "Brokerage", CostLineKind.Parking => "Parking", CostLineKind.ClubMembership => "Club membership", CostLineKind.Plc => "Preferential location charge", CostLineKind.MaintenanceDeposit => "Maintenance deposit", CostLineKind.LoanProcessingFee => "Loan processing fee", CostLineKind.LoanLegalTechnical => "Loan legal and technical", CostLineKind.LoanInsurance => "Loan insurance", CostLineKind.Interiors => "Interiors", CostLineKind.Renovation => "Renovation", _ => "Other" };
    /// <summary>
    /// BankAccount, LoanDisbursement and InvestmentSale get their own labels. Every other source
    /// reads "Other".
    /// </summary>
    public static string FundingSourceLabel(FundingSource s) => s switch { FundingSource.BankAccount => "Bank account", FundingSource.LoanDisbursement => "Loan disbursement", FundingSource.InvestmentSale => "Investment sale", _ => "Other" };
    /// <summary>
    /// Cancelled has no arm of its own, so any value other than Open, PartlyPaid or Paid reads
    /// "Cancelled".
    /// </summary>
    public static string DemandStatusLabel(DemandStatus s) => s switch { DemandStatus.Open => "Open", DemandStatus.PartlyPaid => "Partly paid", DemandStatus.Paid => "Paid", _ => "Cancelled" };
    /// <summary>
    /// Unlisted kinds fall back to the generic "Document".
    /// </summary>
    public static string AttachmentKindLabel(AttachmentKind k) => k switch { AttachmentKind.PaymentPlan => "Payment plan", AttachmentKind.DemandLetter => "Demand letter", AttachmentKind.Receipt => "Receipt", AttachmentKind.SanctionLetter => "Sanction letter", AttachmentKind.Agreement => "Agreement", AttachmentKind.InterestCertificate => "Interest certificate", AttachmentKind.Statement => "Statement", AttachmentKind.Photo => "Photo", _ => "Document" };
    /// <summary>
    /// Unlisted kinds read plain "Loan".
    /// </summary>
    public static string LoanKindLabel(LoanKind k) => k switch { LoanKind.Home => "Home loan", LoanKind.TopUp => "Top-up loan", LoanKind.LoanAgainstProperty => "Loan against property", LoanKind.Car => "Car loan", LoanKind.Personal => "Personal loan", LoanKind.Education => "Education loan", _ => "Loan" };
    /// <summary>
    /// The two disbursement states are worded as "released". Unlisted statuses fall back to the
    /// enum name, as in PropertyStatusLabel.
    /// </summary>
    public static string LoanStatusLabel(LoanStatus s) => s switch { LoanStatus.Sanctioned => "Sanctioned", LoanStatus.PartiallyDisbursed => "Partly released", LoanStatus.FullyDisbursed => "Fully released", LoanStatus.Closed => "Closed", LoanStatus.Foreclosed => "Foreclosed", LoanStatus.Transferred => "Transferred", _ => s.ToString() };
    /// <summary>
    /// Only Floating and Fixed are named, so Hybrid and any other value read "Hybrid".
    /// </summary>
    public static string RateTypeLabel(RateType t) => t switch { RateType.Floating => "Floating", RateType.Fixed => "Fixed", _ => "Hybrid" };
    /// <summary>
    /// Unlisted event kinds fall back to the enum member's name. Repayment is shown as "Instalment
    /// paid".
    /// </summary>
    public static string LoanEventKindLabel(TeldaRex.Domain.Loans.LoanEventKind k) => k switch { TeldaRex.Domain.Loans.LoanEventKind.Disbursement => "Disbursement", TeldaRex.Domain.Loans.LoanEventKind.Repayment => "Instalment paid", TeldaRex.Domain.Loans.LoanEventKind.RateChange => "Rate change", TeldaRex.Domain.Loans.LoanEventKind.Prepayment => "Prepayment", TeldaRex.Domain.Loans.LoanEventKind.Fee => "Fee", TeldaRex.Domain.Loans.LoanEventKind.Adjustment => "Adjustment", TeldaRex.Domain.Loans.LoanEventKind.EmiStart => "EMI starts", _ => k.ToString() };
    /// <summary>
    /// Paid has no arm, so it and every other unlisted value read "Paid".
    /// </summary>
    public static string MilestoneStatusLabel(MilestoneStatus s) => s switch { MilestoneStatus.Expected => "Expected", MilestoneStatus.Demanded => "Demanded", MilestoneStatus.PartlyPaid => "Partly paid", _ => "Paid" };
}
