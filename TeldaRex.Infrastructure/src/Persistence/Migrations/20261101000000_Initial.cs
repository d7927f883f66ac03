/*
 * Creates the whole database schema in one step: Up builds all 47 tables with their primary keys,
 * foreign keys and one check constraint, then adds every index, and Down drops all the tables
 * again. Up creates each table only after the tables its foreign keys point to, so each
 * CreateTable can declare its keys in place. Down runs in the opposite direction: tables holding
 * foreign keys are dropped first and Households last. Every table ends with the same columns: a
 * Guid Id primary key, CreatedUtc, ModifiedUtc, a nullable DeletedUtc and a required Version. Most
 * tables carry a HouseholdId, but only Members ties it to Households with a foreign key.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace TeldaRex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class Initial : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Conversation header rows; AssistantMessages refers to them by ConversationId with
            // cascade. The tables from here through TaxYearPlans declare no foreign key to any
            // other table, apart from the key Categories has to itself, so they can be created
            // before everything else. Store types follow one pattern throughout: Guid, string,
            // decimal, DateOnly and DateTimeOffset use TEXT, bool, int and long use INTEGER,
            // double uses REAL, and byte arrays use BLOB.
            migrationBuilder.CreateTable(
                name: "AssistantConversations",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    HouseholdId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Title = table.Column<string>(type: "TEXT", nullable: false),
                    LastMessageUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    CreatedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    ModifiedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Each primary key is the Guid Id in a TEXT column. No default value is
                    // declared anywhere in this migration, so every insert must supply the Id, and
                    // the required Version, CreatedUtc and ModifiedUtc values.
                    table.PrimaryKey("PK_AssistantConversations", x => x.Id);
                });

            // Attachments point at their owner through the OwnerKind and OwnerId pair rather than
            // a foreign key. The owner can therefore be a row of any table, but the database
            // neither checks that the owner exists nor removes attachments when the owner is
            // deleted. The maxLength values are kept in the migration, but the column type stays
            // plain TEXT, so the database itself does not cap the length.
            migrationBuilder.CreateTable(
                name: "Attachments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    HouseholdId = table.Column<Guid>(type: "TEXT", nullable: false),
                    OwnerKind = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    OwnerId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Kind = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    FileName = table.Column<string>(type: "TEXT", maxLength: 512, nullable: false),
                    FileSha256 = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    SizeBytes = table.Column<long>(type: "INTEGER", nullable: false),
                    ContentType = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                    PageCount = table.Column<int>(type: "INTEGER", nullable: true),
                    CloudBlobName = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                    CloudUploadedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 1024, nullable: true),
                    CreatedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    ModifiedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Attachments", x => x.Id);
                });

            // Categories form a tree through the nullable ParentId, and a null ParentId marks a
            // top-level row. BudgetAmounts, Budgets, CategoryRules, IncomePlanAmounts,
            // Transactions and ScheduledTransactions all point here, each with its own delete
            // action, so deleting one category can delete, clear or block rows in six tables.
            migrationBuilder.CreateTable(
                name: "Categories",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    HouseholdId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    ParentId = table.Column<Guid>(type: "TEXT", nullable: true),
                    IconKey = table.Column<string>(type: "TEXT", nullable: true),
                    Kind = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    Necessity = table.Column<string>(type: "TEXT", maxLength: 32, nullable: true),
                    CreatedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    ModifiedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Categories", x => x.Id);
                    // Restrict on the self reference means a category that still has child rows
                    // cannot be deleted. A tree must be removed from the leaves upward, or its
                    // children moved to another parent first. For example, deleting a parent with
                    // two children fails until both children are gone or have a different
                    // ParentId.
                    table.ForeignKey(
                        name: "FK_Categories_Categories_ParentId",
                        column: x => x.ParentId,
                        principalTable: "Categories",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Household rows are the root of the schema. Only Members reaches them through a
            // foreign key, so deleting a household cascades to its members and to nothing else.
            // Rows in other tables that carry the same HouseholdId stay in place.
            migrationBuilder.CreateTable(
                name: "Households",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    BaseCurrency = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    ModifiedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Households", x => x.Id);
                });

            // Institutions have no household column and are shared by all households. Accounts,
            // InsurancePolicies, LoanOffers and Loans point here. The unique index on Code,
            // created later, makes each Code appear once across the whole table, including rows
            // whose DeletedUtc is set.
            migrationBuilder.CreateTable(
                name: "Institutions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Code = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    DisplayName = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    Kind = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    Country = table.Column<string>(type: "TEXT", maxLength: 2, nullable: false),
                    CreatedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    ModifiedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Institutions", x => x.Id);
                });

            // Notifications carry a DueDate and a FireAtUtc, plus a Status and optional
            // DeliveredUtc and ReadUtc timestamps. SourceId is a bare Guid with no foreign key, so
            // it is never checked or cleared. DedupKey is required. Through the unique index on
            // HouseholdId and DedupKey, an insert that repeats a household's existing key fails
            // instead of adding a second notification.
            migrationBuilder.CreateTable(
                name: "Notifications",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    HouseholdId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Kind = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    Title = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    Body = table.Column<string>(type: "TEXT", maxLength: 512, nullable: false),
                    Route = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    DueDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    FireAtUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    Status = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    SourceId = table.Column<Guid>(type: "TEXT", nullable: true),
                    DedupKey = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    DeliveredUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    ReadUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    CreatedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    ModifiedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Notifications", x => x.Id);
                });

            // Money columns here, as everywhere in this migration, are decimals declared with
            // precision 18 and scale 4 but stored in TEXT columns. The TEXT type itself applies
            // neither limit, so the database does not round or reject values with more digits.
            // Transactions link to a goal through SavingsGoalId with SetNull, so deleting a goal
            // keeps those transactions and clears only that column.
            migrationBuilder.CreateTable(
                name: "SavingsGoals",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    HouseholdId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    TargetAmount = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    SavedAmount = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    TargetDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    IconKey = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    PlannedMonthly = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: true),
                    CreatedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    ModifiedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SavingsGoals", x => x.Id);
                });

            // Securities carry no household column. Neither Symbol nor Isin is unique: their later
            // indexes only speed up lookups, so one symbol can be stored several times, for
            // instance with a different Exchange. Currency has no length cap here, while
            // SecurityTransactions caps its own Currency at 3. SecurityTransactions refer to a
            // security with Restrict.
            migrationBuilder.CreateTable(
                name: "Securities",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Symbol = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    Isin = table.Column<string>(type: "TEXT", maxLength: 12, nullable: true),
                    Exchange = table.Column<string>(type: "TEXT", nullable: true),
                    Kind = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    Currency = table.Column<string>(type: "TEXT", nullable: false),
                    Sector = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    Industry = table.Column<string>(type: "TEXT", maxLength: 96, nullable: true),
                    ProfileAsOf = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    AmfiSchemeCode = table.Column<string>(type: "TEXT", maxLength: 16, nullable: true),
                    CreatedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    ModifiedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Securities", x => x.Id);
                });

            // Holds at most one override per household and merchant key, through the unique index
            // on HouseholdId and MerchantKey. A second row for the same pair fails even when the
            // first has DeletedUtc set. MerchantKey may hold up to 256 characters here, while
            // Transactions caps its MerchantKey at 64.
            migrationBuilder.CreateTable(
                name: "SubscriptionOverrides",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    HouseholdId = table.Column<Guid>(type: "TEXT", nullable: false),
                    MerchantKey = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 120, nullable: true),
                    IsHidden = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    ModifiedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SubscriptionOverrides", x => x.Id);
                });

            // TaxYearStart is a plain integer year. The later index on HouseholdId and
            // TaxYearStart is not unique, so any number of adjustments can share one year.
            // MemberId is a nullable Guid with no foreign key: null is allowed, and a set value is
            // not checked against Members.
            migrationBuilder.CreateTable(
                name: "TaxAdjustments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    HouseholdId = table.Column<Guid>(type: "TEXT", nullable: false),
                    MemberId = table.Column<Guid>(type: "TEXT", nullable: true),
                    TaxYearStart = table.Column<int>(type: "INTEGER", nullable: false),
                    Kind = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    Amount = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    Section = table.Column<string>(type: "TEXT", maxLength: 16, nullable: true),
                    GainClass = table.Column<string>(type: "TEXT", maxLength: 32, nullable: true),
                    Date = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    Label = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    CreatedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    ModifiedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TaxAdjustments", x => x.Id);
                });

            // Snapshot figures are kept as one JSON string in FiguresJson, so the database cannot
            // filter on or validate individual figures. The index on HouseholdId, TaxYearStart,
            // MemberId and Month is not unique, so several snapshots for the same month are all
            // accepted.
            migrationBuilder.CreateTable(
                name: "TaxPlanSnapshots",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    HouseholdId = table.Column<Guid>(type: "TEXT", nullable: false),
                    MemberId = table.Column<Guid>(type: "TEXT", nullable: true),
                    TaxYearStart = table.Column<int>(type: "INTEGER", nullable: false),
                    Month = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    FiguresJson = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    ModifiedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TaxPlanSnapshots", x => x.Id);
                });

            // Each reported amount is a separate required decimal column, and an optional RawJson
            // is stored alongside. Nothing here checks that totals such as GrossTotalIncome,
            // TotalTaxesPaid or RefundDue agree with their parts; each value is stored as given.
            // Two unique indexes apply later: one on household, assessment year and member, and
            // one on SourceSha256 across all households. TaxDeductionLines hang off each return.
            migrationBuilder.CreateTable(
                name: "TaxReturns",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    HouseholdId = table.Column<Guid>(type: "TEXT", nullable: false),
                    MemberId = table.Column<Guid>(type: "TEXT", nullable: true),
                    AssessmentYearStart = table.Column<int>(type: "INTEGER", nullable: false),
                    FormType = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    Regime = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    AssesseeName = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    Pan = table.Column<string>(type: "TEXT", maxLength: 16, nullable: true),
                    AckNumber = table.Column<string>(type: "TEXT", maxLength: 32, nullable: true),
                    FiledOn = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    SalaryIncome = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    HousePropertyIncome = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    ShortTermCapitalGains = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    LongTermCapitalGains = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    OtherSourcesIncome = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    BusinessProfessionIncome = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    GrossTotalIncome = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    TotalDeductions = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    ExemptIncome = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    TotalIncome = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    TaxOnTotalIncome = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    Rebate87A = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    Surcharge = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    HealthEduCess = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    GrossTaxLiability = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    NetTaxLiability = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    InterestAndFees = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    TotalTaxAndInterest = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    Tds = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    Tcs = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    AdvanceTax = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    SelfAssessmentTax = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    TotalTaxesPaid = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    RefundDue = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    BalancePayable = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    SourceSha256 = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    RawJson = table.Column<string>(type: "TEXT", nullable: true),
                    PdfMatched = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    ModifiedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TaxReturns", x => x.Id);
                });

            // A treatment can refer to a transaction, a security transaction or a security through
            // three nullable Guids. None of them is a foreign key, and nothing requires exactly
            // one to be set. Each Guid gets its own index, led by HouseholdId, so treatments can
            // be found from any of the three sides.
            migrationBuilder.CreateTable(
                name: "TaxTreatments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    HouseholdId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Kind = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    TransactionId = table.Column<Guid>(type: "TEXT", nullable: true),
                    SecurityTransactionId = table.Column<Guid>(type: "TEXT", nullable: true),
                    SecurityId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Section = table.Column<string>(type: "TEXT", maxLength: 16, nullable: true),
                    Amount = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: true),
                    Note = table.Column<string>(type: "TEXT", maxLength: 512, nullable: true),
                    CreatedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    ModifiedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TaxTreatments", x => x.Id);
                });

            // Regime is nullable here, while TaxReturns requires it. The index on HouseholdId,
            // TaxYearStart and MemberId is not unique, so the database accepts more than one plan
            // for the same year and member.
            migrationBuilder.CreateTable(
                name: "TaxYearPlans",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    HouseholdId = table.Column<Guid>(type: "TEXT", nullable: false),
                    MemberId = table.Column<Guid>(type: "TEXT", nullable: true),
                    TaxYearStart = table.Column<int>(type: "INTEGER", nullable: false),
                    Regime = table.Column<string>(type: "TEXT", maxLength: 32, nullable: true),
                    CreatedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    ModifiedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TaxYearPlans", x => x.Id);
                });

            // From here on, each table refers to tables created earlier. Messages belong to a
            // conversation through the required ConversationId. Content is required and has no
            // length cap. ToolsJson, ProposalsJson, PageContext and Source are optional free text
            // that the database does not parse.
            migrationBuilder.CreateTable(
                name: "AssistantMessages",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    HouseholdId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ConversationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Role = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    Content = table.Column<string>(type: "TEXT", nullable: false),
                    ToolsJson = table.Column<string>(type: "TEXT", nullable: true),
                    ProposalsJson = table.Column<string>(type: "TEXT", nullable: true),
                    PageContext = table.Column<string>(type: "TEXT", nullable: true),
                    Source = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    ModifiedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AssistantMessages", x => x.Id);
                    // Cascade: deleting a conversation deletes all of its messages. Because
                    // ConversationId is required and checked, a message cannot be inserted before
                    // its conversation row exists.
                    table.ForeignKey(
                        name: "FK_AssistantMessages_AssistantConversations_ConversationId",
                        column: x => x.ConversationId,
                        principalTable: "AssistantConversations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Stores an amount per category, month and Kind. The only index is the plain one on
            // CategoryId, so nothing stops two rows with the same category, Month and Kind; any
            // such rule must be kept by the code that writes them.
            migrationBuilder.CreateTable(
                name: "BudgetAmounts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    HouseholdId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CategoryId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Month = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    Kind = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    Amount = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    CreatedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    ModifiedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BudgetAmounts", x => x.Id);
                    // Cascade: deleting a category removes its budget amounts. CategoryRules and
                    // IncomePlanAmounts behave the same way, while Transactions and
                    // ScheduledTransactions only have CategoryId cleared.
                    table.ForeignKey(
                        name: "FK_BudgetAmounts_Categories_CategoryId",
                        column: x => x.CategoryId,
                        principalTable: "Categories",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // CategoryId is nullable, so a budget row can exist with no category at all. Period is
            // a required string capped at 32 characters in the model.
            migrationBuilder.CreateTable(
                name: "Budgets",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    HouseholdId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CategoryId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Period = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    Amount = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    CreatedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    ModifiedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Budgets", x => x.Id);
                    // No delete action is given, so this key blocks the delete instead of
                    // cascading or clearing. A category still named by any budget row cannot be
                    // removed, even though its budget amounts, rules and income plan amounts would
                    // otherwise cascade away.
                    table.ForeignKey(
                        name: "FK_Budgets_Categories_CategoryId",
                        column: x => x.CategoryId,
                        principalTable: "Categories",
                        principalColumn: "Id");
                });

            // Rules map a Scope and MatchKey to a category. MatchKey has no length cap and no
            // index, so two rules with the same key can coexist, and any lookup by key has no
            // index to use.
            migrationBuilder.CreateTable(
                name: "CategoryRules",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    HouseholdId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Scope = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    MatchKey = table.Column<string>(type: "TEXT", nullable: false),
                    CategoryId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SampleDescription = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    ModifiedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CategoryRules", x => x.Id);
                    // Cascade, so deleting a category deletes its rules along with it.
                    table.ForeignKey(
                        name: "FK_CategoryRules_Categories_CategoryId",
                        column: x => x.CategoryId,
                        principalTable: "Categories",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Same shape and behaviour as BudgetAmounts: a category, Month, Kind and Amount,
            // removed with the category, and with no uniqueness beyond the Id.
            migrationBuilder.CreateTable(
                name: "IncomePlanAmounts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    HouseholdId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CategoryId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Month = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    Kind = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    Amount = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    CreatedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    ModifiedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_IncomePlanAmounts", x => x.Id);
                    // Cascade from Categories, matching the budget amounts above.
                    table.ForeignKey(
                        name: "FK_IncomePlanAmounts_Categories_CategoryId",
                        column: x => x.CategoryId,
                        principalTable: "Categories",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Members are the only rows whose HouseholdId is a checked foreign key. Accounts,
            // ManualAssets, InsurancePolicies and AccountPasswordHints point at members; of these,
            // only ManualAssets clears its link when a member is deleted. AliasNames is required
            // text that holds all aliases in one value.
            migrationBuilder.CreateTable(
                name: "Members",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    HouseholdId = table.Column<Guid>(type: "TEXT", nullable: false),
                    DisplayName = table.Column<string>(type: "TEXT", nullable: false),
                    DateOfBirth = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    Relationship = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    AliasNames = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    ModifiedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Members", x => x.Id);
                    // Cascade: deleting a household deletes its members. That member delete fails
                    // if any account, insurance policy or password hint still names the member,
                    // because those keys have no delete action. So a household whose members own
                    // accounts cannot be deleted until those links are gone.
                    table.ForeignKey(
                        name: "FK_Members_Households_HouseholdId",
                        column: x => x.HouseholdId,
                        principalTable: "Households",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Lines carry no HouseholdId, so they belong to a household only through their
            // TaxReturn. Section is not unique per return, so two lines with the same Section for
            // one return are both kept.
            migrationBuilder.CreateTable(
                name: "TaxDeductionLines",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    TaxReturnId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Section = table.Column<string>(type: "TEXT", maxLength: 24, nullable: false),
                    Amount = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    CreatedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    ModifiedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TaxDeductionLines", x => x.Id);
                    // Cascade: deleting a return deletes its deduction lines, since they have no
                    // meaning without it.
                    table.ForeignKey(
                        name: "FK_TaxDeductionLines_TaxReturns_TaxReturnId",
                        column: x => x.TaxReturnId,
                        principalTable: "TaxReturns",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Accounts sit at the centre of the schema: transactions, security trades, statement
            // imports, stock grants, valuation snapshots, loans, scheduled transactions, funding
            // lines, insurance policies and password hints all point here. OpeningBalance is
            // required. CreditLimit, InterestRateApr and the two day-of-month columns are optional
            // and unchecked, so no range such as 1 to 31 is enforced.
            migrationBuilder.CreateTable(
                name: "Accounts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    HouseholdId = table.Column<Guid>(type: "TEXT", nullable: false),
                    MemberId = table.Column<Guid>(type: "TEXT", nullable: true),
                    InstitutionId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Type = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    AssetClass = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    MaskedNumber = table.Column<string>(type: "TEXT", nullable: true),
                    Currency = table.Column<string>(type: "TEXT", nullable: false),
                    OpeningBalance = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    CreditLimit = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: true),
                    StatementDayOfMonth = table.Column<int>(type: "INTEGER", nullable: true),
                    PaymentDueDayOfMonth = table.Column<int>(type: "INTEGER", nullable: true),
                    InterestRateApr = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: true),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    IconKey = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    ModifiedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Accounts", x => x.Id);
                    // No delete action: an institution cannot be deleted while any account names
                    // it. Clearing or reassigning InstitutionId on those accounts comes first.
                    table.ForeignKey(
                        name: "FK_Accounts_Institutions_InstitutionId",
                        column: x => x.InstitutionId,
                        principalTable: "Institutions",
                        principalColumn: "Id");
                    // No delete action here either, so a member who owns accounts cannot be
                    // deleted. Since Members cascade from Households, this also blocks deleting
                    // that member's household.
                    table.ForeignKey(
                        name: "FK_Accounts_Members_MemberId",
                        column: x => x.MemberId,
                        principalTable: "Members",
                        principalColumn: "Id");
                });

            // Assets tracked by hand, with Currency capped at 3 characters and an optional
            // acquisition date and cost. Properties, ManualAssetTransactions, ValuationSnapshots
            // and InsurancePolicies point here, with different delete behaviour each.
            migrationBuilder.CreateTable(
                name: "ManualAssets",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    HouseholdId = table.Column<Guid>(type: "TEXT", nullable: false),
                    MemberId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Name = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    AssetClass = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    AcquisitionDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    AcquisitionCost = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: true),
                    Currency = table.Column<string>(type: "TEXT", maxLength: 3, nullable: false),
                    IconKey = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    ModifiedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ManualAssets", x => x.Id);
                    // SetNull: deleting the member keeps the asset and clears MemberId, which is
                    // why MemberId must stay nullable.
                    table.ForeignKey(
                        name: "FK_ManualAssets_Members_MemberId",
                        column: x => x.MemberId,
                        principalTable: "Members",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // A hint may name a member, an account, both or neither, since both keys are nullable.
            // Label, Bank, Kind and SenderMatches are required; AccountNumber, CustomerId and
            // CardLast4 are optional text.
            migrationBuilder.CreateTable(
                name: "AccountPasswordHints",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    HouseholdId = table.Column<Guid>(type: "TEXT", nullable: false),
                    MemberId = table.Column<Guid>(type: "TEXT", nullable: true),
                    AccountId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Label = table.Column<string>(type: "TEXT", nullable: false),
                    Bank = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    Kind = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    AccountNumber = table.Column<string>(type: "TEXT", nullable: true),
                    CustomerId = table.Column<string>(type: "TEXT", nullable: true),
                    CardLast4 = table.Column<string>(type: "TEXT", nullable: true),
                    SenderMatches = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    ModifiedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AccountPasswordHints", x => x.Id);
                    // No delete action: an account named by a hint cannot be deleted until the
                    // hint is removed or its AccountId cleared.
                    table.ForeignKey(
                        name: "FK_AccountPasswordHints_Accounts_AccountId",
                        column: x => x.AccountId,
                        principalTable: "Accounts",
                        principalColumn: "Id");
                    // Likewise, a member named by a hint cannot be deleted, which in turn blocks
                    // the household cascade.
                    table.ForeignKey(
                        name: "FK_AccountPasswordHints_Members_MemberId",
                        column: x => x.MemberId,
                        principalTable: "Members",
                        principalColumn: "Id");
                });

            // Each trade belongs to one account and one security, both required. Lots are tracked
            // through the string columns LotId and ClosesLotId rather than foreign keys, so the
            // database does not check that a closed lot exists. FundingLineId is a plain Guid.
            // FxRateToInr and CostBasisPerShare are optional decimals.
            migrationBuilder.CreateTable(
                name: "SecurityTransactions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    HouseholdId = table.Column<Guid>(type: "TEXT", nullable: false),
                    AccountId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SecurityId = table.Column<Guid>(type: "TEXT", nullable: false),
                    TradeDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    Type = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    Quantity = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    Price = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    Fees = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    Taxes = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    Currency = table.Column<string>(type: "TEXT", maxLength: 3, nullable: false),
                    FxRateToInr = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: true),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    FundingLineId = table.Column<Guid>(type: "TEXT", nullable: true),
                    LotId = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    AcquiredDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    CostBasisPerShare = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: true),
                    Term = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    ClosesLotId = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    Relief = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    CreatedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    ModifiedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SecurityTransactions", x => x.Id);
                    // Restrict: an account with any security trades cannot be deleted until those
                    // trades are removed. This stops the cascades that Accounts would otherwise
                    // start, for example into StockGrants and Loans.
                    table.ForeignKey(
                        name: "FK_SecurityTransactions_Accounts_AccountId",
                        column: x => x.AccountId,
                        principalTable: "Accounts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Restrict on the security as well, so a security with trades cannot be
                    // deleted.
                    table.ForeignKey(
                        name: "FK_SecurityTransactions_Securities_SecurityId",
                        column: x => x.SecurityId,
                        principalTable: "Securities",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // An import records its source file, hash, status and method, with optional raw
            // extraction JSON, UnlockPattern and error text. FileSha256 gets a unique index later,
            // across all households, so importing an identical file a second time fails at insert,
            // even if the earlier import has DeletedUtc set or belongs to another household.
            migrationBuilder.CreateTable(
                name: "StatementImports",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    HouseholdId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SourceFileName = table.Column<string>(type: "TEXT", maxLength: 512, nullable: false),
                    FileSha256 = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    InstitutionCode = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    AccountId = table.Column<Guid>(type: "TEXT", nullable: true),
                    PeriodStart = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    PeriodEnd = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    Status = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    Method = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    RawExtractionJson = table.Column<string>(type: "TEXT", nullable: true),
                    UnlockPattern = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                    Error = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    ModifiedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StatementImports", x => x.Id);
                    // SetNull: deleting the account keeps the import record and clears its
                    // AccountId, which is nullable for this reason.
                    table.ForeignKey(
                        name: "FK_StatementImports_Accounts_AccountId",
                        column: x => x.AccountId,
                        principalTable: "Accounts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // Grants belong to an account and keep the Symbol as text rather than a SecurityId, so
            // they are not linked to Securities by the database. TotalUnits is a required decimal.
            // Vests hang off each grant in GrantVests.
            migrationBuilder.CreateTable(
                name: "StockGrants",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    HouseholdId = table.Column<Guid>(type: "TEXT", nullable: false),
                    AccountId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Symbol = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    CompanyName = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    GrantNumber = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    GrantDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    AcceptedDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    TotalUnits = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    Currency = table.Column<string>(type: "TEXT", maxLength: 3, nullable: false),
                    Status = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 2048, nullable: true),
                    CreatedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    ModifiedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StockGrants", x => x.Id);
                    // Cascade from the account, continuing into GrantVests: deleting an account
                    // removes its grants and their vests, provided no restricting key blocks the
                    // account delete first.
                    table.ForeignKey(
                        name: "FK_StockGrants_Accounts_AccountId",
                        column: x => x.AccountId,
                        principalTable: "Accounts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The ledger table. A later unique index on AccountId, PostedDate, Amount,
            // NormalizedDescriptionHash and OccurrenceIndex identifies a line by its content. Two
            // identical lines on the same day in one account can only both be stored if their
            // OccurrenceIndex differs, for example 0 and 1. StatementImportId, TransferGroupId and
            // LoanEventId are plain Guids; only AccountId, CategoryId and SavingsGoalId are
            // checked.
            migrationBuilder.CreateTable(
                name: "Transactions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    HouseholdId = table.Column<Guid>(type: "TEXT", nullable: false),
                    AccountId = table.Column<Guid>(type: "TEXT", nullable: false),
                    PostedDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    ValueDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    Amount = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    Type = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    Description = table.Column<string>(type: "TEXT", maxLength: 512, nullable: false),
                    NormalizedDescriptionHash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    OccurrenceIndex = table.Column<int>(type: "INTEGER", nullable: false),
                    BalanceAfter = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: true),
                    CategoryId = table.Column<Guid>(type: "TEXT", nullable: true),
                    CategorySource = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    MerchantKey = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    StatementImportId = table.Column<Guid>(type: "TEXT", nullable: true),
                    TransferGroupId = table.Column<Guid>(type: "TEXT", nullable: true),
                    SavingsGoalId = table.Column<Guid>(type: "TEXT", nullable: true),
                    LoanEventId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    ModifiedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Transactions", x => x.Id);
                    // Restrict: an account with any transactions cannot be deleted until they are
                    // removed. Together with the restrict on security trades, this decides whether
                    // the account's other cascades ever run.
                    table.ForeignKey(
                        name: "FK_Transactions_Accounts_AccountId",
                        column: x => x.AccountId,
                        principalTable: "Accounts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // SetNull: deleting a category leaves its transactions uncategorized rather
                    // than deleting them. The database changes only CategoryId, so CategorySource
                    // keeps its previous value.
                    table.ForeignKey(
                        name: "FK_Transactions_Categories_CategoryId",
                        column: x => x.CategoryId,
                        principalTable: "Categories",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                    // SetNull: deleting a savings goal keeps the transactions and clears
                    // SavingsGoalId.
                    table.ForeignKey(
                        name: "FK_Transactions_SavingsGoals_SavingsGoalId",
                        column: x => x.SavingsGoalId,
                        principalTable: "SavingsGoals",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // Policies may name a member, an institution, a paying account, a linked account and a
            // linked manual asset, all optional. InsuredNames is required text, and riders and
            // survival benefits are stored as JSON strings. None of the five keys has a delete
            // action, so any row a policy names cannot be deleted while the policy still names it.
            migrationBuilder.CreateTable(
                name: "InsurancePolicies",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    HouseholdId = table.Column<Guid>(type: "TEXT", nullable: false),
                    MemberId = table.Column<Guid>(type: "TEXT", nullable: true),
                    InstitutionId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Category = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    PlanName = table.Column<string>(type: "TEXT", nullable: false),
                    PolicyNumber = table.Column<string>(type: "TEXT", nullable: true),
                    Uin = table.Column<string>(type: "TEXT", nullable: true),
                    SumAssured = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: true),
                    InsuredNames = table.Column<string>(type: "TEXT", nullable: false),
                    Nominee = table.Column<string>(type: "TEXT", nullable: true),
                    PremiumAmount = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    PremiumFrequency = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    NextPremiumDueDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    PremiumPayingTermYears = table.Column<int>(type: "INTEGER", nullable: true),
                    GracePeriodDays = table.Column<int>(type: "INTEGER", nullable: false),
                    StartDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    PolicyTermYears = table.Column<int>(type: "INTEGER", nullable: true),
                    MaturityDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    EndDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    RidersJson = table.Column<string>(type: "TEXT", nullable: true),
                    SurvivalBenefitsJson = table.Column<string>(type: "TEXT", nullable: true),
                    Status = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    PayingAccountId = table.Column<Guid>(type: "TEXT", nullable: true),
                    LinkedAccountId = table.Column<Guid>(type: "TEXT", nullable: true),
                    LinkedManualAssetId = table.Column<Guid>(type: "TEXT", nullable: true),
                    ExtractionConfidence = table.Column<double>(type: "REAL", nullable: true),
                    NeedsReview = table.Column<bool>(type: "INTEGER", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    ModifiedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_InsurancePolicies", x => x.Id);
                    // PayingAccountId and LinkedAccountId both point at Accounts, each with its
                    // own key and index. Either one blocks deleting the account it names.
                    table.ForeignKey(
                        name: "FK_InsurancePolicies_Accounts_LinkedAccountId",
                        column: x => x.LinkedAccountId,
                        principalTable: "Accounts",
                        principalColumn: "Id");
                    // Second key into Accounts, with the same blocking behaviour as the linked
                    // account above.
                    table.ForeignKey(
                        name: "FK_InsurancePolicies_Accounts_PayingAccountId",
                        column: x => x.PayingAccountId,
                        principalTable: "Accounts",
                        principalColumn: "Id");
                    // An institution named by a policy cannot be deleted until the policy's
                    // InstitutionId is cleared.
                    table.ForeignKey(
                        name: "FK_InsurancePolicies_Institutions_InstitutionId",
                        column: x => x.InstitutionId,
                        principalTable: "Institutions",
                        principalColumn: "Id");
                    // A linked manual asset cannot be deleted while a policy names it, even though
                    // the asset's own transactions, snapshots and property would cascade.
                    table.ForeignKey(
                        name: "FK_InsurancePolicies_ManualAssets_LinkedManualAssetId",
                        column: x => x.LinkedManualAssetId,
                        principalTable: "ManualAssets",
                        principalColumn: "Id");
                    // A member named by a policy cannot be deleted, which again blocks the
                    // household cascade through Members.
                    table.ForeignKey(
                        name: "FK_InsurancePolicies_Members_MemberId",
                        column: x => x.MemberId,
                        principalTable: "Members",
                        principalColumn: "Id");
                });

            // Cash flows of a manual asset, each with a date, a Flow label and an Amount.
            // FundingLineId here is a plain Guid, and FundingLines refers back through
            // ManualAssetTransactionId, also unchecked, so neither direction is enforced.
            migrationBuilder.CreateTable(
                name: "ManualAssetTransactions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    HouseholdId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ManualAssetId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Date = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    Flow = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    Amount = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    Note = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    FundingLineId = table.Column<Guid>(type: "TEXT", nullable: true),
                    CreatedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    ModifiedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ManualAssetTransactions", x => x.Id);
                    // Cascade: deleting the manual asset deletes its flows.
                    table.ForeignKey(
                        name: "FK_ManualAssetTransactions_ManualAssets_ManualAssetId",
                        column: x => x.ManualAssetId,
                        principalTable: "ManualAssets",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // A property extends exactly one manual asset: ManualAssetId is required, and the
            // unique IX_Properties_ManualAssetId makes a second property for the same asset fail.
            // Payment plans, cost lines, builder demands, loans, loan offers and scheduled
            // transactions point here. OwnershipSharesJson is a single text value, so the database
            // does not check that the shares add up.
            migrationBuilder.CreateTable(
                name: "Properties",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    HouseholdId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ManualAssetId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    Type = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    Status = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    AddressLine = table.Column<string>(type: "TEXT", maxLength: 512, nullable: true),
                    City = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                    State = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                    PinCode = table.Column<string>(type: "TEXT", maxLength: 16, nullable: true),
                    Builder = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    ProjectName = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UnitNumber = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    ReraNumber = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    CarpetAreaSqFt = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: true),
                    BuiltUpAreaSqFt = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: true),
                    BookingDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    AgreementDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    RegistrationDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    ExpectedPossessionDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    ActualPossessionDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    AgreementValue = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    RequiredOwnContributionPercent = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: true),
                    OwnershipSharesJson = table.Column<string>(type: "TEXT", maxLength: 2048, nullable: true),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 2048, nullable: true),
                    CreatedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    ModifiedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Properties", x => x.Id);
                    // Cascade: deleting the manual asset deletes the property. Through the keys
                    // below, that also deletes its payment plans, milestones, builder demands,
                    // cost lines and the funding lines under those demands and cost lines. Loans,
                    // loan offers and scheduled transactions keep their rows and only lose
                    // PropertyId.
                    table.ForeignKey(
                        name: "FK_Properties_ManualAssets_ManualAssetId",
                        column: x => x.ManualAssetId,
                        principalTable: "ManualAssets",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // A dated value for exactly one owner, either a manual asset or an account. Value,
            // Currency and Source are required. The two later indexes, on AccountId or
            // ManualAssetId followed by AsOfDate, are not unique, so two snapshots for the same
            // owner and day can coexist.
            migrationBuilder.CreateTable(
                name: "ValuationSnapshots",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    HouseholdId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ManualAssetId = table.Column<Guid>(type: "TEXT", nullable: true),
                    AccountId = table.Column<Guid>(type: "TEXT", nullable: true),
                    AsOfDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    Value = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    Currency = table.Column<string>(type: "TEXT", maxLength: 3, nullable: false),
                    Source = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    CreatedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    ModifiedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ValuationSnapshots", x => x.Id);
                    // The check compares the results of the two null tests and passes only when
                    // exactly one owner column is set. With both null it compares true with true
                    // and rejects the row. With both set it compares false with false and rejects
                    // it. With only AccountId set it compares true with false and accepts it. Both
                    // owner keys cascade, because clearing one with SetNull would leave both
                    // columns null and fail this check.
                    table.CheckConstraint("CK_ValuationSnapshot_OneOwner", "(ManualAssetId IS NULL) <> (AccountId IS NULL)");
                    // Cascade: deleting the account deletes its snapshots instead of leaving them
                    // with no owner.
                    table.ForeignKey(
                        name: "FK_ValuationSnapshots_Accounts_AccountId",
                        column: x => x.AccountId,
                        principalTable: "Accounts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Cascade for the manual-asset owner, for the same reason.
                    table.ForeignKey(
                        name: "FK_ValuationSnapshots_ManualAssets_ManualAssetId",
                        column: x => x.ManualAssetId,
                        principalTable: "ManualAssets",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // One row per vest of a grant, with Units and a Status required. SecurityTransactionId
            // and TaxSaleTransactionId are plain Guids; the first is indexed, but neither is a
            // foreign key, so deleting the trade leaves the id in place.
            migrationBuilder.CreateTable(
                name: "GrantVests",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    HouseholdId = table.Column<Guid>(type: "TEXT", nullable: false),
                    GrantId = table.Column<Guid>(type: "TEXT", nullable: false),
                    VestDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    Units = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    Status = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    FmvPerShare = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: true),
                    SharesWithheld = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: true),
                    SecurityTransactionId = table.Column<Guid>(type: "TEXT", nullable: true),
                    TaxSaleTransactionId = table.Column<Guid>(type: "TEXT", nullable: true),
                    CreatedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    ModifiedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_GrantVests", x => x.Id);
                    // Cascade: deleting a grant deletes its vests.
                    table.ForeignKey(
                        name: "FK_GrantVests_StockGrants_GrantId",
                        column: x => x.GrantId,
                        principalTable: "StockGrants",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Chat messages about a single policy, with Role and Content required and
            // CitationsJson kept as one optional text value.
            migrationBuilder.CreateTable(
                name: "PolicyChatMessages",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    HouseholdId = table.Column<Guid>(type: "TEXT", nullable: false),
                    PolicyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Role = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    Content = table.Column<string>(type: "TEXT", nullable: false),
                    CitationsJson = table.Column<string>(type: "TEXT", nullable: true),
                    Source = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    ModifiedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PolicyChatMessages", x => x.Id);
                    // Cascade: deleting the policy deletes its chat history.
                    table.ForeignKey(
                        name: "FK_PolicyChatMessages_InsurancePolicies_PolicyId",
                        column: x => x.PolicyId,
                        principalTable: "InsurancePolicies",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // PolicyId is optional, so a document can be stored before it belongs to a policy.
            // Unlike Attachments and StatementImports, FileSha256 here has no length cap and no
            // index, so the same file can be stored as several documents. Pages and chunks hang
            // off each document.
            migrationBuilder.CreateTable(
                name: "PolicyDocuments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    HouseholdId = table.Column<Guid>(type: "TEXT", nullable: false),
                    PolicyId = table.Column<Guid>(type: "TEXT", nullable: true),
                    FileName = table.Column<string>(type: "TEXT", nullable: false),
                    FileSha256 = table.Column<string>(type: "TEXT", nullable: false),
                    SizeBytes = table.Column<long>(type: "INTEGER", nullable: false),
                    PageCount = table.Column<int>(type: "INTEGER", nullable: false),
                    CloudBlobName = table.Column<string>(type: "TEXT", nullable: true),
                    CloudUploadedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Status = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    ExtractionSource = table.Column<string>(type: "TEXT", nullable: true),
                    ExtractionConfidence = table.Column<double>(type: "REAL", nullable: true),
                    RawExtractionJson = table.Column<string>(type: "TEXT", nullable: true),
                    UnlockPattern = table.Column<string>(type: "TEXT", nullable: true),
                    Error = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    ModifiedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PolicyDocuments", x => x.Id);
                    // No delete action: a policy that still has documents cannot be deleted, even
                    // though its chat messages would cascade. Its documents must be deleted or
                    // their PolicyId cleared first.
                    table.ForeignKey(
                        name: "FK_PolicyDocuments_InsurancePolicies_PolicyId",
                        column: x => x.PolicyId,
                        principalTable: "InsurancePolicies",
                        principalColumn: "Id");
                });

            // Offers hold candidate loan terms and may name a property and an institution.
            // ConvertedLoanId is a plain Guid, and Loans.OfferId points back the other way also
            // without a foreign key, so neither link is checked or cleared by the database.
            migrationBuilder.CreateTable(
                name: "LoanOffers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    HouseholdId = table.Column<Guid>(type: "TEXT", nullable: false),
                    PropertyId = table.Column<Guid>(type: "TEXT", nullable: true),
                    InstitutionId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Name = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    Kind = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    Amount = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    AnnualRatePercent = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    RateType = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    Benchmark = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    SpreadPercent = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: true),
                    TenureMonths = table.Column<int>(type: "INTEGER", nullable: false),
                    Repayment = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    InterestMethod = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    ProcessingFee = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    OtherFees = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    InsurancePremium = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    InsuranceFinanced = table.Column<bool>(type: "INTEGER", nullable: false),
                    InsuranceRecurring = table.Column<bool>(type: "INTEGER", nullable: false),
                    PrepaymentChargePercent = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: true),
                    ForeclosureChargePercent = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: true),
                    ConvertedLoanId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 2048, nullable: true),
                    CreatedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    ModifiedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LoanOffers", x => x.Id);
                    // SetNull: deleting an institution keeps the offer and clears InstitutionId.
                    table.ForeignKey(
                        name: "FK_LoanOffers_Institutions_InstitutionId",
                        column: x => x.InstitutionId,
                        principalTable: "Institutions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                    // SetNull: deleting a property keeps the offer and clears PropertyId.
                    table.ForeignKey(
                        name: "FK_LoanOffers_Properties_PropertyId",
                        column: x => x.PropertyId,
                        principalTable: "Properties",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // Each loan is backed by one account: AccountId is required, and the unique
            // IX_Loans_AccountId means an account carries at most one loan. PayingAccountId and
            // OfferId are plain Guids without foreign keys. PaymentDay, TenureMonths and
            // EmiDecimals are unconstrained integers, so no range is enforced on any of them.
            migrationBuilder.CreateTable(
                name: "Loans",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    HouseholdId = table.Column<Guid>(type: "TEXT", nullable: false),
                    AccountId = table.Column<Guid>(type: "TEXT", nullable: false),
                    PropertyId = table.Column<Guid>(type: "TEXT", nullable: true),
                    InstitutionId = table.Column<Guid>(type: "TEXT", nullable: true),
                    PayingAccountId = table.Column<Guid>(type: "TEXT", nullable: true),
                    OfferId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Name = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    Kind = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    MaskedAccountNumber = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    Status = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    SanctionedAmount = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    TenureMonths = table.Column<int>(type: "INTEGER", nullable: false),
                    AnnualRatePercent = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    RateType = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    StartDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    PaymentDay = table.Column<int>(type: "INTEGER", nullable: false),
                    Currency = table.Column<string>(type: "TEXT", maxLength: 3, nullable: false),
                    Disbursement = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    Repayment = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    InterestMethod = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    DayCount = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    DefaultResetMode = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    EmiDecimals = table.Column<int>(type: "INTEGER", nullable: false),
                    EmiStartDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    BorrowerSharesJson = table.Column<string>(type: "TEXT", maxLength: 2048, nullable: true),
                    CaughtUpTo = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 2048, nullable: true),
                    CreatedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    ModifiedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Loans", x => x.Id);
                    // Cascade: deleting the backing account deletes the loan, its terms and its
                    // events, and clears LoanId on cost lines and scheduled transactions. This
                    // only runs once the account has no transactions or security trades, because
                    // those keys restrict.
                    table.ForeignKey(
                        name: "FK_Loans_Accounts_AccountId",
                        column: x => x.AccountId,
                        principalTable: "Accounts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // SetNull: deleting an institution keeps its loans and clears InstitutionId.
                    table.ForeignKey(
                        name: "FK_Loans_Institutions_InstitutionId",
                        column: x => x.InstitutionId,
                        principalTable: "Institutions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                    // SetNull: deleting a property keeps its loans and clears PropertyId.
                    table.ForeignKey(
                        name: "FK_Loans_Properties_PropertyId",
                        column: x => x.PropertyId,
                        principalTable: "Properties",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // A property can have several payment plans, each holding ordered milestones.
            // GstPercent is a required decimal. SourceAttachmentId is a plain Guid, not a foreign
            // key to Attachments.
            migrationBuilder.CreateTable(
                name: "PaymentPlans",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    HouseholdId = table.Column<Guid>(type: "TEXT", nullable: false),
                    PropertyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    Kind = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    Source = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    SourceAttachmentId = table.Column<Guid>(type: "TEXT", nullable: true),
                    GstPercent = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    CreatedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    ModifiedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PaymentPlans", x => x.Id);
                    // Cascade: deleting a property deletes its plans, and through PlanMilestones,
                    // their milestones.
                    table.ForeignKey(
                        name: "FK_PaymentPlans_Properties_PropertyId",
                        column: x => x.PropertyId,
                        principalTable: "Properties",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Chunks store only a position, made of PageNumber, ChunkIndex, Start and Length,
            // together with a required Embedding byte array; this table has no text column.
            // Nothing checks Start or Length, and the only index is on DocumentId.
            migrationBuilder.CreateTable(
                name: "PolicyDocumentChunks",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    HouseholdId = table.Column<Guid>(type: "TEXT", nullable: false),
                    DocumentId = table.Column<Guid>(type: "TEXT", nullable: false),
                    PageNumber = table.Column<int>(type: "INTEGER", nullable: false),
                    ChunkIndex = table.Column<int>(type: "INTEGER", nullable: false),
                    Start = table.Column<int>(type: "INTEGER", nullable: false),
                    Length = table.Column<int>(type: "INTEGER", nullable: false),
                    Embedding = table.Column<byte[]>(type: "BLOB", nullable: false),
                    CreatedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    ModifiedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PolicyDocumentChunks", x => x.Id);
                    // Cascade: deleting a document deletes its chunks.
                    table.ForeignKey(
                        name: "FK_PolicyDocumentChunks_PolicyDocuments_DocumentId",
                        column: x => x.DocumentId,
                        principalTable: "PolicyDocuments",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Page text per document. The only index is the non-unique one on DocumentId, so two
            // rows with the same PageNumber for one document are both accepted.
            migrationBuilder.CreateTable(
                name: "PolicyDocumentPages",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    HouseholdId = table.Column<Guid>(type: "TEXT", nullable: false),
                    DocumentId = table.Column<Guid>(type: "TEXT", nullable: false),
                    PageNumber = table.Column<int>(type: "INTEGER", nullable: false),
                    Text = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    ModifiedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PolicyDocumentPages", x => x.Id);
                    // Cascade: deleting a document deletes its pages, as with its chunks.
                    table.ForeignKey(
                        name: "FK_PolicyDocumentPages_PolicyDocuments_DocumentId",
                        column: x => x.DocumentId,
                        principalTable: "PolicyDocuments",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Extra terms of a loan, at most one row per loan through the unique
            // IX_LoanTerms_LoanId. InsurancePolicyId is a plain Guid, not a foreign key. Every
            // term column is optional except the InsurancePremiumFinanced flag.
            migrationBuilder.CreateTable(
                name: "LoanTerms",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    HouseholdId = table.Column<Guid>(type: "TEXT", nullable: false),
                    LoanId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Benchmark = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    SpreadPercent = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: true),
                    ResetFrequencyMonths = table.Column<int>(type: "INTEGER", nullable: true),
                    ConversionFee = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: true),
                    PrepaymentChargePercent = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: true),
                    ForeclosureChargePercent = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: true),
                    MinimumPartPrepayment = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: true),
                    MaxPrepaymentsPerYear = table.Column<int>(type: "INTEGER", nullable: true),
                    LockInMonths = table.Column<int>(type: "INTEGER", nullable: true),
                    PreEmiTerms = table.Column<string>(type: "TEXT", maxLength: 2048, nullable: true),
                    MoratoriumMonths = table.Column<int>(type: "INTEGER", nullable: true),
                    InsurancePolicyId = table.Column<Guid>(type: "TEXT", nullable: true),
                    InsurancePremium = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: true),
                    InsurancePremiumFinanced = table.Column<bool>(type: "INTEGER", nullable: false),
                    PenalInterestPercent = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: true),
                    DocumentsHeldByLender = table.Column<string>(type: "TEXT", maxLength: 2048, nullable: true),
                    LienDetails = table.Column<string>(type: "TEXT", maxLength: 2048, nullable: true),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 2048, nullable: true),
                    CreatedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    ModifiedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LoanTerms", x => x.Id);
                    // Cascade: the terms row goes with its loan.
                    table.ForeignKey(
                        name: "FK_LoanTerms_Loans_LoanId",
                        column: x => x.LoanId,
                        principalTable: "Loans",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Cost lines of a property, each with a Kind, a Description, an Amount and optional
            // due and paid dates. FinancedIntoLoan and CountsTowardCostBasis are required flags.
            // LoanId is optional, but when set it must name an existing loan.
            migrationBuilder.CreateTable(
                name: "PropertyCostLines",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    HouseholdId = table.Column<Guid>(type: "TEXT", nullable: false),
                    PropertyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Kind = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    Description = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    Amount = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    DueDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    PaidDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    Status = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    Vendor = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    LoanId = table.Column<Guid>(type: "TEXT", nullable: true),
                    FinancedIntoLoan = table.Column<bool>(type: "INTEGER", nullable: false),
                    CountsTowardCostBasis = table.Column<bool>(type: "INTEGER", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 2048, nullable: true),
                    CreatedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    ModifiedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PropertyCostLines", x => x.Id);
                    // SetNull: deleting a loan keeps the cost line and clears LoanId. The database
                    // leaves FinancedIntoLoan unchanged.
                    table.ForeignKey(
                        name: "FK_PropertyCostLines_Loans_LoanId",
                        column: x => x.LoanId,
                        principalTable: "Loans",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                    // Cascade: deleting the property deletes its cost lines, and through
                    // FundingLines, the funding lines attached to them.
                    table.ForeignKey(
                        name: "FK_PropertyCostLines_Properties_PropertyId",
                        column: x => x.PropertyId,
                        principalTable: "Properties",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Planned payments on an account, optionally tied to a category, an insurance policy,
            // a loan or a property. LinkedTransactionId is a plain Guid, not a foreign key to
            // Transactions. The later index on HouseholdId, Status and DueDate serves lookups of
            // due rows for one household and status.
            migrationBuilder.CreateTable(
                name: "ScheduledTransactions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    HouseholdId = table.Column<Guid>(type: "TEXT", nullable: false),
                    AccountId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CategoryId = table.Column<Guid>(type: "TEXT", nullable: true),
                    DueDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    Amount = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    Description = table.Column<string>(type: "TEXT", maxLength: 512, nullable: false),
                    Frequency = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    Status = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    LinkedTransactionId = table.Column<Guid>(type: "TEXT", nullable: true),
                    CompletedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 512, nullable: true),
                    InsurancePolicyId = table.Column<Guid>(type: "TEXT", nullable: true),
                    LoanId = table.Column<Guid>(type: "TEXT", nullable: true),
                    PropertyId = table.Column<Guid>(type: "TEXT", nullable: true),
                    CreatedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    ModifiedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ScheduledTransactions", x => x.Id);
                    // Cascade: deleting the account deletes its scheduled rows. The four optional
                    // links below only clear their own column when their target is deleted.
                    table.ForeignKey(
                        name: "FK_ScheduledTransactions_Accounts_AccountId",
                        column: x => x.AccountId,
                        principalTable: "Accounts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // SetNull: deleting a category keeps the scheduled row uncategorized.
                    table.ForeignKey(
                        name: "FK_ScheduledTransactions_Categories_CategoryId",
                        column: x => x.CategoryId,
                        principalTable: "Categories",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                    // SetNull, so deleting a policy here only clears the link; the policy's
                    // documents key, not this one, is what can block that delete.
                    table.ForeignKey(
                        name: "FK_ScheduledTransactions_InsurancePolicies_InsurancePolicyId",
                        column: x => x.InsurancePolicyId,
                        principalTable: "InsurancePolicies",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                    // SetNull: deleting a loan, including through its account, keeps the scheduled
                    // row and clears LoanId.
                    table.ForeignKey(
                        name: "FK_ScheduledTransactions_Loans_LoanId",
                        column: x => x.LoanId,
                        principalTable: "Loans",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                    // SetNull: deleting a property keeps the scheduled row and clears PropertyId.
                    table.ForeignKey(
                        name: "FK_ScheduledTransactions_Properties_PropertyId",
                        column: x => x.PropertyId,
                        principalTable: "Properties",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // Milestones of a payment plan. Percent and Amount are both optional, and nothing
            // requires either one to be set. The index on PlanId and Order sorts milestones by
            // Order but is not unique, so two milestones can share a position.
            migrationBuilder.CreateTable(
                name: "PlanMilestones",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    HouseholdId = table.Column<Guid>(type: "TEXT", nullable: false),
                    PlanId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Order = table.Column<int>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    Percent = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: true),
                    Amount = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: true),
                    ExpectedDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    ActualDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    Status = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    GstApplicable = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    ModifiedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PlanMilestones", x => x.Id);
                    // Cascade: deleting a plan deletes its milestones, which in turn clears
                    // MilestoneId on any builder demands.
                    table.ForeignKey(
                        name: "FK_PlanMilestones_PaymentPlans_PlanId",
                        column: x => x.PlanId,
                        principalTable: "PaymentPlans",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Demands raised against a property, optionally tied to a plan milestone. BaseAmount,
            // GstAmount and LatePaymentInterest are separate required decimals, and no total
            // column is stored.
            migrationBuilder.CreateTable(
                name: "BuilderDemands",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    HouseholdId = table.Column<Guid>(type: "TEXT", nullable: false),
                    PropertyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    MilestoneId = table.Column<Guid>(type: "TEXT", nullable: true),
                    DemandDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    DueDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    BaseAmount = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    GstAmount = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    LatePaymentInterest = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    Status = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    Reference = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 2048, nullable: true),
                    CreatedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    ModifiedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BuilderDemands", x => x.Id);
                    // SetNull: deleting a milestone, directly or through its plan, keeps the
                    // demand and clears MilestoneId. Deleting the property removes the demand
                    // through the next key.
                    table.ForeignKey(
                        name: "FK_BuilderDemands_PlanMilestones_MilestoneId",
                        column: x => x.MilestoneId,
                        principalTable: "PlanMilestones",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                    // Cascade: demands go with their property.
                    table.ForeignKey(
                        name: "FK_BuilderDemands_Properties_PropertyId",
                        column: x => x.PropertyId,
                        principalTable: "Properties",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Records money put toward a property on a Date from a Source, optionally tied to a
            // demand or a cost line. PropertyId is required but has no foreign key. These rows are
            // removed with a property only when they hang off one of its demands or cost lines; a
            // line with neither keeps its PropertyId after the property is gone. LoanEventId,
            // TransactionId, ManualAssetTransactionId and ProceedsTransferGroupId are unchecked
            // Guids.
            migrationBuilder.CreateTable(
                name: "FundingLines",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    HouseholdId = table.Column<Guid>(type: "TEXT", nullable: false),
                    PropertyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    DemandId = table.Column<Guid>(type: "TEXT", nullable: true),
                    CostLineId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Date = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    Amount = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    Source = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    AccountId = table.Column<Guid>(type: "TEXT", nullable: true),
                    LoanEventId = table.Column<Guid>(type: "TEXT", nullable: true),
                    TransactionId = table.Column<Guid>(type: "TEXT", nullable: true),
                    ManualAssetTransactionId = table.Column<Guid>(type: "TEXT", nullable: true),
                    ProceedsTransferGroupId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 1024, nullable: true),
                    CreatedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    ModifiedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FundingLines", x => x.Id);
                    // SetNull: deleting an account keeps the funding line and clears AccountId.
                    table.ForeignKey(
                        name: "FK_FundingLines_Accounts_AccountId",
                        column: x => x.AccountId,
                        principalTable: "Accounts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                    // Cascade: deleting a demand deletes the funding lines attached to it.
                    table.ForeignKey(
                        name: "FK_FundingLines_BuilderDemands_DemandId",
                        column: x => x.DemandId,
                        principalTable: "BuilderDemands",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Cascade: deleting a cost line deletes its funding lines as well.
                    table.ForeignKey(
                        name: "FK_FundingLines_PropertyCostLines_CostLineId",
                        column: x => x.CostLineId,
                        principalTable: "PropertyCostLines",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Dated events of a loan, each with a Kind, Status, Amount and Charges;
            // NewAnnualRatePercent, ResetMode and PrepaymentMode are optional. SupersedesId,
            // ScheduledTransactionId, PrincipalTransactionId and InterestTransactionId are plain
            // Guids, so the database neither checks them nor clears them when their target is
            // deleted. This table is created last because it depends on both BuilderDemands and
            // Loans.
            migrationBuilder.CreateTable(
                name: "LoanEvents",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    HouseholdId = table.Column<Guid>(type: "TEXT", nullable: false),
                    LoanId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Kind = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    Date = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    Status = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    Amount = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    NewAnnualRatePercent = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: true),
                    ResetMode = table.Column<string>(type: "TEXT", maxLength: 32, nullable: true),
                    PrepaymentMode = table.Column<string>(type: "TEXT", maxLength: 32, nullable: true),
                    Charges = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    Note = table.Column<string>(type: "TEXT", maxLength: 1024, nullable: true),
                    SupersedesId = table.Column<Guid>(type: "TEXT", nullable: true),
                    DemandId = table.Column<Guid>(type: "TEXT", nullable: true),
                    ScheduledTransactionId = table.Column<Guid>(type: "TEXT", nullable: true),
                    PrincipalTransactionId = table.Column<Guid>(type: "TEXT", nullable: true),
                    InterestTransactionId = table.Column<Guid>(type: "TEXT", nullable: true),
                    CreatedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    ModifiedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LoanEvents", x => x.Id);
                    // SetNull: deleting a demand keeps the loan event and clears DemandId.
                    table.ForeignKey(
                        name: "FK_LoanEvents_BuilderDemands_DemandId",
                        column: x => x.DemandId,
                        principalTable: "BuilderDemands",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                    // Cascade: a loan's events are deleted with the loan.
                    table.ForeignKey(
                        name: "FK_LoanEvents_Loans_LoanId",
                        column: x => x.LoanId,
                        principalTable: "Loans",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Indexes are added only after every table exists. Most single-column indexes cover a
            // foreign key column, so the delete checks and cascades above can find child rows
            // without scanning the whole child table.
            migrationBuilder.CreateIndex(
                name: "IX_AccountPasswordHints_AccountId",
                table: "AccountPasswordHints",
                column: "AccountId");

            migrationBuilder.CreateIndex(
                name: "IX_AccountPasswordHints_MemberId",
                table: "AccountPasswordHints",
                column: "MemberId");

            // Covers the institution key on Accounts, which is searched each time an institution
            // delete is checked.
            migrationBuilder.CreateIndex(
                name: "IX_Accounts_InstitutionId",
                table: "Accounts",
                column: "InstitutionId");

            migrationBuilder.CreateIndex(
                name: "IX_Accounts_MemberId",
                table: "Accounts",
                column: "MemberId");

            // Lets the conversation cascade and message listing find rows by ConversationId.
            migrationBuilder.CreateIndex(
                name: "IX_AssistantMessages_ConversationId",
                table: "AssistantMessages",
                column: "ConversationId");

            // Unique, so the same file hash can be attached only once to a given owner in a
            // household. The same file on another owner is still accepted. Rows with DeletedUtc
            // set still count, so re-attaching a file whose earlier attachment was only marked
            // deleted fails.
            migrationBuilder.CreateIndex(
                name: "IX_Attachments_HouseholdId_OwnerKind_OwnerId_FileSha256",
                table: "Attachments",
                columns: new[] { "HouseholdId", "OwnerKind", "OwnerId", "FileSha256" },
                unique: true);

            // This unique index starts with HouseholdId, so it cannot serve lookups by owner
            // alone; this second index starts with OwnerKind and OwnerId for that purpose.
            migrationBuilder.CreateIndex(
                name: "IX_Attachments_OwnerKind_OwnerId",
                table: "Attachments",
                columns: new[] { "OwnerKind", "OwnerId" });

            migrationBuilder.CreateIndex(
                name: "IX_BudgetAmounts_CategoryId",
                table: "BudgetAmounts",
                column: "CategoryId");

            migrationBuilder.CreateIndex(
                name: "IX_Budgets_CategoryId",
                table: "Budgets",
                column: "CategoryId");

            // Backs the SetNull on MilestoneId when a milestone is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_BuilderDemands_MilestoneId",
                table: "BuilderDemands",
                column: "MilestoneId");

            // Composite on PropertyId and DueDate, so one property's demands can be read in
            // due-date order.
            migrationBuilder.CreateIndex(
                name: "IX_BuilderDemands_PropertyId_DueDate",
                table: "BuilderDemands",
                columns: new[] { "PropertyId", "DueDate" });

            // Makes the restrict check on child categories fast when a parent is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_Categories_ParentId",
                table: "Categories",
                column: "ParentId");

            migrationBuilder.CreateIndex(
                name: "IX_CategoryRules_CategoryId",
                table: "CategoryRules",
                column: "CategoryId");

            migrationBuilder.CreateIndex(
                name: "IX_FundingLines_AccountId",
                table: "FundingLines",
                column: "AccountId");

            migrationBuilder.CreateIndex(
                name: "IX_FundingLines_CostLineId",
                table: "FundingLines",
                column: "CostLineId");

            migrationBuilder.CreateIndex(
                name: "IX_FundingLines_DemandId",
                table: "FundingLines",
                column: "DemandId");

            // Indexed even though LoanEventId has no foreign key, so lookups by loan event do not
            // scan the table.
            migrationBuilder.CreateIndex(
                name: "IX_FundingLines_LoanEventId",
                table: "FundingLines",
                column: "LoanEventId");

            // Serves reading one property's funding lines in date order. This index is the only
            // thing linking FundingLines to Properties by PropertyId.
            migrationBuilder.CreateIndex(
                name: "IX_FundingLines_PropertyId_Date",
                table: "FundingLines",
                columns: new[] { "PropertyId", "Date" });

            // Not unique, so two vests of one grant on the same date are both accepted.
            migrationBuilder.CreateIndex(
                name: "IX_GrantVests_GrantId_VestDate",
                table: "GrantVests",
                columns: new[] { "GrantId", "VestDate" });

            // An index on a column with no foreign key, for finding the vest behind a trade.
            migrationBuilder.CreateIndex(
                name: "IX_GrantVests_SecurityTransactionId",
                table: "GrantVests",
                column: "SecurityTransactionId");

            migrationBuilder.CreateIndex(
                name: "IX_IncomePlanAmounts_CategoryId",
                table: "IncomePlanAmounts",
                column: "CategoryId");

            // Unique across all rows, so two institutions can never share a Code, whatever their
            // DeletedUtc.
            migrationBuilder.CreateIndex(
                name: "IX_Institutions_Code",
                table: "Institutions",
                column: "Code",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_InsurancePolicies_InstitutionId",
                table: "InsurancePolicies",
                column: "InstitutionId");

            migrationBuilder.CreateIndex(
                name: "IX_InsurancePolicies_LinkedAccountId",
                table: "InsurancePolicies",
                column: "LinkedAccountId");

            migrationBuilder.CreateIndex(
                name: "IX_InsurancePolicies_LinkedManualAssetId",
                table: "InsurancePolicies",
                column: "LinkedManualAssetId");

            migrationBuilder.CreateIndex(
                name: "IX_InsurancePolicies_MemberId",
                table: "InsurancePolicies",
                column: "MemberId");

            migrationBuilder.CreateIndex(
                name: "IX_InsurancePolicies_PayingAccountId",
                table: "InsurancePolicies",
                column: "PayingAccountId");

            migrationBuilder.CreateIndex(
                name: "IX_LoanEvents_DemandId",
                table: "LoanEvents",
                column: "DemandId");

            // Serves listing one loan's events by date, and also covers the loan cascade, since
            // LoanId is its first column.
            migrationBuilder.CreateIndex(
                name: "IX_LoanEvents_LoanId_Date",
                table: "LoanEvents",
                columns: new[] { "LoanId", "Date" });

            // An index on HouseholdId alone; most other tables only reach HouseholdId through
            // composite indexes.
            migrationBuilder.CreateIndex(
                name: "IX_LoanOffers_HouseholdId",
                table: "LoanOffers",
                column: "HouseholdId");

            migrationBuilder.CreateIndex(
                name: "IX_LoanOffers_InstitutionId",
                table: "LoanOffers",
                column: "InstitutionId");

            migrationBuilder.CreateIndex(
                name: "IX_LoanOffers_PropertyId",
                table: "LoanOffers",
                column: "PropertyId");

            // Unique: an account can back at most one loan, so a second loan row on the same
            // AccountId fails.
            migrationBuilder.CreateIndex(
                name: "IX_Loans_AccountId",
                table: "Loans",
                column: "AccountId",
                unique: true);

            // Leads with HouseholdId, so it serves lookups by household alone as well as by
            // household and Status.
            migrationBuilder.CreateIndex(
                name: "IX_Loans_HouseholdId_Status",
                table: "Loans",
                columns: new[] { "HouseholdId", "Status" });

            migrationBuilder.CreateIndex(
                name: "IX_Loans_InstitutionId",
                table: "Loans",
                column: "InstitutionId");

            migrationBuilder.CreateIndex(
                name: "IX_Loans_PropertyId",
                table: "Loans",
                column: "PropertyId");

            // Unique: at most one terms row per loan.
            migrationBuilder.CreateIndex(
                name: "IX_LoanTerms_LoanId",
                table: "LoanTerms",
                column: "LoanId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_ManualAssets_MemberId",
                table: "ManualAssets",
                column: "MemberId");

            // Reads all manual-asset flows of a household by date, across assets.
            migrationBuilder.CreateIndex(
                name: "IX_ManualAssetTransactions_HouseholdId_Date",
                table: "ManualAssetTransactions",
                columns: new[] { "HouseholdId", "Date" });

            // Reads one asset's flows by date and covers the asset cascade.
            migrationBuilder.CreateIndex(
                name: "IX_ManualAssetTransactions_ManualAssetId_Date",
                table: "ManualAssetTransactions",
                columns: new[] { "ManualAssetId", "Date" });

            migrationBuilder.CreateIndex(
                name: "IX_Members_HouseholdId",
                table: "Members",
                column: "HouseholdId");

            // Unique: repeating a DedupKey within a household fails at insert, even when the
            // earlier notification has DeletedUtc set.
            migrationBuilder.CreateIndex(
                name: "IX_Notifications_HouseholdId_DedupKey",
                table: "Notifications",
                columns: new[] { "HouseholdId", "DedupKey" },
                unique: true);

            // Serves queries for one household's notifications of a given Status ordered or
            // bounded by FireAtUtc. FireAtUtc is stored as TEXT, so range tests compare the stored
            // text.
            migrationBuilder.CreateIndex(
                name: "IX_Notifications_HouseholdId_Status_FireAtUtc",
                table: "Notifications",
                columns: new[] { "HouseholdId", "Status", "FireAtUtc" });

            migrationBuilder.CreateIndex(
                name: "IX_PaymentPlans_PropertyId",
                table: "PaymentPlans",
                column: "PropertyId");

            // Not unique, so the database leaves Order values free to repeat or have gaps.
            migrationBuilder.CreateIndex(
                name: "IX_PlanMilestones_PlanId_Order",
                table: "PlanMilestones",
                columns: new[] { "PlanId", "Order" });

            migrationBuilder.CreateIndex(
                name: "IX_PolicyChatMessages_PolicyId",
                table: "PolicyChatMessages",
                column: "PolicyId");

            migrationBuilder.CreateIndex(
                name: "IX_PolicyDocumentChunks_DocumentId",
                table: "PolicyDocumentChunks",
                column: "DocumentId");

            migrationBuilder.CreateIndex(
                name: "IX_PolicyDocumentPages_DocumentId",
                table: "PolicyDocumentPages",
                column: "DocumentId");

            migrationBuilder.CreateIndex(
                name: "IX_PolicyDocuments_PolicyId",
                table: "PolicyDocuments",
                column: "PolicyId");

            // Leads with HouseholdId, so it serves household-only lookups as well as lookups by
            // household and Status.
            migrationBuilder.CreateIndex(
                name: "IX_Properties_HouseholdId_Status",
                table: "Properties",
                columns: new[] { "HouseholdId", "Status" });

            // Unique: one property per manual asset.
            migrationBuilder.CreateIndex(
                name: "IX_Properties_ManualAssetId",
                table: "Properties",
                column: "ManualAssetId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_PropertyCostLines_LoanId",
                table: "PropertyCostLines",
                column: "LoanId");

            // Composite on PropertyId and Kind, and it also covers the property cascade.
            migrationBuilder.CreateIndex(
                name: "IX_PropertyCostLines_PropertyId_Kind",
                table: "PropertyCostLines",
                columns: new[] { "PropertyId", "Kind" });

            migrationBuilder.CreateIndex(
                name: "IX_SavingsGoals_HouseholdId",
                table: "SavingsGoals",
                column: "HouseholdId");

            migrationBuilder.CreateIndex(
                name: "IX_ScheduledTransactions_AccountId",
                table: "ScheduledTransactions",
                column: "AccountId");

            migrationBuilder.CreateIndex(
                name: "IX_ScheduledTransactions_CategoryId",
                table: "ScheduledTransactions",
                column: "CategoryId");

            // Serves due-date queries for one household and Status, and household-only scans.
            migrationBuilder.CreateIndex(
                name: "IX_ScheduledTransactions_HouseholdId_Status_DueDate",
                table: "ScheduledTransactions",
                columns: new[] { "HouseholdId", "Status", "DueDate" });

            migrationBuilder.CreateIndex(
                name: "IX_ScheduledTransactions_InsurancePolicyId",
                table: "ScheduledTransactions",
                column: "InsurancePolicyId");

            migrationBuilder.CreateIndex(
                name: "IX_ScheduledTransactions_LoanId",
                table: "ScheduledTransactions",
                column: "LoanId");

            migrationBuilder.CreateIndex(
                name: "IX_ScheduledTransactions_PropertyId",
                table: "ScheduledTransactions",
                column: "PropertyId");

            // Not unique: several securities can share an Isin, and a null Isin is allowed.
            migrationBuilder.CreateIndex(
                name: "IX_Securities_Isin",
                table: "Securities",
                column: "Isin");

            // Not unique, so lookups by Symbol can return more than one security.
            migrationBuilder.CreateIndex(
                name: "IX_Securities_Symbol",
                table: "Securities",
                column: "Symbol");

            // Serves one account's trades in one security by date. Its first column also covers
            // the account restrict check.
            migrationBuilder.CreateIndex(
                name: "IX_SecurityTransactions_AccountId_SecurityId_TradeDate",
                table: "SecurityTransactions",
                columns: new[] { "AccountId", "SecurityId", "TradeDate" });

            // The composite index starts with AccountId, so this separate index is what covers the
            // restrict check when a security is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_SecurityTransactions_SecurityId",
                table: "SecurityTransactions",
                column: "SecurityId");

            migrationBuilder.CreateIndex(
                name: "IX_StatementImports_AccountId",
                table: "StatementImports",
                column: "AccountId");

            // Unique across all households, so an identical statement file can be imported only
            // once overall, counting rows with DeletedUtc set.
            migrationBuilder.CreateIndex(
                name: "IX_StatementImports_FileSha256",
                table: "StatementImports",
                column: "FileSha256",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_StockGrants_AccountId",
                table: "StockGrants",
                column: "AccountId");

            // Leads with HouseholdId, while the previous index on AccountId alone covers the
            // account cascade.
            migrationBuilder.CreateIndex(
                name: "IX_StockGrants_HouseholdId_AccountId",
                table: "StockGrants",
                columns: new[] { "HouseholdId", "AccountId" });

            // Unique: one override per household and MerchantKey.
            migrationBuilder.CreateIndex(
                name: "IX_SubscriptionOverrides_HouseholdId_MerchantKey",
                table: "SubscriptionOverrides",
                columns: new[] { "HouseholdId", "MerchantKey" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_TaxAdjustments_HouseholdId_TaxYearStart",
                table: "TaxAdjustments",
                columns: new[] { "HouseholdId", "TaxYearStart" });

            migrationBuilder.CreateIndex(
                name: "IX_TaxDeductionLines_TaxReturnId",
                table: "TaxDeductionLines",
                column: "TaxReturnId");

            migrationBuilder.CreateIndex(
                name: "IX_TaxPlanSnapshots_HouseholdId_TaxYearStart_MemberId_Month",
                table: "TaxPlanSnapshots",
                columns: new[] { "HouseholdId", "TaxYearStart", "MemberId", "Month" });

            // Unique per household, assessment year and member. MemberId is nullable, and in
            // SQLite, which these store types target, nulls count as distinct in a unique index.
            // So two returns for the same household and year with a null MemberId do not collide.
            migrationBuilder.CreateIndex(
                name: "IX_TaxReturns_HouseholdId_AssessmentYearStart_MemberId",
                table: "TaxReturns",
                columns: new[] { "HouseholdId", "AssessmentYearStart", "MemberId" },
                unique: true);

            // Unique across all households: the same source hash cannot be stored twice.
            migrationBuilder.CreateIndex(
                name: "IX_TaxReturns_SourceSha256",
                table: "TaxReturns",
                column: "SourceSha256",
                unique: true);

            // Each of these three treatment indexes leads with HouseholdId, followed by one of the
            // three unchecked reference columns.
            migrationBuilder.CreateIndex(
                name: "IX_TaxTreatments_HouseholdId_SecurityId",
                table: "TaxTreatments",
                columns: new[] { "HouseholdId", "SecurityId" });

            migrationBuilder.CreateIndex(
                name: "IX_TaxTreatments_HouseholdId_SecurityTransactionId",
                table: "TaxTreatments",
                columns: new[] { "HouseholdId", "SecurityTransactionId" });

            migrationBuilder.CreateIndex(
                name: "IX_TaxTreatments_HouseholdId_TransactionId",
                table: "TaxTreatments",
                columns: new[] { "HouseholdId", "TransactionId" });

            // Not unique, so several plans per household, year and member are accepted.
            migrationBuilder.CreateIndex(
                name: "IX_TaxYearPlans_HouseholdId_TaxYearStart_MemberId",
                table: "TaxYearPlans",
                columns: new[] { "HouseholdId", "TaxYearStart", "MemberId" });

            // The content-based identity of a ledger line. Example: two payments of the same
            // amount, same description hash and same day on one account need OccurrenceIndex 0 and
            // 1. A third copy with index 1 would fail. Rows with DeletedUtc set still take part.
            migrationBuilder.CreateIndex(
                name: "IX_Transactions_AccountId_PostedDate_Amount_NormalizedDescriptionHash_OccurrenceIndex",
                table: "Transactions",
                columns: new[] { "AccountId", "PostedDate", "Amount", "NormalizedDescriptionHash", "OccurrenceIndex" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Transactions_CategoryId",
                table: "Transactions",
                column: "CategoryId");

            // Serves merchant lookups within a household; MerchantKey is nullable here.
            migrationBuilder.CreateIndex(
                name: "IX_Transactions_HouseholdId_MerchantKey",
                table: "Transactions",
                columns: new[] { "HouseholdId", "MerchantKey" });

            // Serves date-range reads of a household's ledger across all accounts.
            migrationBuilder.CreateIndex(
                name: "IX_Transactions_HouseholdId_PostedDate",
                table: "Transactions",
                columns: new[] { "HouseholdId", "PostedDate" });

            // Indexed although LoanEventId has no foreign key, for finding the transactions behind
            // a loan event.
            migrationBuilder.CreateIndex(
                name: "IX_Transactions_LoanEventId",
                table: "Transactions",
                column: "LoanEventId");

            // Backs the SetNull when a savings goal is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_Transactions_SavingsGoalId",
                table: "Transactions",
                column: "SavingsGoalId");

            // Serves one account's snapshots by date and covers the account cascade; rows with a
            // null AccountId are the manual-asset ones.
            migrationBuilder.CreateIndex(
                name: "IX_ValuationSnapshots_AccountId_AsOfDate",
                table: "ValuationSnapshots",
                columns: new[] { "AccountId", "AsOfDate" });

            // The matching index for manual-asset owners.
            migrationBuilder.CreateIndex(
                name: "IX_ValuationSnapshots_ManualAssetId_AsOfDate",
                table: "ValuationSnapshots",
                columns: new[] { "ManualAssetId", "AsOfDate" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops run in reverse dependency order: each table holding a foreign key goes before
            // the table it points to, and Households goes last. Every table dropped through
            // ValuationSnapshots is one that no foreign key points to, so their order among
            // themselves does not matter. Dropping a table also drops its indexes and constraints,
            // which is why Down has no DropIndex calls. Running Down deletes all data in these
            // tables.
            migrationBuilder.DropTable(
                name: "AccountPasswordHints");

            migrationBuilder.DropTable(
                name: "AssistantMessages");

            migrationBuilder.DropTable(
                name: "Attachments");

            migrationBuilder.DropTable(
                name: "BudgetAmounts");

            migrationBuilder.DropTable(
                name: "Budgets");

            migrationBuilder.DropTable(
                name: "CategoryRules");

            // Dropped here, before BuilderDemands and PropertyCostLines, which its keys reference.
            migrationBuilder.DropTable(
                name: "FundingLines");

            migrationBuilder.DropTable(
                name: "GrantVests");

            migrationBuilder.DropTable(
                name: "IncomePlanAmounts");

            // Dropped before both Loans and BuilderDemands, the two tables it points to.
            migrationBuilder.DropTable(
                name: "LoanEvents");

            migrationBuilder.DropTable(
                name: "LoanOffers");

            migrationBuilder.DropTable(
                name: "LoanTerms");

            migrationBuilder.DropTable(
                name: "ManualAssetTransactions");

            migrationBuilder.DropTable(
                name: "Notifications");

            migrationBuilder.DropTable(
                name: "PolicyChatMessages");

            migrationBuilder.DropTable(
                name: "PolicyDocumentChunks");

            migrationBuilder.DropTable(
                name: "PolicyDocumentPages");

            // Goes before Accounts, Categories, InsurancePolicies, Loans and Properties, all of
            // which it references.
            migrationBuilder.DropTable(
                name: "ScheduledTransactions");

            migrationBuilder.DropTable(
                name: "SecurityTransactions");

            migrationBuilder.DropTable(
                name: "StatementImports");

            migrationBuilder.DropTable(
                name: "SubscriptionOverrides");

            migrationBuilder.DropTable(
                name: "TaxAdjustments");

            migrationBuilder.DropTable(
                name: "TaxDeductionLines");

            migrationBuilder.DropTable(
                name: "TaxPlanSnapshots");

            migrationBuilder.DropTable(
                name: "TaxTreatments");

            migrationBuilder.DropTable(
                name: "TaxYearPlans");

            // Dropped before Accounts, Categories and SavingsGoals.
            migrationBuilder.DropTable(
                name: "Transactions");

            migrationBuilder.DropTable(
                name: "ValuationSnapshots");

            // From here on, each table is one still referenced by something dropped earlier;
            // AssistantConversations can only go now that its messages are gone.
            migrationBuilder.DropTable(
                name: "AssistantConversations");

            // Goes before Loans and Properties, its two principals.
            migrationBuilder.DropTable(
                name: "PropertyCostLines");

            // Safe to drop now that GrantVests is gone, and before Accounts.
            migrationBuilder.DropTable(
                name: "StockGrants");

            // Goes before PlanMilestones and Properties, both of which it points to.
            migrationBuilder.DropTable(
                name: "BuilderDemands");

            // Goes after its pages and chunks, and before InsurancePolicies.
            migrationBuilder.DropTable(
                name: "PolicyDocuments");

            migrationBuilder.DropTable(
                name: "Securities");

            migrationBuilder.DropTable(
                name: "TaxReturns");

            // Every table referencing Categories is already gone: budget amounts, budgets, rules,
            // income plan amounts, transactions and scheduled transactions.
            migrationBuilder.DropTable(
                name: "Categories");

            migrationBuilder.DropTable(
                name: "SavingsGoals");

            // Loans go after their terms, events, cost lines and scheduled transactions, and
            // before Accounts, Institutions and Properties.
            migrationBuilder.DropTable(
                name: "Loans");

            migrationBuilder.DropTable(
                name: "PlanMilestones");

            // Policies go after their chat messages, documents and scheduled transactions, and
            // before the five tables they point to.
            migrationBuilder.DropTable(
                name: "InsurancePolicies");

            migrationBuilder.DropTable(
                name: "PaymentPlans");

            // Accounts are dropped only after every table with a key into them.
            migrationBuilder.DropTable(
                name: "Accounts");

            // Properties go after all their dependents and before ManualAssets, which they
            // reference.
            migrationBuilder.DropTable(
                name: "Properties");

            migrationBuilder.DropTable(
                name: "Institutions");

            // Dropped after Properties, InsurancePolicies, ValuationSnapshots and
            // ManualAssetTransactions, and before Members.
            migrationBuilder.DropTable(
                name: "ManualAssets");

            // Members go after Accounts, ManualAssets, InsurancePolicies and AccountPasswordHints,
            // which all point at them.
            migrationBuilder.DropTable(
                name: "Members");

            // Households are dropped last because only Members referenced them.
            migrationBuilder.DropTable(
                name: "Households");
        }
    }
}
