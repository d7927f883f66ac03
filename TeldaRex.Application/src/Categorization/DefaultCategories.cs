/*
 * Holds the built-in category tree that a new household is seeded with, as plain records rather
 * than household-owned entities. The short private factories build each node: expense categories
 * always carry a necessity, while income and transfer categories carry none. Sub-categories name a
 * necessity only where they depart from their parent. The loan sub-category names are composed
 * from LoanLabel, so code that looks up a loan's EMI or principal row by name gets the same string
 * the tree seeded.
 */
using System.Collections.Generic;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Categorization;

/// <summary>
/// A built-in category as it is written in code, before it becomes a
/// <see cref="Domain.Entities.Category"/> belonging to a household.
/// </summary>
/// <param name="Subs">
/// The default sub-categories. A sub-category may override the necessity of
/// its parent.
/// </param>
public sealed record DefaultCategory(
    string Name,
    string Icon,
    CategoryKind Kind,
    CategoryNecessity? Necessity,
    IReadOnlyList<DefaultSubCategory> Subs);

/// <summary>The category tree a fresh household is seeded with.</summary>
public static class DefaultCategories
{
    /// <summary>
    /// Constant aliases for the two necessity values, so that the tree below stays readable. Being
    /// const, they are usable before any static field is initialised.
    /// </summary>
    private const CategoryNecessity Need = CategoryNecessity.Need;
    private const CategoryNecessity Want = CategoryNecessity.Want;

    /// <summary>
    /// Builds a sub-category whose necessity defaults to null. In the tree a value is passed only
    /// where it differs from the parent. For example, "Furniture &amp; appliances" is Want under
    /// the Need category Housing, while "Rent" passes nothing.
    /// </summary>
    private static DefaultSubCategory S(string name, CategoryNecessity? necessity = null)
        => new(name, necessity);

    /// <summary>
    /// Builds an expense category; the necessity parameter is non-nullable, so every expense node
    /// in the tree has one. A params array with no arguments, as with "Other", gives a category
    /// with an empty sub-category list.
    /// </summary>
    private static DefaultCategory E(
        string name, string icon, CategoryNecessity necessity, params DefaultSubCategory[] subs)
        => new(name, icon, CategoryKind.Expense, necessity, subs);

    /// <summary>
    /// Builds an income category with a null necessity, since the necessity split is only applied
    /// to expenses here.
    /// </summary>
    private static DefaultCategory I(string name, string icon, params DefaultSubCategory[] subs)
        => new(name, icon, CategoryKind.Income, null, subs);

    /// <summary>
    /// Builds a transfer category, which, like income, is given a null necessity.
    /// </summary>
    private static DefaultCategory T(string name, string icon, params DefaultSubCategory[] subs)
        => new(name, icon, CategoryKind.Transfer, null, subs);

    /// <summary>The name of the expense category that holds loan repayments.</summary>
    public const string LoansCategory = "Loans";

    /// <summary>The salary sub-category that regular pay is filed under.</summary>
    public const string BasePayCategory = "Base Pay";

    /// <summary>
    /// The display label of a loan kind; the loan's EMI and principal
    /// sub-category names are built from it.
    /// </summary>
    public static string LoanLabel(LoanKind kind) => kind switch
    {
        LoanKind.Home              => "Home loan",
        LoanKind.TopUp             => "Top-up loan",
        LoanKind.LoanAgainstProperty => "Loan against property",
        LoanKind.Car               => "Car loan",
        LoanKind.Personal          => "Personal loan",
        LoanKind.Education         => "Education loan",
        _                          => "Other loan",
    };

    /// <summary>
    /// For example Home gives "Home loan · EMI"; the Loans sub-categories in the tree are built
    /// through this, so the label and the seeded name cannot drift apart.
    /// </summary>
    public static string EmiCategory(LoanKind kind) => LoanLabel(kind) + " · EMI";
    /// <summary>
    /// Shares LoanLabel with EmiCategory, so Car gives "Car loan · Principal payment". Any LoanKind
    /// not listed in LoanLabel's switch falls back to "Other loan · Principal payment".
    /// </summary>
    public static string PrincipalCategory(LoanKind kind) => LoanLabel(kind) + " · Principal payment";

    /// <summary>
    /// The tree is built once, when the type is first used, and is ordered as expenses, then
    /// income, then transfers and investing. Within Loans, only the Home and Car kinds get EMI and
    /// principal rows. Each EMI row passes no necessity, and each principal row is marked Want.
    /// Salary's first sub-category is seeded from BasePayCategory, and the Loans category itself is
    /// named by LoansCategory, so lookups by those constants match the seeded names.
    /// </summary>
    public static readonly IReadOnlyList<DefaultCategory> Tree = new DefaultCategory[]
    {
        // ----- EXPENSES ------------------------------------------------------
        E("Housing", "house", Need,
            S("Rent"),
            S("Maintenance & society charges"),
            S("Electricity"),
            S("Water"),
            S("Cooking gas"),
            S("Internet & TV"),
            S("Property tax"),
            S("Repairs & upkeep"),
            S("Furniture & appliances", Want)),

        E("Household help", "users", Need,
            S("Maid"),
            S("Cook"),
            S("Driver", Want),
            S("Nanny / caretaker"),
            S("Security & gardener"),
            S("Laundry & ironing", Want)),

        E("Groceries", "groceries", Need,
            S("Supermarket & online"),
            S("Vegetables & fruits"),
            S("Milk & dairy"),
            S("Meat & fish"),
            S("Cleaning & household supplies")),

        E("Food & Dining", "food", Want,
            S("Restaurants"),
            S("Food delivery"),
            S("Cafés & snacks"),
            S("Office canteen", Need)),

        E("Transport", "transport", Need,
            S("Fuel"),
            S("Cab & auto"),
            S("Metro, bus & local train"),
            S("Parking & tolls"),
            S("Vehicle service & repairs")),

        E("Phone & subscriptions", "smartphone", Want,
            S("Mobile", Need),
            S("Streaming"),
            S("Apps & software"),
            S("Memberships & clubs")),

        E("Health", "health", Need,
            S("Doctor & consultations"),
            S("Medicines"),
            S("Tests & diagnostics"),
            S("Hospital"),
            S("Dental & eye"),
            S("Fitness & gym", Want)),

        E("Education", "education", Need,
            S("School & college fees"),
            S("Tuition & coaching"),
            S("Books & supplies"),
            S("Courses & certifications", Want)),

        E("Children", "baby", Need,
            S("Daycare"),
            S("Clothes & toys", Want),
            S("Activities & classes", Want),
            S("Pocket money", Want)),

        E("Shopping", "shopping", Want,
            S("Clothing & footwear"),
            S("Electronics & gadgets"),
            S("Home & kitchen"),
            S("Personal care & grooming")),

        E("Entertainment", "fun", Want,
            S("Movies & events"),
            S("Outings"),
            S("Hobbies"),
            S("Games")),

        E("Travel", "travel", Want,
            S("Flights"),
            S("Trains & buses"),
            S("Hotels & stays"),
            S("Holidays & activities"),
            S("Visa & forex")),

        E("Family & giving", "gift", Want,
            S("Gifts"),
            S("Festivals & functions"),
            S("Support to parents & family", Need),
            S("Donations & charity"),
            S("Temple & religious")),

        E("Insurance", "shield", Need,
            S("Life insurance"),
            S("Health insurance"),
            S("Vehicle insurance"),
            S("Home insurance"),
            S("Other insurance")),

        E(LoansCategory, "landmark", Need,
            S(EmiCategory(LoanKind.Home)),
            S(PrincipalCategory(LoanKind.Home), Want),
            S(EmiCategory(LoanKind.Car)),
            S(PrincipalCategory(LoanKind.Car), Want),
            S("Loan charges")),

        E("Taxes", "file-text", Need,
            S("Income tax"),
            S("Professional tax"),
            S("Other taxes")),

        E("Fees & Charges", "fees", Need,
            S("Bank charges"),
            S("Card fees & interest"),
            S("Late fees & penalties")),

        E("Pets", "paw-print", Need,
            S("Pet food"),
            S("Vet"),
            S("Pet grooming & boarding", Want)),

        E("Property", "building", Need,
            S("Registration & stamp duty"),
            S("Builder extras", Want),
            S("Interiors", Want)),

        E("Other", "other", Want),

        // ----- INCOME --------------------------------------------------------
        I("Salary", "salary",
            S(BasePayCategory),
            S("Bonus"),
            S("Reimbursements")),

        I("Business & freelance", "briefcase"),

        I("Interest", "interest",
            S("Savings account interest"),
            S("FD & RD interest"),
            S("Bond interest")),

        I("Dividends", "dividend"),

        I("Rental income", "house"),

        I("Refunds", "refund",
            S("Cashback & rewards")),

        I("Gifts & other income", "gift",
            S("Gifts received")),

        // ----- TRANSFERS & INVESTING ----------------------------------------
        T("Transfers", "transfer"),
        T("Credit card payment", "credit-card"),
        T("Investments", "invest",
            S("Mutual funds & SIPs"),
            S("Stocks"),
            S("PPF, EPF & NPS"),
            S("Gold & silver")),
        T("Cash", "cash"),
    };
}
