/*
 * Contract for making sure a demo household exists and returning its id.
 */
namespace TeldaRex.Application.Demo;

public interface IDemoDataService
{
    Task<Guid> EnsureDemoHouseholdAsync(CancellationToken ct = default);
}
