/*
 * Exposes the application's Entity Framework Core tables as DbSet properties, one per entity type,
 * together with SaveChangesAsync. Application services query and write through this interface
 * instead of a concrete context. Rows added, changed or removed through any of the sets are
 * tracked by the same context, so a single save call writes them all.
 */
using Microsoft.EntityFrameworkCore;
using TeldaRex.Domain.Entities;

namespace TeldaRex.Application.Common;

public interface ITeldaRexDbContext
{
    /// <summary>
    /// Every set is get-only: callers add and remove rows through the DbSet itself and never
    /// replace it.
    /// </summary>
    DbSet<Household> Households { get; }
    DbSet<Member> Members { get; }
    DbSet<Institution> Institutions { get; }
    DbSet<Account> Accounts { get; }
    DbSet<Transaction> Transactions { get; }
    DbSet<Security> Securities { get; }
    DbSet<SecurityTransaction> SecurityTransactions { get; }
    DbSet<ManualAsset> ManualAssets { get; }
    DbSet<ManualAssetTransaction> ManualAssetTransactions { get; }
    DbSet<ValuationSnapshot> ValuationSnapshots { get; }
    DbSet<StatementImport> StatementImports { get; }
    DbSet<Category> Categories { get; }
    DbSet<CategoryRule> CategoryRules { get; }
    DbSet<AccountPasswordHint> AccountPasswordHints { get; }
    DbSet<SavingsGoal> SavingsGoals { get; }
    DbSet<Budget> Budgets { get; }
    DbSet<BudgetAmount> BudgetAmounts { get; }
    DbSet<IncomePlanAmount> IncomePlanAmounts { get; }
    DbSet<SubscriptionOverride> SubscriptionOverrides { get; }
    DbSet<ScheduledTransaction> ScheduledTransactions { get; }
    DbSet<TaxReturn> TaxReturns { get; }
    DbSet<TaxDeductionLine> TaxDeductionLines { get; }
    DbSet<TaxTreatment> TaxTreatments { get; }
    DbSet<TaxAdjustment> TaxAdjustments { get; }
    DbSet<TaxYearPlan> TaxYearPlans { get; }
    DbSet<TaxPlanSnapshot> TaxPlanSnapshots { get; }
    DbSet<InsurancePolicy> InsurancePolicies { get; }
    DbSet<PolicyDocument> PolicyDocuments { get; }
    DbSet<PolicyDocumentPage> PolicyDocumentPages { get; }
    DbSet<PolicyDocumentChunk> PolicyDocumentChunks { get; }
    DbSet<PolicyChatMessage> PolicyChatMessages { get; }
    DbSet<AssistantConversation> AssistantConversations { get; }
    DbSet<AssistantMessage> AssistantMessages { get; }
    DbSet<Notification> Notifications { get; }
    DbSet<Property> Properties { get; }
    DbSet<PaymentPlan> PaymentPlans { get; }
    DbSet<PlanMilestone> PlanMilestones { get; }
    DbSet<BuilderDemand> BuilderDemands { get; }
    DbSet<PropertyCostLine> PropertyCostLines { get; }
    DbSet<FundingLine> FundingLines { get; }
    DbSet<Loan> Loans { get; }
    DbSet<LoanTerms> LoanTerms { get; }
    DbSet<LoanOffer> LoanOffers { get; }
    DbSet<LoanEventRow> LoanEvents { get; }
    DbSet<Attachment> Attachments { get; }
    DbSet<StockGrant> StockGrants { get; }
    DbSet<GrantVest> GrantVests { get; }

    /// <summary>
    /// Nothing done through the sets above reaches the database until this is awaited. The returned
    /// int is the number of state entries EF Core wrote.
    /// </summary>
    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
}
