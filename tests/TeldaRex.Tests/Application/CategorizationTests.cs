using Microsoft.Extensions.DependencyInjection;
using TeldaRex.Application.Categorization;
using TeldaRex.Application.Common;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Tests.Application;

public class MerchantKeyTests
{
    [Fact]
    public void Reference_numbers_and_punctuation_drop_out_so_repeat_charges_share_a_key()
    {
        // Digits are stripped even inside a token, so 4321xxxx7788 leaves XXXX. The date and the
        // '.' are dropped too. Only the day and the case differ between the two months, so both
        // give one key.
        var march = MerchantKey.From("POS 4321xxxx7788 Netflix.com 12/03");
        var april = MerchantKey.From("POS 4321XXXX7788 NETFLIX.COM 12/04");

        Assert.Equal("POS XXXX NETFLIX COM", march);
        Assert.Equal(march, april);
    }

    [Fact]
    public void A_single_digit_inside_a_name_survives()
    {
        // The lone 7 stays in its word, while the all-digit token 0042 is dropped.
        Assert.Equal("7ELEVEN STORE", MerchantKey.From("7Eleven Store 0042"));
    }

    [Fact]
    public void Only_the_first_six_letter_tokens_are_kept()
    {
        // "D-" becomes D and "A/C" splits into A and C. Everything after the sixth token is cut.
        Assert.Equal("ACH D BSE LTD CLEARING A", MerchantKey.From("ACH D- BSE LTD CLEARING A/C MUTUAL FUND 0012"));
    }

    [Fact]
    public void A_long_key_is_cut_to_64_characters_without_a_trailing_space()
    {
        // 63 letters, a space and B make 65 characters. Cutting to 64 would leave a trailing
        // space, which is trimmed, so 63 remain.
        var key = MerchantKey.From(new string('A', 63) + " B");

        Assert.Equal(new string('A', 63), key);
    }

    [Fact]
    public void A_description_with_no_letters_falls_back_to_its_normalized_text_and_a_blank_one_to_empty()
    {
        // Digits-only text keeps its digits, with inner space runs collapsed and the ends trimmed.
        // Whitespace alone gives the empty string.
        Assert.Equal("000123 456", MerchantKey.From("  000123   456 "));
        Assert.Equal("", MerchantKey.From("   "));
    }
}

public class KeywordCategoryRulesTests
{
    [Fact]
    public void The_first_matching_row_wins_so_fees_beat_cash()
    {
        // Both keys hold ATM and CASH. CHRGS hits the fees row, which is listed before the cash
        // row.
        Assert.Equal("Fees & Charges", KeywordCategoryRules.Match("ATM CASH CHRGS"));
        Assert.Equal("Cash", KeywordCategoryRules.Match("ATM CASH WDL"));
    }

    [Fact]
    public void Generic_transfer_descriptors_and_blank_keys_decline()
    {
        // Transfer words alone name no category, so Match returns null rather than guessing.
        Assert.Null(KeywordCategoryRules.Match("UPI NEFT IMPS RTGS TRANSFER"));
        Assert.Null(KeywordCategoryRules.Match(""));
    }

    [Fact]
    public void A_lowercase_description_matches_once_it_has_become_a_merchant_key()
    {
        // Match expects an upper-cased merchant key, so the raw lower-case text is passed through
        // MerchantKey first.
        Assert.Equal("Food & Dining", KeywordCategoryRules.Match(MerchantKey.From("upi/998877/zomato ltd")));
    }
}

public class TransactionCategorizerTests
{
    /// <summary>
    /// Records every merchant key sent to it, so tests can check which keys reached the model.
    /// </summary>
    private sealed class FakeAi(Func<IReadOnlyList<string>, IReadOnlyDictionary<string, string>> answer) : IAiCategorizer
    {
        public bool IsEnabled => true;
        public List<string> Asked { get; } = [];

        public Task<IReadOnlyDictionary<string, string>> CategorizeAsync(IReadOnlyList<string> merchantKeys,
            IReadOnlyList<string> categoryNames, IReadOnlyList<CategorizedMerchant> examples, CancellationToken ct = default)
        {
            Asked.AddRange(merchantKeys);
            return Task.FromResult(answer(merchantKeys));
        }
    }

    private sealed class Seed
    {
        public Guid Household, Account;
        public Dictionary<string, Guid> Cat = new();
    }

    private static async Task<Seed> SeedAsync(ITeldaRexDbContext db, params string[] categories)
    {
        var household = new Household { Name = "H" };
        var account = new Account { HouseholdId = household.Id, Name = "Savings", Type = AccountType.Savings, AssetClass = AssetClass.Cash };
        var seed = new Seed { Household = household.Id, Account = account.Id };
        db.Households.Add(household);
        db.Accounts.Add(account);
        foreach (var name in categories)
        {
            var c = new Category { HouseholdId = household.Id, Name = name, Kind = CategoryKind.Expense };
            db.Categories.Add(c);
            seed.Cat[name] = c.Id;
        }
        await db.SaveChangesAsync();
        return seed;
    }

    /// <summary>
    /// The hash joins merchant, day and category so each seeded row stays distinct. The day
    /// defaults to 1 January and separates repeat rows.
    /// </summary>
    private static void Past(ITeldaRexDbContext db, Seed s, string merchant, string category, CategorySource source, int day = 1) =>
        db.Transactions.Add(new Transaction
        {
            HouseholdId = s.Household, AccountId = s.Account, PostedDate = new DateOnly(2026, 1, day), Amount = -100m,
            Type = TransactionType.Debit, Description = merchant, NormalizedDescriptionHash = merchant + day + category,
            MerchantKey = merchant, CategoryId = s.Cat[category], CategorySource = source,
        });

    private static void Rule(ITeldaRexDbContext db, Seed s, CategoryMatchScope scope, string key, string category) =>
        db.CategoryRules.Add(new CategoryRule { HouseholdId = s.Household, Scope = scope, MatchKey = key, CategoryId = s.Cat[category] });

    [Fact]
    public async Task Each_tier_names_only_what_the_tiers_above_it_left()
    {
        using var app = new TestApp();
        using var scope = app.Services.CreateScope();
        var db = app.Get<ITeldaRexDbContext>(scope);
        var s = await SeedAsync(db, "Groceries", "Food & Dining", "Shopping", "Transport", "Health");

        // BIGBASKET: rule (Shopping) over history (Health) and keyword (Groceries).
        Rule(db, s, CategoryMatchScope.Merchant, "UPI BIGBASKET", "Shopping");
        Past(db, s, "UPI BIGBASKET", "Health", CategorySource.Manual);
        // ZOMATO: history (Transport) over the model (Health) and keyword (Food & Dining).
        Past(db, s, "UPI ZOMATO", "Transport", CategorySource.Keyword);
        await db.SaveChangesAsync();

        // The model answers by merchant key with a category name, which must match one of the
        // household's categories.
        var ai = new FakeAi(_ => new Dictionary<string, string>
        {
            ["UPI ZOMATO"] = "Health",
            ["UPI AMAZON PAY"] = "groceries",   // the model, matched ignoring case, over keyword (Shopping)
            ["UPI UBER TRIP"] = "Mobility",     // not a household category: falls to keyword (Transport)
        });
        // Tier order: rule, then history, then model, then keyword. The transfer matches no tier
        // and gets no entry at all.
        var result = await new TransactionCategorizer(db, ai).SuggestAsync(s.Household,
            ["UPI/111111/BIGBASKET", "UPI/222222/ZOMATO", "UPI/333333/AMAZON PAY", "UPI/444444/UBER TRIP", "UPI/555555/NEFT TRANSFER"]);

        Assert.Equal(new CategorySuggestion(s.Cat["Shopping"], CategorySource.Rule), result["UPI/111111/BIGBASKET"]);
        Assert.Equal(new CategorySuggestion(s.Cat["Transport"], CategorySource.History), result["UPI/222222/ZOMATO"]);
        Assert.Equal(new CategorySuggestion(s.Cat["Groceries"], CategorySource.Ai), result["UPI/333333/AMAZON PAY"]);
        Assert.Equal(new CategorySuggestion(s.Cat["Transport"], CategorySource.Keyword), result["UPI/444444/UBER TRIP"]);
        Assert.False(result.ContainsKey("UPI/555555/NEFT TRANSFER"));
        // Keys already settled by a rule or by history are never sent to the model.
        Assert.DoesNotContain("UPI BIGBASKET", ai.Asked);
        Assert.DoesNotContain("UPI ZOMATO", ai.Asked);
    }

    [Fact]
    public async Task An_exact_description_rule_beats_a_merchant_rule()
    {
        using var app = new TestApp();
        using var scope = app.Services.CreateScope();
        var db = app.Get<ITeldaRexDbContext>(scope);
        var s = await SeedAsync(db, "Shopping", "Health");
        Rule(db, s, CategoryMatchScope.Merchant, "UPI AMAZON", "Shopping");
        Rule(db, s, CategoryMatchScope.ExactDescription, "UPI/123456/AMAZON", "Health");
        await db.SaveChangesAsync();

        // The leading space and lower case still meet the exact-description rule, while the other
        // description falls through to the merchant rule.
        var result = await new TransactionCategorizer(db, new FakeAi(_ => new Dictionary<string, string>()))
            .SuggestAsync(s.Household, [" upi/123456/amazon", "UPI/777777/AMAZON"]);

        // Both descriptions have the merchant key "UPI AMAZON"; only the first is the exact one.
        Assert.Equal(s.Cat["Health"], result[" upi/123456/amazon"].CategoryId);
        Assert.Equal(s.Cat["Shopping"], result["UPI/777777/AMAZON"].CategoryId);
    }

    [Fact]
    public async Task History_follows_what_the_user_confirmed_over_more_numerous_suggestions()
    {
        using var app = new TestApp();
        using var scope = app.Services.CreateScope();
        var db = app.Get<ITeldaRexDbContext>(scope);
        var s = await SeedAsync(db, "Groceries", "Health");
        for (var day = 1; day <= 3; day++) Past(db, s, "DMART STORE", "Groceries", CategorySource.Keyword, day);
        // Three keyword-sourced rows say Groceries and one manual row says Health. The manual
        // choice must win although it is outnumbered.
        Past(db, s, "DMART STORE", "Health", CategorySource.Manual, 4);
        await db.SaveChangesAsync();

        var result = await new TransactionCategorizer(db, new FakeAi(_ => new Dictionary<string, string>()))
            .SuggestAsync(s.Household, ["DMART STORE 0099"]);

        Assert.Equal(new CategorySuggestion(s.Cat["Health"], CategorySource.History), result["DMART STORE 0099"]);
    }

    [Fact]
    public async Task A_failing_model_hands_its_descriptions_to_the_keyword_tier()
    {
        using var app = new TestApp();
        using var scope = app.Services.CreateScope();
        var db = app.Get<ITeldaRexDbContext>(scope);
        var s = await SeedAsync(db, "Entertainment");

        // The model throws. The call must still succeed, with the keyword tier taking the
        // description.
        var result = await new TransactionCategorizer(db, new FakeAi(_ => throw new HttpRequestException("down")))
            .SuggestAsync(s.Household, ["NETFLIX.COM 12345"]);

        Assert.Equal(new CategorySuggestion(s.Cat["Entertainment"], CategorySource.Keyword), result["NETFLIX.COM 12345"]);
    }
}
