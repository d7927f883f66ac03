/*
 * Entity Framework Core context for the whole domain, with one DbSet per stored entity type,
 * exposed to the Application layer through ITeldaRexDbContext. Model building runs in two stages:
 * ConfigureConventions sets column defaults for every decimal and enum property, then
 * OnModelCreating applies the per-entity configuration classes. The database provider and
 * connection come from the constructor options, not from this class.
 */
using Microsoft.EntityFrameworkCore;
using TeldaRex.Application.Common;
using TeldaRex.Domain.Entities;

namespace TeldaRex.Infrastructure.Persistence;

/// <summary>
/// Callers can query and save through the interface without depending on this concrete class.
/// </summary>
public class TeldaRexDbContext : DbContext, ITeldaRexDbContext
{
    /// <summary>
    /// Whoever builds the options, whether the host or the design-time factory, chooses the
    /// provider and connection string.
    /// </summary>
    public TeldaRexDbContext(DbContextOptions<TeldaRexDbContext> options) : base(options)
    {
    }

    /// <summary>
    /// Each property returns Set&lt;T&gt;() instead of holding a field, so there is no setter for
    /// EF to fill, and listing a type here puts it in the model.
    /// </summary>
    public DbSet<Household> Households => Set<Household>();
    public DbSet<Member> Members => Set<Member>();
    public DbSet<Institution> Institutions => Set<Institution>();
    public DbSet<Account> Accounts => Set<Account>();
    public DbSet<Transaction> Transactions => Set<Transaction>();
    public DbSet<Security> Securities => Set<Security>();
    public DbSet<SecurityTransaction> SecurityTransactions => Set<SecurityTransaction>();
    public DbSet<ManualAsset> ManualAssets => Set<ManualAsset>();
    public DbSet<ManualAssetTransaction> ManualAssetTransactions => Set<ManualAssetTransaction>();
    public DbSet<ValuationSnapshot> ValuationSnapshots => Set<ValuationSnapshot>();
    public DbSet<StatementImport> StatementImports => Set<StatementImport>();
    public DbSet<Category> Categories => Set<Category>();
    public DbSet<CategoryRule> CategoryRules => Set<CategoryRule>();
    public DbSet<AccountPasswordHint> AccountPasswordHints => Set<AccountPasswordHint>();
    public DbSet<SavingsGoal> SavingsGoals => Set<SavingsGoal>();
    public DbSet<Budget> Budgets => Set<Budget>();
    public DbSet<BudgetAmount> BudgetAmounts => Set<BudgetAmount>();
    public DbSet<IncomePlanAmount> IncomePlanAmounts => Set<IncomePlanAmount>();
    public DbSet<SubscriptionOverride> SubscriptionOverrides => Set<SubscriptionOverride>();
    public DbSet<ScheduledTransaction> ScheduledTransactions => Set<ScheduledTransaction>();
    public DbSet<TaxReturn> TaxReturns => Set<TaxReturn>();
    public DbSet<TaxDeductionLine> TaxDeductionLines => Set<TaxDeductionLine>();
    public DbSet<TaxTreatment> TaxTreatments => Set<TaxTreatment>();
    public DbSet<TaxAdjustment> TaxAdjustments => Set<TaxAdjustment>();
    public DbSet<TaxYearPlan> TaxYearPlans => Set<TaxYearPlan>();
    public DbSet<TaxPlanSnapshot> TaxPlanSnapshots => Set<TaxPlanSnapshot>();
    public DbSet<InsurancePolicy> InsurancePolicies => Set<InsurancePolicy>();
    public DbSet<PolicyDocument> PolicyDocuments => Set<PolicyDocument>();
    public DbSet<PolicyDocumentPage> PolicyDocumentPages => Set<PolicyDocumentPage>();
    public DbSet<PolicyDocumentChunk> PolicyDocumentChunks => Set<PolicyDocumentChunk>();
    public DbSet<PolicyChatMessage> PolicyChatMessages => Set<PolicyChatMessage>();
    public DbSet<AssistantConversation> AssistantConversations => Set<AssistantConversation>();
    public DbSet<AssistantMessage> AssistantMessages => Set<AssistantMessage>();
    public DbSet<Notification> Notifications => Set<Notification>();
    public DbSet<Property> Properties => Set<Property>();
    public DbSet<PaymentPlan> PaymentPlans => Set<PaymentPlan>();
    public DbSet<PlanMilestone> PlanMilestones => Set<PlanMilestone>();
    public DbSet<BuilderDemand> BuilderDemands => Set<BuilderDemand>();
    public DbSet<PropertyCostLine> PropertyCostLines => Set<PropertyCostLine>();
    public DbSet<FundingLine> FundingLines => Set<FundingLine>();
    public DbSet<Loan> Loans => Set<Loan>();
    public DbSet<LoanTerms> LoanTerms => Set<LoanTerms>();
    public DbSet<LoanOffer> LoanOffers => Set<LoanOffer>();
    /// <summary>
    /// By EF convention the table takes the property name rather than the type name, so it is
    /// LoanEvents unless a configuration sets another name.
    /// </summary>
    public DbSet<LoanEventRow> LoanEvents => Set<LoanEventRow>();
    public DbSet<Attachment> Attachments => Set<Attachment>();
    public DbSet<StockGrant> StockGrants => Set<StockGrant>();
    public DbSet<GrantVest> GrantVests => Set<GrantVest>();

    // Pin decimal storage precision globally to avoid the silent-truncation warning;
    // money is decimal, never `double`.
    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        // With 18 digits and 4 after the point, 14 remain before it, so the largest value is
        // 99,999,999,999,999.9999. Any enum member name longer than 32 characters will not fit its
        // column.
        configurationBuilder.Properties<decimal>().HavePrecision(18, 4);
        // Every enum column is stored as its string name, pinned explicitly here
        // to make the storage choice visible and provider-independent.
        configurationBuilder.Properties<Enum>().HaveConversion<string>().HaveMaxLength(32);
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // This finds every IEntityTypeConfiguration in this assembly by reflection, so keys,
        // relationships and column overrides live in those classes, and configurations kept in
        // other assemblies are ignored.
        modelBuilder.ApplyConfigurationsFromAssembly(typeof(TeldaRexDbContext).Assembly);
    }
}
