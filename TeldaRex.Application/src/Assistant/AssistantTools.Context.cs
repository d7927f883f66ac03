/*
 * Gathers a household's data for the assistant. One method reads members, accounts and spending
 * categories through the database context and joins them into three labelled text lines. The other
 * walks every property listed by the property service and fetches each one's detail to add costs,
 * demands and funding split. Both resolve their services from the provider passed in and filter by
 * Hh.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using TeldaRex.Application.Common;
using TeldaRex.Application.Properties;

namespace TeldaRex.Application.Assistant;

public sealed partial class AssistantTools
{
    internal async Task<string> GetContextAsync(IServiceProvider sp)
    {
        ITeldaRexDbContext db = sp.GetRequiredService<ITeldaRexDbContext>();
        // Member names keep the order the query returns; only accounts are sorted, later, by name.
        List<string> members = await db.Members.AsNoTracking()
            .Where(m => m.HouseholdId == Hh).Select(m => m.DisplayName).ToListAsync();
        // Holder comes from a subquery on members matching the account's MemberId, and is null
        // when no member matches.
        var accounts = await db.Accounts.AsNoTracking()
            .Where(x => x.HouseholdId == Hh)
            .Select(x => new
            {
                x.Name, x.Type,
                Holder = db.Members.Where(m => m.Id == x.MemberId)
                    .Select(m => (string?)m.DisplayName).FirstOrDefault()
            })
            .ToListAsync();
        List<string> categories = (await NamesAsync(db)).Categories;
        // Example: an account named Savings of type Bank held by member A prints as "Savings
        // (Bank, A)"; without a holder it prints as "Savings (Bank)".
        string accountLines = string.Join("; ",
            accounts.OrderBy(x => x.Name).Select(x =>
                x.Holder is null ? $"{x.Name} ({x.Type})" : $"{x.Name} ({x.Type}, {x.Holder})"));
        return $"Household members: {string.Join(", ", members)}.\n" +
               $"Accounts: {accountLines}.\n" +
               $"Spending categories: {string.Join(", ", categories)}.";
    }

    private async Task<string> PropertiesAsync(IServiceProvider sp)
    {
        IPropertyService props = sp.GetRequiredService<IPropertyService>();
        IReadOnlyList<PropertySummary> list = await props.ListAsync(Hh, Today);
        var properties = new List<object>();
        foreach (PropertySummary p in list)
        {
            // Detail is fetched one property at a time, so each listed property costs one more
            // awaited call; a null detail leaves Cost, Demands and Split null instead of failing.
            PropertyDetail? d = await props.GetAsync(Hh, p.Id, Today);
            properties.Add(new
            {
                p.Name, Type = p.Type.ToString(), Status = p.Status.ToString(), p.City,
                p.Builder,
                AgreementValue = R(p.AgreementValue), CostPaid = R(p.CostPaid),
                CostDue = R(p.CostDue), MarketValue = R(p.MarketValue),
                LoansOutstanding = R(p.LoansOutstanding), p.ExpectedPossessionDate,
                Next = p.Next is null ? null
                    : new { p.Next.DueDate, Amount = R(p.Next.Amount), p.Next.What },
                Cost = d is null ? null : new
                {
                    BuilderPaid = R(d.Costs.BuilderPaid), BuilderDue = R(d.Costs.BuilderDue),
                    GstPaid = R(d.Costs.GstPaid), GstDue = R(d.Costs.GstDue),
                    OtherPaid = R(d.Costs.OtherPaid), OtherDue = R(d.Costs.OtherDue),
                    Lines = d.CostLines.Select(c => new { c.Description, Amount = R(c.Amount) })
                },
                Demands = d?.Demands.Select(x => new
                {
                    Milestone = x.MilestoneName, x.DueDate, Total = R(x.Total),
                    Paid = R(x.Paid), Status = x.Status.ToString()
                }),
                Split = d is null ? null : new
                {
                    Own = R(d.Split.Own), FromLoans = R(d.Split.FromLoans),
                    d.Split.OwnPercent
                }
            });
        }
        // The list is wrapped in an object with a single properties field before it goes to Out.
        return Out(new { properties });
    }
}
