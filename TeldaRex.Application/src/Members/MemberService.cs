/*
 * Lists, adds, renames and removes a household's members through the database context. Each lookup
 * filters on the household id, and update and delete also match the member id, so a member id from
 * another household acts as if it were absent. Each change is saved straight away with its own
 * SaveChangesAsync call.
 */
using Microsoft.EntityFrameworkCore;
using TeldaRex.Application.Common;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Members;

public sealed record MemberView(Guid Id, string DisplayName, RelationshipType Relationship);

public sealed class MemberService : IMemberService
{
    private readonly ITeldaRexDbContext _db;

    public MemberService(ITeldaRexDbContext db)
    {
        _db = db;
    }

    public async Task<IReadOnlyList<MemberView>> ListAsync(Guid householdId, CancellationToken ct = default)
    {
        // The Self member sorts first (key 0, every other relationship gets 1), then by name; so a
        // Self named "Zoe" comes before "Adam".
        return await _db.Members.Where(m => m.HouseholdId == householdId)
            .OrderBy(m => m.Relationship == RelationshipType.Self ? 0 : 1)
            .ThenBy(m => m.DisplayName)
            .Select(m => new MemberView(m.Id, m.DisplayName, m.Relationship))
            .ToListAsync(ct);
    }

    public async Task<Guid> CreateAsync(Guid householdId, string displayName, RelationshipType relationship, CancellationToken ct = default)
    {
        var member = new Member
        {
            HouseholdId = householdId,
            DisplayName = displayName.Trim(),
            Relationship = relationship
        };

        _db.Members.Add(member);
        await _db.SaveChangesAsync(ct);
        return member.Id;
    }

    public async Task UpdateAsync(Guid householdId, Guid memberId, string displayName, RelationshipType relationship, CancellationToken ct = default)
    {
        // A null name becomes empty, so null and whitespace-only names both fail the check below.
        var name = (displayName ?? "").Trim();

        if (name.Length == 0)
        {
            throw new InvalidOperationException("A member needs a name.");
        }

        // Matching the household too means a member belonging to another household reports "Member
        // not found".
        var member = await _db.Members.FirstOrDefaultAsync(m => m.Id == memberId && m.HouseholdId == householdId, ct);

        if (member is null)
        {
            throw new InvalidOperationException("Member not found.");
        }

        member.DisplayName = name;
        member.Relationship = relationship;
        await _db.SaveChangesAsync(ct);
    }

    public async Task<bool> DeleteAsync(Guid householdId, Guid memberId, CancellationToken ct = default)
    {
        var member = await _db.Members.FirstOrDefaultAsync(m => m.Id == memberId && m.HouseholdId == householdId, ct);

        // An absent member returns false rather than throwing, unlike UpdateAsync.
        if (member is null)
        {
            return false;
        }

        // Deletion is refused while any account in this household names this member, and the
        // thrown message names them.
        var heldAccounts = await _db.Accounts.AnyAsync(a => a.HouseholdId == householdId && a.MemberId == memberId, ct);

        if (heldAccounts)
        {
            throw new InvalidOperationException(member.DisplayName + " still holds accounts. Reassign them to someone else first.");
        }

        _db.Members.Remove(member);
        await _db.SaveChangesAsync(ct);
        return true;
    }
}
