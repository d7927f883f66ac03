using TeldaRex.Application.Ingestion;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Infrastructure.Ingestion.Unlock;

/// <summary>
/// The passwords Indian banks put on e-statements, built from the holder's names, date of birth
/// and the account's numbers. The bank's own recipe for the statement kind comes first; the other
/// common shapes (name prefix with the birth date in each format, the birth date alone, the
/// account's numbers) follow, so a statement from a bank whose recipe changed still opens.
/// </summary>
public sealed class PasswordCandidateGenerator : IPasswordCandidateGenerator
{
    public IReadOnlyList<PasswordCandidate> Generate(PasswordInput input)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var list = new List<PasswordCandidate>();
        void Add(string? password, string pattern)
        {
            if (!string.IsNullOrEmpty(password) && seen.Add(password)) list.Add(new PasswordCandidate(password, pattern));
        }

        var names = input.Names.Select(Letters).Where(n => n.Length > 0).Distinct().ToList();
        var dob = input.DateOfBirth;
        var ddmm = dob?.ToString("ddMM");
        var ddmmyy = dob?.ToString("ddMMyy");
        var ddmmyyyy = dob?.ToString("ddMMyyyy");
        var last4 = Last(input.CardLast4 ?? input.AccountNumber, 4);

        // The bank's own recipe for this kind of statement.
        foreach (var name in names)
        {
            var four = name.Length >= 4 ? name[..4] : name;
            switch (input.Bank, input.Kind)
            {
                case (BankProfile.Icici, _) when ddmm is not null:
                    Add(four.ToLowerInvariant() + ddmm, "name4 lower + ddMM");
                    break;
                case (BankProfile.Hdfc, StatementKind.CreditCard) when ddmm is not null:
                    Add(four.ToUpperInvariant() + ddmm, "NAME4 upper + ddMM");
                    break;
                case (BankProfile.Axis, _) when ddmm is not null:
                    Add(four.ToUpperInvariant() + ddmm, "NAME4 upper + ddMM");
                    break;
            }
        }
        if (input.Bank == BankProfile.Hdfc && input.Kind != StatementKind.CreditCard) Add(input.CustomerId, "customer id");
        if (input.Bank == BankProfile.Sbi && ddmmyyyy is not null && last4 is not null) Add(ddmmyyyy + last4, "ddMMyyyy + card last 4");

        // Every other common shape.
        foreach (var name in names)
        {
            var four = name.Length >= 4 ? name[..4] : name;
            foreach (var (date, format) in new[] { (ddmm, "ddMM"), (ddmmyy, "ddMMyy"), (ddmmyyyy, "ddMMyyyy"), (dob?.ToString("yyyy"), "yyyy") })
            {
                if (date is null) continue;
                Add(four.ToLowerInvariant() + date, $"name4 lower + {format}");
                Add(four.ToUpperInvariant() + date, $"NAME4 upper + {format}");
            }
            if (last4 is not null)
            {
                Add(four.ToUpperInvariant() + last4, "NAME4 upper + last 4");
                Add(four.ToLowerInvariant() + last4, "name4 lower + last 4");
            }
        }
        Add(ddmmyyyy, "ddMMyyyy");
        Add(ddmmyy, "ddMMyy");
        if (ddmmyyyy is not null && last4 is not null) Add(ddmmyyyy + last4, "ddMMyyyy + last 4");
        Add(input.CustomerId, "customer id");
        Add(input.AccountNumber, "account number");
        return list;
    }

    private static string Letters(string name) =>
        new(name.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Where(char.IsLetter).ToArray() ?? []);

    private static string? Last(string? digits, int count)
    {
        var d = new string((digits ?? "").Where(char.IsDigit).ToArray());
        return d.Length >= count ? d[^count..] : null;
    }
}
