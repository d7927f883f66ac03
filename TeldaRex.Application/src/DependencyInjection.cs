using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace TeldaRex.Application;

/// <summary>Registers TeldaRex.Application services.</summary>
public static class DependencyInjection
{
    public static IServiceCollection AddTeldaRexApplication(this IServiceCollection services)
    {
        services.AddScoped<Ingestion.IStatementIngestionService, Ingestion.StatementIngestionService>();
        services.AddScoped<Ingestion.IStatementCommitService, Ingestion.StatementCommitService>();
        services.AddScoped<Ingestion.Batch.IStatementBundleStager, Ingestion.Batch.StatementBundleStager>();
        services.AddScoped<Ingestion.Equity.IEquityCommitService, Ingestion.Equity.EquityCommitService>();
        services.AddScoped<Analytics.NetWorthService>();
        services.AddScoped<Analytics.SpendingAnalyzer>();
        services.AddScoped<Analytics.PortfolioAnalyticsService>();
        services.AddScoped<Analytics.EquityQueryService>();
        services.AddScoped<Metals.IMetalService, Metals.MetalService>();
        services.AddScoped<Analytics.AssetAllocationService>();
        services.AddScoped<Analytics.SectorAllocationService>();
        services.AddScoped<Analytics.HarvestIdeasService>();
        services.AddScoped<Accounts.IAccountService, Accounts.AccountService>();
        services.AddScoped<Accounts.ICreditCardService, Accounts.CreditCardService>();
        services.AddScoped<Accounts.IAccountEntryService, Accounts.AccountEntryService>();
        services.AddScoped<Members.IMemberService, Members.MemberService>();
        services.AddScoped<Assets.IManualAssetService, Assets.ManualAssetService>();
        services.AddScoped<Demo.IDemoDataService, Demo.DemoDataService>();
        services.AddScoped<Transactions.ITransactionService, Transactions.TransactionService>();
        services.AddScoped<Categorization.ITransactionCategorizer, Categorization.TransactionCategorizer>();
        services.AddScoped<Categorization.ICategoryEditService, Categorization.CategoryEditService>();
        services.AddScoped<Transactions.LedgerService>();
        services.AddScoped<Transactions.ILedgerEditService, Transactions.LedgerEditService>();
        services.AddScoped<Savings.ISavingsGoalService, Savings.SavingsGoalService>();
        services.AddScoped<Budgeting.IBudgetService, Budgeting.BudgetService>();
        services.AddScoped<Budgeting.ISubscriptionService, Budgeting.SubscriptionService>();
        services.AddScoped<ScheduledTransactions.IScheduledTransactionService, ScheduledTransactions.ScheduledTransactionService>();
        services.AddScoped<TaxReturns.TaxCenterService>();
        services.AddScoped<Tax.TaxYearService>();
        services.AddScoped<Pricing.ISecurityProfileService, Pricing.SecurityProfileService>();
        services.AddScoped<Insurance.IInsurancePolicyService, Insurance.InsurancePolicyService>();
        services.AddScoped<Properties.IPropertyService, Properties.PropertyService>();
        services.AddScoped<Properties.IFundingService, Properties.FundingService>();

        // Documents
        services.AddScoped<Documents.IAttachmentService, Documents.AttachmentService>();

        // Payment plans
        services.TryAddSingleton<Ingestion.Plans.IOcrEngine, Ingestion.Plans.NullOcrEngine>();
        services.TryAddSingleton<Ingestion.Plans.IPaymentPlanAi, Ingestion.Plans.DisabledPaymentPlanAi>();
        services.AddScoped<Ingestion.Plans.IPaymentPlanImportService, Ingestion.Plans.PaymentPlanImportService>();

        // Loans + Payment-plan engine
        services.AddScoped<Loans.LoanService>();
        services.AddScoped<Loans.ILoanService>(sp => sp.GetRequiredService<Loans.LoanService>());
        services.AddScoped<Loans.ILoanCatchUp>(sp => sp.GetRequiredService<Loans.LoanService>());
        services.AddScoped<Loans.ILoanBillHook>(sp => sp.GetRequiredService<Loans.LoanService>());
        services.AddScoped<Loans.ILoanProjection, Loans.LoanProjection>();
        services.AddScoped<Loans.IEmiBillSync, Loans.EmiBillSync>();
        services.AddScoped<Loans.ILoanOfferService, Loans.LoanOfferService>();
        services.AddScoped<Loans.IHomeLoanTaxService, Loans.HomeLoanTaxService>();
        services.AddScoped<Properties.ICashFlowForecastService, Properties.CashFlowForecastService>();

        services.AddScoped<Insurance.IPremiumScheduleSync, Insurance.PremiumScheduleSync>();
        services.AddScoped<StockPlans.IStockGrantService, StockPlans.StockGrantService>();
        services.AddScoped<Insurance.IPolicyDocumentService, Insurance.PolicyDocumentService>();
        services.AddScoped<Insurance.IPolicyChatService, Insurance.PolicyChatService>();
        services.AddSingleton<Insurance.IInsuranceDocumentDetector, Insurance.InsuranceDocumentDetector>();

        // Notifications
        services.AddScoped<Notifications.INotificationService, Notifications.NotificationService>();
        services.TryAddSingleton<Notifications.IPlatformNotifier, Notifications.NullPlatformNotifier>();
        services.TryAddSingleton<Notifications.IReminderSettingsProvider, Notifications.DefaultReminderSettingsProvider>();
        services.TryAddSingleton<Notifications.IReminderReplanSignal, Notifications.NullReminderReplanSignal>();
        services.TryAddSingleton<Insurance.IInsuranceAi, Insurance.DisabledInsuranceAi>();

        // Assistant
        services.TryAddSingleton<Assistant.IAssistantModel>(
            new Assistant.UnavailableAssistantModel("The assistant is not available in this build."));
        services.AddScoped<Assistant.IAssistantService, Assistant.AssistantService>();

        return services;
    }
}
