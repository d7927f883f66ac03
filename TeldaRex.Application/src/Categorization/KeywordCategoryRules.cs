namespace TeldaRex.Application.Categorization;

/// <summary>
/// Keyword fallback for categorization: a small ordered merchant-key keyword → seeded category
/// name table. It is applied to a <see cref="MerchantKey"/> derived from a bank-statement
/// description. A match yields the seeded category name; a non-match returns <c>null</c> so the
/// caller can fall through to the next tier.
/// </summary>
/// <remarks>
/// Ordering rationale (first match wins): fee and cash buckets come before the broader payee
/// buckets so a generic word can't mis-bucket. Generic transfer descriptors
/// (IMPS/NEFT/RTGS/UPI/…) are deliberately ABSENT, so such rows decline. All keywords are
/// uppercase ASCII, matching MerchantKey's uppercase contract.
/// </remarks>
public static class KeywordCategoryRules
{
    // Merchant-key keyword → seeded category name. Fees and cash first, then the payee buckets.
    private static readonly (string Keyword, string Category)[] Rules =
    [
        // --- Fees & Charges (bank charges/GST counter-entries) ---
        ("DCARDFEE", "Fees & Charges"), ("ANW CHRGS", "Fees & Charges"), ("CHRGS", "Fees & Charges"),
        ("CHARGES", "Fees & Charges"), ("PENALTY", "Fees & Charges"), ("AMC", "Fees & Charges"),
        ("S TAX", "Fees & Charges"), ("GST", "Fees & Charges"),

        // --- Cash ---
        ("ATM CASH", "Cash"), ("CASH WDL", "Cash"), ("NFS", "Cash"), ("VAT MAT", "Cash"),

        // --- Food & Dining ---
        ("SWIGGY", "Food & Dining"), ("ZOMATO", "Food & Dining"), ("DOMINO", "Food & Dining"),
        ("RESTAURANT", "Food & Dining"), ("CAFE", "Food & Dining"), ("HOTEL SARAVANA", "Food & Dining"),

        // --- Groceries ---
        ("BIGBASKET", "Groceries"), ("DMART", "Groceries"), ("BLINKIT", "Groceries"), ("ZEPTO", "Groceries"),
        ("GROFERS", "Groceries"), ("SUPERMARKET", "Groceries"),

        // --- Shopping ---
        ("AMAZON", "Shopping"), ("FLIPKART", "Shopping"), ("MYNTRA", "Shopping"), ("AJIO", "Shopping"),
        ("SNAPDEAL", "Shopping"),

        // --- Transport ---
        ("IRCTC", "Transport"), ("UBER", "Transport"), ("OLA", "Transport"), ("FASTAG", "Transport"),
        ("PETROL", "Transport"), ("IOCL", "Transport"), ("BHARAT PETRO", "Transport"), ("HPCL", "Transport"),
        ("METRO RAIL", "Transport"),

        // --- Bills & Utilities ---
        ("TNEB", "Bills & Utilities"), ("ELECTRICITY", "Bills & Utilities"), ("AIRTEL", "Bills & Utilities"),
        ("VODAFONE", "Bills & Utilities"), ("BSNL", "Bills & Utilities"), ("JIO", "Bills & Utilities"),
        ("BROADBAND", "Bills & Utilities"), ("GAS", "Bills & Utilities"), ("ONLINE RECH", "Bills & Utilities"),
        ("MOBILE RECH", "Bills & Utilities"), ("TOP UP", "Bills & Utilities"),

        // --- Housing ---
        ("RENT", "Housing"), ("MAINTENANCE", "Housing"),

        // --- Entertainment ---
        ("NETFLIX", "Entertainment"), ("HOTSTAR", "Entertainment"), ("SPOTIFY", "Entertainment"),
        ("BOOKMYSHOW", "Entertainment"), ("PVR", "Entertainment"),

        // --- Health ---
        ("APOLLO", "Health"), ("PHARMA", "Health"), ("MEDIC", "Health"), ("HOSPITAL", "Health"),
        ("DIAGNOSTIC", "Health"), ("CLINIC", "Health"),

        // --- Education ---
        ("SCHOOL", "Education"), ("COLLEGE", "Education"), ("TUITION", "Education"), ("UNIVERSITY", "Education"),

        // --- Travel ---
        ("MAKEMYTRIP", "Travel"), ("GOIBIBO", "Travel"), ("YATRA", "Travel"), ("INDIGO", "Travel"),
        ("AIRLINE", "Travel"),

        // --- Investments ---
        ("EBA NSE", "Investments"), ("EBA BSE", "Investments"), ("ZERODHA", "Investments"), ("GROWW", "Investments"),
        ("MUTUAL FUND", "Investments"), ("SIP", "Investments"),

        // --- Salary ---
        ("SALARY", "Salary"),

        // --- Interest ---
        ("INT PD", "Interest"), ("INTEREST", "Interest"),

        // --- Dividends ---
        ("DIVIDEND", "Dividends"),

        // --- Refunds ---
        ("REFUND", "Refunds"), ("REVERSAL", "Refunds")
    ];

    /// <summary>
    /// Returns the seeded category name for a merchant key, or <c>null</c> when none match.
    /// Precondition: the key is already uppercase (<see cref="MerchantKey.From"/> normalizes at the
    /// source). Uses an ordinal (case-sensitive) <c>Contains</c>; first match wins.
    /// </summary>
    /// <param name="merchantKey">The statement merchant key.</param>
    /// <returns>The matched seeded category name, or <c>null</c>.</returns>
    public static string? Match(string merchantKey)
    {
        // Blank or whitespace keys, including the empty key MerchantKey.From returns for a blank
        // description, decline at once, so no keyword is tested against them.
        if (string.IsNullOrWhiteSpace(merchantKey))
        {
            return null;
        }

        // Order matters because a key can hold several keywords. "ATM CASH CHRGS" contains both
        // "CHRGS" and "ATM CASH" and lands in Fees & Charges only because the fee rows come first.
        // Moving a row changes which bucket wins.
        foreach (var (keyword, category) in Rules)
        {
            // This is a substring test, not a whole-word test, so short keywords like "OLA",
            // "GAS", "SIP", "JIO" or "RENT" also match inside longer words. Any new keyword should
            // be checked against the rows above it before being added.
            if (merchantKey.Contains(keyword, StringComparison.Ordinal))
            {
                // The first hit ends the scan, so no later rule is consulted and no tie between
                // categories is ever reported.
                return category;
            }
        }

        // A null here means no keyword matched, which is different from a category. Callers treat
        // it as the cue to fall through to the next categorization tier.
        return null;
    }
}
