/*
 * Answers a policy question by loading the stored policy document pages, scoring each page by
 * keyword hits and returning the two best pages as evidence, optionally narrowed to a named plan.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using TeldaRex.Application.Common;
using TeldaRex.Domain.Entities;

namespace TeldaRex.Application.Assistant;

public sealed partial class AssistantTools
{public Task<string> SearchPolicyDocAsync(JsonElement a) => With(async sp => {
    var db = sp.GetRequiredService<ITeldaRexDbContext>();
    string query = Str(a, "question") ?? "";
    string? plan = Str(a, "policy");

    var pages = await db.PolicyDocumentPages.AsNoTracking()
    .Where(p => p.HouseholdId == Hh)
    .Select(p => new { p.PageNumber, p.Text, Plan = db.PolicyDocuments.Where(d => d.Id == p.DocumentId).Select(d => db.InsurancePolicies.Where(x => x.Id == d.PolicyId).Select(x => x.PlanName).FirstOrDefault()).FirstOrDefault() })
    .ToListAsync();

    if (pages.Count == 0) return Out(new { note = "No policy document has been uploaded." });
    // The plan filter applies only when at least one page matches, so an unknown plan name
    // searches all pages instead of returning nothing.
    if (plan != null && pages.Any(p => p.Plan != null && Same(p.Plan, plan))) pages = pages.Where(p => p.Plan != null && Same(p.Plan, plan)).ToList();

    // Only words longer than three characters count, so "Is flood damage covered?" yields flood,
    // damage and covered.
    var words = query.ToLowerInvariant().Split(new[] { ' ', ',', '?', '.' }, StringSplitOptions.RemoveEmptyEntries).Where(w => w.Length > 3).ToList();
    // The score is how many query words appear anywhere in the page text; ties go to the lower
    // page number, and zero-score pages can still be returned.
    var rows = pages.Select(p => new { p, score = words.Count(w => p.Text.Contains(w, StringComparison.OrdinalIgnoreCase)) })
    .OrderByDescending(x => x.score).ThenBy(x => x.p.PageNumber).Take(2).ToList()
    .Select(r => new { plan = r.p.Plan, page = r.p.PageNumber, text = r.p.Text.Length > 2500 ? r.p.Text[..2500] : r.p.Text });
    return Out(new { evidence = rows });
    });
}
