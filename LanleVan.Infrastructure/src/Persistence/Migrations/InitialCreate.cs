/*
 * Creates the whole schema in one step. Up creates every table behind the context's sets and then
 * their indexes; Down drops the tables again. Tables without foreign keys come first, and each
 * table with a foreign key is created only after the table it points at: Departments before
 * Employees, and Employees before AttendanceSessions before AttendanceEvents. Column lengths, 18,2
 * decimals, unique and filtered indexes and Restrict deletes all mirror the configuration in
 * AppDbContext.
 */
using LanleVan.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace LanleVan.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20260910221319_InitialCreate")]
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every table here has a Guid Id with no database default, a required CreatedAt and a
            // nullable UpdatedAt. This matches AppDbContext.Stamp, which fills CreatedAt on insert
            // and UpdatedAt only once a row is modified. ApiKeys holds a company's keys as a
            // Prefix and a KeyHash of at most 64 characters, and RevokedAt and LastUsedAt stay
            // null until set. Its CompanyId is a plain column with no foreign key, like most
            // CompanyId columns in this schema.
            migrationBuilder.CreateTable(
                name: "ApiKeys",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    CompanyId = table.Column<Guid>(nullable: false),
                    Name = table.Column<string>(nullable: false),
                    Prefix = table.Column<string>(nullable: false),
                    KeyHash = table.Column<string>(maxLength: 64, nullable: false),
                    CreatedByUserId = table.Column<Guid>(nullable: true),
                    RevokedAt = table.Column<DateTime>(nullable: true),
                    LastUsedAt = table.Column<DateTime>(nullable: true),
                    CreatedAt = table.Column<DateTime>(nullable: false),
                    UpdatedAt = table.Column<DateTime>(nullable: true)
                },
                constraints: table =>
                {
                    // The primary key is on Id. Each table's key is named PK_ followed by the
                    // table name.
                    table.PrimaryKey("PK_ApiKeys", x => x.Id);
                });

            // AuditLogs has a nullable CompanyId, so an entry can belong to no company. Actor and
            // entity are recorded by type, id and name, and BeforeJson and AfterJson hold the two
            // states as text. Neither id column has a foreign key, so deleting the actor or the
            // entity never touches these rows.
            migrationBuilder.CreateTable(
                name: "AuditLogs",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    CompanyId = table.Column<Guid>(nullable: true),
                    ActorType = table.Column<int>(nullable: false),
                    ActorId = table.Column<Guid>(nullable: true),
                    ActorName = table.Column<string>(nullable: true),
                    ImpersonatorId = table.Column<Guid>(nullable: true),
                    Action = table.Column<string>(nullable: false),
                    EntityType = table.Column<string>(nullable: false),
                    EntityId = table.Column<Guid>(nullable: true),
                    BeforeJson = table.Column<string>(nullable: true),
                    AfterJson = table.Column<string>(nullable: true),
                    IpAddress = table.Column<string>(nullable: true),
                    CreatedAt = table.Column<DateTime>(nullable: false),
                    UpdatedAt = table.Column<DateTime>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AuditLogs", x => x.Id);
                });

            // AuthTokens stores only a hash of each token, at most 64 characters, with Purpose and
            // SubjectType as ints. ExpiresAt is required, UsedAt stays null until it is filled,
            // and Data is nullable text. SubjectId is required but has no foreign key.
            migrationBuilder.CreateTable(
                name: "AuthTokens",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    Purpose = table.Column<int>(nullable: false),
                    SubjectType = table.Column<int>(nullable: false),
                    SubjectId = table.Column<Guid>(nullable: false),
                    TokenHash = table.Column<string>(maxLength: 64, nullable: false),
                    ExpiresAt = table.Column<DateTime>(nullable: false),
                    UsedAt = table.Column<DateTime>(nullable: true),
                    Data = table.Column<string>(nullable: true),
                    CreatedAt = table.Column<DateTime>(nullable: false),
                    UpdatedAt = table.Column<DateTime>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AuthTokens", x => x.Id);
                });

            // Holds one numbering row per company, which the unique index on CompanyId enforces.
            // NextEmployeeNumber and Version are plain ints. Version is the concurrency token, so
            // a save over a row that changed after it was read fails instead of overwriting that
            // change.
            migrationBuilder.CreateTable(
                name: "CompanyCounters",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    CompanyId = table.Column<Guid>(nullable: false),
                    NextEmployeeNumber = table.Column<int>(nullable: false),
                    Version = table.Column<int>(nullable: false),
                    CreatedAt = table.Column<DateTime>(nullable: false),
                    UpdatedAt = table.Column<DateTime>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CompanyCounters", x => x.Id);
                });

            // Departments has a CompanyId and a DeletedAt column, so a removal can be recorded
            // while the row stays. The row must stay in any case while Employees or AccessGroups
            // reference it, because both links are Restrict.
            migrationBuilder.CreateTable(
                name: "Departments",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    CompanyId = table.Column<Guid>(nullable: false),
                    Name = table.Column<string>(nullable: false),
                    DeletedAt = table.Column<DateTime>(nullable: true),
                    CreatedAt = table.Column<DateTime>(nullable: false),
                    UpdatedAt = table.Column<DateTime>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Departments", x => x.Id);
                });

            // Devices is looked up by company and Fingerprint; that pair is unique, and
            // Fingerprint holds at most 128 characters. EmployeeId is nullable, so a device can
            // exist without an employee. Approval is an int, IsBlocked is a flag, and FirstSeenAt
            // and LastSeenAt are both required.
            migrationBuilder.CreateTable(
                name: "Devices",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    CompanyId = table.Column<Guid>(nullable: false),
                    Fingerprint = table.Column<string>(maxLength: 128, nullable: false),
                    EmployeeId = table.Column<Guid>(nullable: true),
                    Platform = table.Column<string>(maxLength: 50, nullable: true),
                    UserAgent = table.Column<string>(maxLength: 300, nullable: true),
                    Label = table.Column<string>(nullable: true),
                    IsBlocked = table.Column<bool>(nullable: false),
                    Approval = table.Column<int>(nullable: false),
                    FirstSeenAt = table.Column<DateTime>(nullable: false),
                    LastSeenAt = table.Column<DateTime>(nullable: false),
                    ReviewedAt = table.Column<DateTime>(nullable: true),
                    ReviewedByName = table.Column<string>(nullable: true),
                    CreatedAt = table.Column<DateTime>(nullable: false),
                    UpdatedAt = table.Column<DateTime>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Devices", x => x.Id);
                });

            // Stores a StoragePath for each photo, not the image itself. EmployeeId is required
            // but has no foreign key.
            migrationBuilder.CreateTable(
                name: "EmployeeReferencePhotos",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    CompanyId = table.Column<Guid>(nullable: false),
                    EmployeeId = table.Column<Guid>(nullable: false),
                    StoragePath = table.Column<string>(nullable: false),
                    UploadedByUserId = table.Column<Guid>(nullable: true),
                    CreatedAt = table.Column<DateTime>(nullable: false),
                    UpdatedAt = table.Column<DateTime>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_EmployeeReferencePhotos", x => x.Id);
                });

            // A holiday spans FromDate to ToDate as DateOnly values, with no time or zone. The
            // table has no DeletedAt column.
            migrationBuilder.CreateTable(
                name: "Holidays",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    CompanyId = table.Column<Guid>(nullable: false),
                    Name = table.Column<string>(nullable: false),
                    FromDate = table.Column<DateOnly>(nullable: false),
                    ToDate = table.Column<DateOnly>(nullable: false),
                    CreatedAt = table.Column<DateTime>(nullable: false),
                    UpdatedAt = table.Column<DateTime>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Holidays", x => x.Id);
                });

            // LeaveTypes has IsPaid and a DeletedAt column. Leaves points at it with Restrict, so
            // a type that any leave uses cannot be hard deleted.
            migrationBuilder.CreateTable(
                name: "LeaveTypes",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    CompanyId = table.Column<Guid>(nullable: false),
                    Name = table.Column<string>(nullable: false),
                    IsPaid = table.Column<bool>(nullable: false),
                    DeletedAt = table.Column<DateTime>(nullable: true),
                    CreatedAt = table.Column<DateTime>(nullable: false),
                    UpdatedAt = table.Column<DateTime>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LeaveTypes", x => x.Id);
                });

            // One issued licence per row: the Key text, a Fingerprint, the plan code and employee
            // cap stored as plain values, ExpiresAt with GraceDays, and RevokedAt. The Last
            // columns describe the most recent sync: its time, the machine name (100), the app
            // version (40), the pushed and pulled row counts, and an error of at most 500
            // characters.
            migrationBuilder.CreateTable(
                name: "LicenseKeys",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    CompanyId = table.Column<Guid>(nullable: false),
                    Key = table.Column<string>(nullable: false),
                    Fingerprint = table.Column<string>(nullable: false),
                    PlanCode = table.Column<string>(nullable: false),
                    MaxEmployees = table.Column<int>(nullable: false),
                    ExpiresAt = table.Column<DateTime>(nullable: false),
                    GraceDays = table.Column<int>(nullable: false),
                    Note = table.Column<string>(nullable: true),
                    IssuedByPlatformUserId = table.Column<Guid>(nullable: true),
                    RevokedAt = table.Column<DateTime>(nullable: true),
                    LastSeenAt = table.Column<DateTime>(nullable: true),
                    LastSyncAt = table.Column<DateTime>(nullable: true),
                    MachineName = table.Column<string>(maxLength: 100, nullable: true),
                    AppVersion = table.Column<string>(maxLength: 40, nullable: true),
                    LastPushedRows = table.Column<int>(nullable: true),
                    LastPulledRows = table.Column<int>(nullable: true),
                    LastSyncError = table.Column<string>(maxLength: 500, nullable: true),
                    CreatedAt = table.Column<DateTime>(nullable: false),
                    UpdatedAt = table.Column<DateTime>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LicenseKeys", x => x.Id);
                });

            // A key-value table with no CompanyId. Key holds at most 100 characters and is unique,
            // and Value is nullable.
            migrationBuilder.CreateTable(
                name: "LocalSettings",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    Key = table.Column<string>(maxLength: 100, nullable: false),
                    Value = table.Column<string>(nullable: true),
                    CreatedAt = table.Column<DateTime>(nullable: false),
                    UpdatedAt = table.Column<DateTime>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LocalSettings", x => x.Id);
                });

            // A location is a point, given as double Latitude and Longitude, plus RadiusMeters.
            // TimeZone is nullable here. AccessGroups reference it with Restrict, so the row stays
            // while any group uses it.
            migrationBuilder.CreateTable(
                name: "Locations",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    CompanyId = table.Column<Guid>(nullable: false),
                    Name = table.Column<string>(nullable: false),
                    Address = table.Column<string>(nullable: true),
                    Latitude = table.Column<double>(nullable: false),
                    Longitude = table.Column<double>(nullable: false),
                    RadiusMeters = table.Column<int>(nullable: false),
                    TimeZone = table.Column<string>(nullable: true),
                    DeletedAt = table.Column<DateTime>(nullable: true),
                    CreatedAt = table.Column<DateTime>(nullable: false),
                    UpdatedAt = table.Column<DateTime>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Locations", x => x.Id);
                });

            // One row per attempt, holding Subject (300), IpAddress (64), UserAgent (300) and
            // Success. CompanyId is nullable, so attempts that belong to no company can be stored.
            migrationBuilder.CreateTable(
                name: "LoginAttempts",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    CompanyId = table.Column<Guid>(nullable: true),
                    Subject = table.Column<string>(maxLength: 300, nullable: false),
                    IpAddress = table.Column<string>(maxLength: 64, nullable: true),
                    Success = table.Column<bool>(nullable: false),
                    UserAgent = table.Column<string>(maxLength: 300, nullable: true),
                    CreatedAt = table.Column<DateTime>(nullable: false),
                    UpdatedAt = table.Column<DateTime>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LoginAttempts", x => x.Id);
                });

            // Each notification is addressed by an int RecipientType and a RecipientId, with no
            // foreign key. EntityType (50) and EntityId point at the subject and are indexed
            // together below. HandledAt and HandledBy stay null until they are filled.
            migrationBuilder.CreateTable(
                name: "Notifications",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    CompanyId = table.Column<Guid>(nullable: false),
                    RecipientType = table.Column<int>(nullable: false),
                    RecipientId = table.Column<Guid>(nullable: false),
                    Type = table.Column<string>(nullable: false),
                    Title = table.Column<string>(nullable: false),
                    Body = table.Column<string>(nullable: false),
                    Link = table.Column<string>(nullable: true),
                    EntityType = table.Column<string>(maxLength: 50, nullable: true),
                    EntityId = table.Column<Guid>(nullable: true),
                    ActivityGroup = table.Column<Guid>(nullable: true),
                    HandledAt = table.Column<DateTime>(nullable: true),
                    HandledBy = table.Column<string>(nullable: true),
                    CreatedAt = table.Column<DateTime>(nullable: false),
                    UpdatedAt = table.Column<DateTime>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Notifications", x => x.Id);
                });

            // The queue that EmailDispatcher reads. A row is pending while both SentAt and Error
            // are null, and it leaves the queue once either one is set. There is no CompanyId. To
            // holds one address, which is parsed only at send time.
            migrationBuilder.CreateTable(
                name: "OutboundEmails",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    To = table.Column<string>(nullable: false),
                    Subject = table.Column<string>(nullable: false),
                    BodyHtml = table.Column<string>(nullable: false),
                    BodyText = table.Column<string>(nullable: false),
                    Language = table.Column<string>(nullable: true),
                    SentAt = table.Column<DateTime>(nullable: true),
                    Error = table.Column<string>(nullable: true),
                    CreatedAt = table.Column<DateTime>(nullable: false),
                    UpdatedAt = table.Column<DateTime>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_OutboundEmails", x => x.Id);
                });

            // Plans holds the limit columns (MaxEmployees, MaxLocations, PhotoRetentionDays) and
            // PriceMonthlyUsd at the 18,2 precision used for every decimal. Code is at most 50
            // characters and unique. Companies reference it with Restrict.
            migrationBuilder.CreateTable(
                name: "Plans",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    Code = table.Column<string>(maxLength: 50, nullable: false),
                    Name = table.Column<string>(nullable: false),
                    MaxEmployees = table.Column<int>(nullable: false),
                    MaxLocations = table.Column<int>(nullable: false),
                    PhotoRetentionDays = table.Column<int>(nullable: false),
                    PriceMonthlyUsd = table.Column<decimal>(precision: 18, scale: 2, nullable: false),
                    IsActive = table.Column<bool>(nullable: false),
                    IsDefaultTrial = table.Column<bool>(nullable: false),
                    CreatedAt = table.Column<DateTime>(nullable: false),
                    UpdatedAt = table.Column<DateTime>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Plans", x => x.Id);
                });

            // Platform-wide texts keyed by Key (100) and Language (10). The unique index below
            // allows one row per key and language.
            migrationBuilder.CreateTable(
                name: "PlatformDocuments",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    Key = table.Column<string>(maxLength: 100, nullable: false),
                    Language = table.Column<string>(maxLength: 10, nullable: false),
                    Text = table.Column<string>(nullable: false),
                    UpdatedByName = table.Column<string>(nullable: true),
                    CreatedAt = table.Column<DateTime>(nullable: false),
                    UpdatedAt = table.Column<DateTime>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PlatformDocuments", x => x.Id);
                });

            // Accounts with no CompanyId and no DeletedAt, so the unique Email index covers every
            // row. Role is an int. PasswordHash and SecurityStamp are required, while the
            // two-factor, recovery and phone-verification columns are nullable.
            migrationBuilder.CreateTable(
                name: "PlatformUsers",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    Email = table.Column<string>(maxLength: 200, nullable: false),
                    FullName = table.Column<string>(nullable: false),
                    Role = table.Column<int>(nullable: false),
                    PasswordHash = table.Column<string>(nullable: false),
                    IsActive = table.Column<bool>(nullable: false),
                    IsPrimary = table.Column<bool>(nullable: false),
                    SecurityStamp = table.Column<string>(nullable: false),
                    Language = table.Column<string>(nullable: true),
                    LastLoginAt = table.Column<DateTime>(nullable: true),
                    TwoFactorEnabled = table.Column<bool>(nullable: false),
                    TwoFactorSecret = table.Column<string>(nullable: true),
                    TwoFactorRecoveryCodes = table.Column<string>(nullable: true),
                    RecoveryEmail = table.Column<string>(nullable: true),
                    RecoveryPhone = table.Column<string>(nullable: true),
                    PhoneVerifiedAt = table.Column<DateTime>(nullable: true),
                    CreatedAt = table.Column<DateTime>(nullable: false),
                    UpdatedAt = table.Column<DateTime>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PlatformUsers", x => x.Id);
                });

            // Each row is one published text for a company. Companies.PolicyDocumentId and
            // Employees.AcceptedPolicyDocumentId refer to it by value, with no foreign key.
            migrationBuilder.CreateTable(
                name: "PolicyDocuments",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    CompanyId = table.Column<Guid>(nullable: false),
                    Text = table.Column<string>(nullable: false),
                    PublishedByName = table.Column<string>(nullable: true),
                    CreatedAt = table.Column<DateTime>(nullable: false),
                    UpdatedAt = table.Column<DateTime>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PolicyDocuments", x => x.Id);
                });

            // StartTime and EndTime are stored as TimeOnly with no date. A shift that crosses
            // midnight is recognized from their order by Shift.CrossesMidnight; no column records
            // it. AccessGroups reference this table with Restrict.
            migrationBuilder.CreateTable(
                name: "Shifts",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    CompanyId = table.Column<Guid>(nullable: false),
                    Name = table.Column<string>(nullable: false),
                    StartTime = table.Column<TimeOnly>(nullable: false),
                    EndTime = table.Column<TimeOnly>(nullable: false),
                    ClockInWindowBeforeMinutes = table.Column<int>(nullable: false),
                    ClockInWindowAfterMinutes = table.Column<int>(nullable: false),
                    LateGraceMinutes = table.Column<int>(nullable: false),
                    MaxSessionHours = table.Column<int>(nullable: false),
                    DeductBreaks = table.Column<bool>(nullable: false),
                    IsFlexible = table.Column<bool>(nullable: false),
                    FlexRequiredMinutes = table.Column<int>(nullable: false),
                    DeletedAt = table.Column<DateTime>(nullable: true),
                    CreatedAt = table.Column<DateTime>(nullable: false),
                    UpdatedAt = table.Column<DateTime>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Shifts", x => x.Id);
                });

            // A company's subscription history: Type as an int, an optional PlanId, a billing
            // period, an Amount at 18,2, a note, and the platform user who recorded it. PlanId has
            // no foreign key to Plans.
            migrationBuilder.CreateTable(
                name: "SubscriptionEvents",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    CompanyId = table.Column<Guid>(nullable: false),
                    Type = table.Column<int>(nullable: false),
                    PlanId = table.Column<Guid>(nullable: true),
                    PeriodStart = table.Column<DateTime>(nullable: true),
                    PeriodEnd = table.Column<DateTime>(nullable: true),
                    Amount = table.Column<decimal>(precision: 18, scale: 2, nullable: true),
                    Note = table.Column<string>(nullable: true),
                    CreatedByPlatformUserId = table.Column<Guid>(nullable: true),
                    CreatedAt = table.Column<DateTime>(nullable: false),
                    UpdatedAt = table.Column<DateTime>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SubscriptionEvents", x => x.Id);
                });

            // The company's name and code and the sender's name and email are copied onto each
            // message as text. An edit to those source rows therefore leaves stored messages
            // unchanged. SenderUserId is nullable.
            migrationBuilder.CreateTable(
                name: "SupportMessages",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    CompanyId = table.Column<Guid>(nullable: false),
                    CompanyName = table.Column<string>(nullable: false),
                    CompanyCode = table.Column<string>(nullable: false),
                    SenderUserId = table.Column<Guid>(nullable: true),
                    SenderName = table.Column<string>(nullable: false),
                    SenderEmail = table.Column<string>(nullable: false),
                    Subject = table.Column<string>(nullable: false),
                    Body = table.Column<string>(nullable: false),
                    CreatedAt = table.Column<DateTime>(nullable: false),
                    UpdatedAt = table.Column<DateTime>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SupportMessages", x => x.Id);
                });

            // The table takes its name from the SyncQueue set. Each row holds only a company,
            // DeliveredAt, and the timestamps.
            migrationBuilder.CreateTable(
                name: "SyncQueue",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    CompanyId = table.Column<Guid>(nullable: false),
                    DeliveredAt = table.Column<DateTime>(nullable: true),
                    CreatedAt = table.Column<DateTime>(nullable: false),
                    UpdatedAt = table.Column<DateTime>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SyncQueue", x => x.Id);
                });

            // Employees is created after Departments because of its foreign key. EmployeeNumber is
            // unique within a company, not across companies. Sign-in fields (PasswordHash,
            // SecurityStamp, MustChangePassword, two-factor) sit on the same row as the personal
            // details. DeletedAt records a removal while the row stays for the attendance tables
            // that reference it.
            migrationBuilder.CreateTable(
                name: "Employees",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    CompanyId = table.Column<Guid>(nullable: false),
                    EmployeeNumber = table.Column<int>(nullable: false),
                    FullName = table.Column<string>(nullable: false),
                    Email = table.Column<string>(nullable: true),
                    Phone = table.Column<string>(nullable: true),
                    JobTitle = table.Column<string>(nullable: true),
                    DepartmentId = table.Column<Guid>(nullable: true),
                    Role = table.Column<int>(nullable: false),
                    Status = table.Column<int>(nullable: false),
                    JoinedOn = table.Column<DateOnly>(nullable: true),
                    WeeklyOffDaysOverride = table.Column<int>(nullable: true),
                    NationalId = table.Column<string>(nullable: true),
                    BirthDate = table.Column<DateOnly>(nullable: true),
                    Gender = table.Column<string>(nullable: true),
                    Nationality = table.Column<string>(nullable: true),
                    Address = table.Column<string>(nullable: true),
                    EmergencyContactName = table.Column<string>(nullable: true),
                    EmergencyContactPhone = table.Column<string>(nullable: true),
                    Notes = table.Column<string>(nullable: true),
                    PasswordHash = table.Column<string>(nullable: false),
                    MustChangePassword = table.Column<bool>(nullable: false),
                    SecurityStamp = table.Column<string>(nullable: false),
                    LastLoginAt = table.Column<DateTime>(nullable: true),
                    TwoFactorEnabled = table.Column<bool>(nullable: false),
                    TwoFactorSecret = table.Column<string>(nullable: true),
                    TwoFactorRecoveryCodes = table.Column<string>(nullable: true),
                    PrivacyConsentAt = table.Column<DateTime>(nullable: true),
                    AcceptedPolicyDocumentId = table.Column<Guid>(nullable: true),
                    PolicyAcceptedAt = table.Column<DateTime>(nullable: true),
                    DeletedAt = table.Column<DateTime>(nullable: true),
                    CreatedAt = table.Column<DateTime>(nullable: false),
                    UpdatedAt = table.Column<DateTime>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Employees", x => x.Id);
                    // DepartmentId is nullable, so an employee may have no department. While it is
                    // set, that department row cannot be deleted.
                    table.ForeignKey(
                        name: "FK_Employees_Departments_DepartmentId",
                        column: x => x.DepartmentId,
                        principalTable: "Departments",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Companies is created after Plans, because PlanId is required and references it.
            // TimeZone (100) and TrialEndsAt are required, while SubscriptionEndsAt is nullable.
            // The attendance rules are plain columns on the company row: geofence mode, photos on
            // clock-in and clock-out, the assignment and shift-window allowances, GPS accuracy and
            // device binding.
            migrationBuilder.CreateTable(
                name: "Companies",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    Name = table.Column<string>(nullable: false),
                    Code = table.Column<string>(maxLength: 50, nullable: false),
                    TimeZone = table.Column<string>(maxLength: 100, nullable: false),
                    PlanId = table.Column<Guid>(nullable: false),
                    Status = table.Column<int>(nullable: false),
                    TrialEndsAt = table.Column<DateTime>(nullable: false),
                    SubscriptionEndsAt = table.Column<DateTime>(nullable: true),
                    GracePeriodDays = table.Column<int>(nullable: false),
                    PrimaryUserId = table.Column<Guid>(nullable: true),
                    LogoPath = table.Column<string>(nullable: true),
                    SetupCompleted = table.Column<bool>(nullable: false),
                    EmailNotifications = table.Column<bool>(nullable: false),
                    PolicyDocumentId = table.Column<Guid>(nullable: true),
                    GeofenceMode = table.Column<int>(nullable: false),
                    WeeklyOffDays = table.Column<int>(nullable: false),
                    RequirePhotoOnClockIn = table.Column<bool>(nullable: false),
                    RequirePhotoOnClockOut = table.Column<bool>(nullable: false),
                    AllowClockInWithoutAssignment = table.Column<bool>(nullable: false),
                    AllowClockInOutsideShiftWindow = table.Column<bool>(nullable: false),
                    MaxGpsAccuracyMeters = table.Column<int>(nullable: false),
                    DeviceBindingEnabled = table.Column<bool>(nullable: false),
                    DeletedAt = table.Column<DateTime>(nullable: true),
                    CreatedAt = table.Column<DateTime>(nullable: false),
                    UpdatedAt = table.Column<DateTime>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Companies", x => x.Id);
                    // Every company must point at an existing plan, and no plan that any company
                    // uses can be deleted.
                    table.ForeignKey(
                        name: "FK_Companies_Plans_PlanId",
                        column: x => x.PlanId,
                        principalTable: "Plans",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // An access group ties together one Shift and one Location, both required, and an
            // optional Department. It is created after all three tables it references, and
            // EmployeeAssignments reference it in turn.
            migrationBuilder.CreateTable(
                name: "AccessGroups",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    CompanyId = table.Column<Guid>(nullable: false),
                    Name = table.Column<string>(nullable: false),
                    ShiftId = table.Column<Guid>(nullable: false),
                    LocationId = table.Column<Guid>(nullable: false),
                    DepartmentId = table.Column<Guid>(nullable: true),
                    DeletedAt = table.Column<DateTime>(nullable: true),
                    CreatedAt = table.Column<DateTime>(nullable: false),
                    UpdatedAt = table.Column<DateTime>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AccessGroups", x => x.Id);
                    // The department link is optional. Restrict keeps a referenced department from
                    // being deleted.
                    table.ForeignKey(
                        name: "FK_AccessGroups_Departments_DepartmentId",
                        column: x => x.DepartmentId,
                        principalTable: "Departments",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // The location link is required, so every group has a location, and that
                    // location cannot be deleted while the group row exists.
                    table.ForeignKey(
                        name: "FK_AccessGroups_Locations_LocationId",
                        column: x => x.LocationId,
                        principalTable: "Locations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // The shift link is required and also Restrict. A shift stays while any access
                    // group row names it, even a group with DeletedAt set, because that row still
                    // exists.
                    table.ForeignKey(
                        name: "FK_AccessGroups_Shifts_ShiftId",
                        column: x => x.ShiftId,
                        principalTable: "Shifts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // A request for one BusinessDate with optional requested clock-in and clock-out times,
            // a required Reason and an int Status. ReviewedAt and the related columns stay null
            // until someone acts on the request, and OverriddenFrom is nullable text.
            migrationBuilder.CreateTable(
                name: "AttendanceCorrectionRequests",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    CompanyId = table.Column<Guid>(nullable: false),
                    EmployeeId = table.Column<Guid>(nullable: false),
                    BusinessDate = table.Column<DateOnly>(nullable: false),
                    RequestedClockInAt = table.Column<DateTime>(nullable: true),
                    RequestedClockOutAt = table.Column<DateTime>(nullable: true),
                    Reason = table.Column<string>(nullable: false),
                    Status = table.Column<int>(nullable: false),
                    ReviewedAt = table.Column<DateTime>(nullable: true),
                    ReviewedByUserId = table.Column<Guid>(nullable: true),
                    ReviewedByName = table.Column<string>(nullable: true),
                    ReviewedByActor = table.Column<int>(nullable: true),
                    ReviewNote = table.Column<string>(nullable: true),
                    OverriddenFrom = table.Column<string>(nullable: true),
                    CreatedAt = table.Column<DateTime>(nullable: false),
                    UpdatedAt = table.Column<DateTime>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AttendanceCorrectionRequests", x => x.Id);
                    // EmployeeId is required and Restrict, so an employee who has requests keeps
                    // their row.
                    table.ForeignKey(
                        name: "FK_AttendanceCorrectionRequests_Employees_EmployeeId",
                        column: x => x.EmployeeId,
                        principalTable: "Employees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // One summary row per employee and date, which the unique index below enforces. It
            // holds the status as an int, an optional LeaveId, the first clock-in and last
            // clock-out, the minute totals as ints, the flags and IsFinalized. LeaveId has no
            // foreign key.
            migrationBuilder.CreateTable(
                name: "AttendanceDays",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    CompanyId = table.Column<Guid>(nullable: false),
                    EmployeeId = table.Column<Guid>(nullable: false),
                    BusinessDate = table.Column<DateOnly>(nullable: false),
                    Status = table.Column<int>(nullable: false),
                    LeaveId = table.Column<Guid>(nullable: true),
                    FirstClockInAt = table.Column<DateTime>(nullable: true),
                    LastClockOutAt = table.Column<DateTime>(nullable: true),
                    ScheduledMinutes = table.Column<int>(nullable: false),
                    WorkedMinutes = table.Column<int>(nullable: false),
                    BreakMinutes = table.Column<int>(nullable: false),
                    LateMinutes = table.Column<int>(nullable: false),
                    EarlyLeaveMinutes = table.Column<int>(nullable: false),
                    HasGeofenceViolation = table.Column<bool>(nullable: false),
                    HasManualEdit = table.Column<bool>(nullable: false),
                    HasOfflineEvent = table.Column<bool>(nullable: false),
                    DeviceLabel = table.Column<string>(nullable: true),
                    IsFinalized = table.Column<bool>(nullable: false),
                    CreatedAt = table.Column<DateTime>(nullable: false),
                    UpdatedAt = table.Column<DateTime>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AttendanceDays", x => x.Id);
                    // Because this link is Restrict, an employee's day rows have to go before the
                    // employee row can be hard deleted.
                    table.ForeignKey(
                        name: "FK_AttendanceDays_Employees_EmployeeId",
                        column: x => x.EmployeeId,
                        principalTable: "Employees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Each session stores its own copy of the shift settings (name, start, end, flex,
            // grace, maximum hours, break rule), the time zone and the location (name, point,
            // radius). Computing a session therefore needs no join, and an edit to a Shift or
            // Location row does not change these columns. ShiftId, AssignmentId and LocationId are
            // plain columns. ClockInAt is required, and ClockOutAt stays null while the session is
            // open.
            migrationBuilder.CreateTable(
                name: "AttendanceSessions",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    CompanyId = table.Column<Guid>(nullable: false),
                    EmployeeId = table.Column<Guid>(nullable: false),
                    BusinessDate = table.Column<DateOnly>(nullable: false),
                    AssignmentId = table.Column<Guid>(nullable: true),
                    ShiftId = table.Column<Guid>(nullable: true),
                    ShiftName = table.Column<string>(nullable: true),
                    ShiftStart = table.Column<TimeOnly>(nullable: true),
                    ShiftEnd = table.Column<TimeOnly>(nullable: true),
                    IsFlexible = table.Column<bool>(nullable: false),
                    LateGraceMinutes = table.Column<int>(nullable: false),
                    MaxSessionHours = table.Column<int>(nullable: false),
                    DeductBreaks = table.Column<bool>(nullable: false),
                    TimeZone = table.Column<string>(nullable: false),
                    LocationId = table.Column<Guid>(nullable: true),
                    LocationName = table.Column<string>(nullable: true),
                    LocationLatitude = table.Column<double>(nullable: true),
                    LocationLongitude = table.Column<double>(nullable: true),
                    LocationRadiusMeters = table.Column<int>(nullable: true),
                    ScheduledStartUtc = table.Column<DateTime>(nullable: true),
                    ScheduledEndUtc = table.Column<DateTime>(nullable: true),
                    ClockInAt = table.Column<DateTime>(nullable: false),
                    ClockOutAt = table.Column<DateTime>(nullable: true),
                    BreakStartedAt = table.Column<DateTime>(nullable: true),
                    Status = table.Column<int>(nullable: false),
                    OpenSessionKey = table.Column<string>(maxLength: 64, nullable: true),
                    BreakMinutes = table.Column<int>(nullable: false),
                    WorkedMinutes = table.Column<int>(nullable: false),
                    LateMinutes = table.Column<int>(nullable: false),
                    EarlyLeaveMinutes = table.Column<int>(nullable: false),
                    HasManualEdit = table.Column<bool>(nullable: false),
                    HasGeofenceViolation = table.Column<bool>(nullable: false),
                    OutsideShiftWindow = table.Column<bool>(nullable: false),
                    HasOfflineEvent = table.Column<bool>(nullable: false),
                    DeviceLabel = table.Column<string>(nullable: true),
                    CreatedAt = table.Column<DateTime>(nullable: false),
                    UpdatedAt = table.Column<DateTime>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AttendanceSessions", x => x.Id);
                    // This is the only foreign key on sessions. Restrict holds the employee row
                    // while any session points at it.
                    table.ForeignKey(
                        name: "FK_AttendanceSessions_Employees_EmployeeId",
                        column: x => x.EmployeeId,
                        principalTable: "Employees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // A departure is a time window on one Date, stored twice: as local FromTime and
            // ToTime, and as FromUtc and ToUtc. Status is an int, and RequestedByEmployeeId and
            // the ReviewedAt group of columns are nullable.
            migrationBuilder.CreateTable(
                name: "Departures",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    CompanyId = table.Column<Guid>(nullable: false),
                    EmployeeId = table.Column<Guid>(nullable: false),
                    Date = table.Column<DateOnly>(nullable: false),
                    FromTime = table.Column<TimeOnly>(nullable: false),
                    ToTime = table.Column<TimeOnly>(nullable: false),
                    FromUtc = table.Column<DateTime>(nullable: false),
                    ToUtc = table.Column<DateTime>(nullable: false),
                    Reason = table.Column<string>(nullable: true),
                    Status = table.Column<int>(nullable: false),
                    RequestedByEmployeeId = table.Column<Guid>(nullable: true),
                    ReviewedAt = table.Column<DateTime>(nullable: true),
                    ReviewedByUserId = table.Column<Guid>(nullable: true),
                    ReviewedByName = table.Column<string>(nullable: true),
                    ReviewedByActor = table.Column<int>(nullable: true),
                    ReviewNote = table.Column<string>(nullable: true),
                    CreatedAt = table.Column<DateTime>(nullable: false),
                    UpdatedAt = table.Column<DateTime>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Departures", x => x.Id);
                    // Required and Restrict, like the other attendance tables.
                    table.ForeignKey(
                        name: "FK_Departures_Employees_EmployeeId",
                        column: x => x.EmployeeId,
                        principalTable: "Employees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // A leave covers FromDate to ToDate for one employee and one leave type, both required
            // foreign keys. Status is an int, and the ReviewedAt group of columns is nullable.
            migrationBuilder.CreateTable(
                name: "Leaves",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    CompanyId = table.Column<Guid>(nullable: false),
                    EmployeeId = table.Column<Guid>(nullable: false),
                    LeaveTypeId = table.Column<Guid>(nullable: false),
                    FromDate = table.Column<DateOnly>(nullable: false),
                    ToDate = table.Column<DateOnly>(nullable: false),
                    Status = table.Column<int>(nullable: false),
                    Note = table.Column<string>(nullable: true),
                    RequestedByEmployeeId = table.Column<Guid>(nullable: true),
                    ReviewedByUserId = table.Column<Guid>(nullable: true),
                    ReviewedByName = table.Column<string>(nullable: true),
                    ReviewedAt = table.Column<DateTime>(nullable: true),
                    ReviewNote = table.Column<string>(nullable: true),
                    CreatedAt = table.Column<DateTime>(nullable: false),
                    UpdatedAt = table.Column<DateTime>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Leaves", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Leaves_Employees_EmployeeId",
                        column: x => x.EmployeeId,
                        principalTable: "Employees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // A leave type with any leave rows cannot be hard deleted.
                    table.ForeignKey(
                        name: "FK_Leaves_LeaveTypes_LeaveTypeId",
                        column: x => x.LeaveTypeId,
                        principalTable: "LeaveTypes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Created after Companies, its only foreign-key target. Email (200) is unique among
            // rows whose DeletedAt is null, across all companies, because the index is on Email
            // alone. EmailVerifiedAt and PhoneVerifiedAt stay null until they are set.
            migrationBuilder.CreateTable(
                name: "CompanyUsers",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    CompanyId = table.Column<Guid>(nullable: false),
                    Email = table.Column<string>(maxLength: 200, nullable: false),
                    FullName = table.Column<string>(nullable: false),
                    Role = table.Column<int>(nullable: false),
                    PasswordHash = table.Column<string>(nullable: false),
                    IsActive = table.Column<bool>(nullable: false),
                    MustChangePassword = table.Column<bool>(nullable: false),
                    EmailVerifiedAt = table.Column<DateTime>(nullable: true),
                    SecurityStamp = table.Column<string>(nullable: false),
                    Language = table.Column<string>(nullable: true),
                    LastLoginAt = table.Column<DateTime>(nullable: true),
                    TwoFactorEnabled = table.Column<bool>(nullable: false),
                    TwoFactorSecret = table.Column<string>(nullable: true),
                    TwoFactorRecoveryCodes = table.Column<string>(nullable: true),
                    RecoveryEmail = table.Column<string>(nullable: true),
                    RecoveryPhone = table.Column<string>(nullable: true),
                    PhoneVerifiedAt = table.Column<DateTime>(nullable: true),
                    DeletedAt = table.Column<DateTime>(nullable: true),
                    CreatedAt = table.Column<DateTime>(nullable: false),
                    UpdatedAt = table.Column<DateTime>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CompanyUsers", x => x.Id);
                    // Unlike most tables here, CompanyId is a real foreign key, to Companies, with
                    // Restrict.
                    table.ForeignKey(
                        name: "FK_CompanyUsers_Companies_CompanyId",
                        column: x => x.CompanyId,
                        principalTable: "Companies",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Places an employee in an access group from EffectiveFrom onward; a null EffectiveTo
            // means no end. Only AccessGroupId is a foreign key, and EmployeeId is a plain column.
            migrationBuilder.CreateTable(
                name: "EmployeeAssignments",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    CompanyId = table.Column<Guid>(nullable: false),
                    EmployeeId = table.Column<Guid>(nullable: false),
                    AccessGroupId = table.Column<Guid>(nullable: false),
                    EffectiveFrom = table.Column<DateOnly>(nullable: false),
                    EffectiveTo = table.Column<DateOnly>(nullable: true),
                    CreatedByUserId = table.Column<Guid>(nullable: true),
                    CreatedAt = table.Column<DateTime>(nullable: false),
                    UpdatedAt = table.Column<DateTime>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_EmployeeAssignments", x => x.Id);
                    table.ForeignKey(
                        name: "FK_EmployeeAssignments_AccessGroups_AccessGroupId",
                        column: x => x.AccessGroupId,
                        principalTable: "AccessGroups",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Created last, because it references AttendanceSessions, which itself comes after
            // Employees. Each event keeps ServerTime, an optional DeviceTime with an Offline flag,
            // the position with AccuracyMeters and DistanceMeters, Source and GeofenceResult as
            // ints, device details, and an optional IdempotencyKey (100).
            migrationBuilder.CreateTable(
                name: "AttendanceEvents",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    CompanyId = table.Column<Guid>(nullable: false),
                    SessionId = table.Column<Guid>(nullable: false),
                    EmployeeId = table.Column<Guid>(nullable: false),
                    Type = table.Column<int>(nullable: false),
                    ServerTime = table.Column<DateTime>(nullable: false),
                    DeviceTime = table.Column<DateTime>(nullable: true),
                    Offline = table.Column<bool>(nullable: false),
                    Latitude = table.Column<double>(nullable: true),
                    Longitude = table.Column<double>(nullable: true),
                    AccuracyMeters = table.Column<double>(nullable: true),
                    DistanceMeters = table.Column<double>(nullable: true),
                    GeofenceResult = table.Column<int>(nullable: false),
                    Source = table.Column<int>(nullable: false),
                    PhotoPath = table.Column<string>(nullable: true),
                    DeviceFingerprint = table.Column<string>(nullable: true),
                    DevicePlatform = table.Column<string>(nullable: true),
                    UserAgent = table.Column<string>(nullable: true),
                    IpAddress = table.Column<string>(nullable: true),
                    IdempotencyKey = table.Column<string>(maxLength: 100, nullable: true),
                    CreatedByUserId = table.Column<Guid>(nullable: true),
                    Reason = table.Column<string>(nullable: true),
                    CreatedAt = table.Column<DateTime>(nullable: false),
                    UpdatedAt = table.Column<DateTime>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AttendanceEvents", x => x.Id);
                    // SessionId is required, so a session that has events cannot be hard deleted.
                    table.ForeignKey(
                        name: "FK_AttendanceEvents_AttendanceSessions_SessionId",
                        column: x => x.SessionId,
                        principalTable: "AttendanceSessions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // The three AccessGroups indexes cover its foreign-key columns; EF adds one index for
            // each foreign key.
            migrationBuilder.CreateIndex(
                name: "IX_AccessGroups_DepartmentId",
                table: "AccessGroups",
                column: "DepartmentId");

            migrationBuilder.CreateIndex(
                name: "IX_AccessGroups_LocationId",
                table: "AccessGroups",
                column: "LocationId");

            migrationBuilder.CreateIndex(
                name: "IX_AccessGroups_ShiftId",
                table: "AccessGroups",
                column: "ShiftId");

            // Unique, so two API keys can never share a hash, and finding a key by its hash is an
            // index seek.
            migrationBuilder.CreateIndex(
                name: "IX_ApiKeys_KeyHash",
                table: "ApiKeys",
                column: "KeyHash",
                unique: true);

            // The foreign-key index, which lists an employee's correction requests without
            // scanning the table.
            migrationBuilder.CreateIndex(
                name: "IX_AttendanceCorrectionRequests_EmployeeId",
                table: "AttendanceCorrectionRequests",
                column: "EmployeeId");

            // At most one day row per employee per BusinessDate; a second insert for the same pair
            // fails at the database.
            migrationBuilder.CreateIndex(
                name: "IX_AttendanceDays_EmployeeId_BusinessDate",
                table: "AttendanceDays",
                columns: new[] { "EmployeeId", "BusinessDate" },
                unique: true);

            // Not unique. It finds events by employee and IdempotencyKey, and the database itself
            // accepts two rows with the same pair.
            migrationBuilder.CreateIndex(
                name: "IX_AttendanceEvents_EmployeeId_IdempotencyKey",
                table: "AttendanceEvents",
                columns: new[] { "EmployeeId", "IdempotencyKey" });

            // The foreign-key index, used to list a session's events.
            migrationBuilder.CreateIndex(
                name: "IX_AttendanceEvents_SessionId",
                table: "AttendanceEvents",
                column: "SessionId");

            // Not unique, so an employee can have several sessions on the same BusinessDate.
            migrationBuilder.CreateIndex(
                name: "IX_AttendanceSessions_EmployeeId_BusinessDate",
                table: "AttendanceSessions",
                columns: new[] { "EmployeeId", "BusinessDate" });

            // This index carries the filter from AppDbContext.Unique, so only rows with a key take
            // part. Inserting a second row with the same non-null key fails with a unique
            // violation.
            migrationBuilder.CreateIndex(
                name: "IX_AttendanceSessions_OpenSessionKey",
                table: "AttendanceSessions",
                column: "OpenSessionKey",
                unique: true,
                filter: "\"OpenSessionKey\" IS NOT NULL");

            // A plain index for finding a token by its hash. Duplicate hashes are not rejected.
            migrationBuilder.CreateIndex(
                name: "IX_AuthTokens_TokenHash",
                table: "AuthTokens",
                column: "TokenHash");

            // Company codes are unique across the whole table, including companies with DeletedAt
            // set, because this index has no filter.
            migrationBuilder.CreateIndex(
                name: "IX_Companies_Code",
                table: "Companies",
                column: "Code",
                unique: true);

            // The foreign-key index from companies to their plan.
            migrationBuilder.CreateIndex(
                name: "IX_Companies_PlanId",
                table: "Companies",
                column: "PlanId");

            // Enforces one counter row per company.
            migrationBuilder.CreateIndex(
                name: "IX_CompanyCounters_CompanyId",
                table: "CompanyCounters",
                column: "CompanyId",
                unique: true);

            // The foreign-key index listing a company's users.
            migrationBuilder.CreateIndex(
                name: "IX_CompanyUsers_CompanyId",
                table: "CompanyUsers",
                column: "CompanyId");

            // For example, a row with DeletedAt set and a live row can share an address, because
            // the filter leaves the deleted row out of the index.
            migrationBuilder.CreateIndex(
                name: "IX_CompanyUsers_Email",
                table: "CompanyUsers",
                column: "Email",
                unique: true,
                filter: "\"DeletedAt\" IS NULL");

            // The foreign-key index listing an employee's departures.
            migrationBuilder.CreateIndex(
                name: "IX_Departures_EmployeeId",
                table: "Departures",
                column: "EmployeeId");

            // A fingerprint is unique within a company, so the same fingerprint can be registered
            // once in each of two companies.
            migrationBuilder.CreateIndex(
                name: "IX_Devices_CompanyId_Fingerprint",
                table: "Devices",
                columns: new[] { "CompanyId", "Fingerprint" },
                unique: true);

            // The foreign-key index listing the assignments that point at a group.
            migrationBuilder.CreateIndex(
                name: "IX_EmployeeAssignments_AccessGroupId",
                table: "EmployeeAssignments",
                column: "AccessGroupId");

            // Employee numbers may repeat across companies but not within one; a duplicate number
            // in the same company fails on insert.
            migrationBuilder.CreateIndex(
                name: "IX_Employees_CompanyId_EmployeeNumber",
                table: "Employees",
                columns: new[] { "CompanyId", "EmployeeNumber" },
                unique: true);

            // The foreign-key index listing a department's employees.
            migrationBuilder.CreateIndex(
                name: "IX_Employees_DepartmentId",
                table: "Employees",
                column: "DepartmentId");

            // The foreign-key index listing an employee's leaves.
            migrationBuilder.CreateIndex(
                name: "IX_Leaves_EmployeeId",
                table: "Leaves",
                column: "EmployeeId");

            // The foreign-key index listing the leaves of one type.
            migrationBuilder.CreateIndex(
                name: "IX_Leaves_LeaveTypeId",
                table: "Leaves",
                column: "LeaveTypeId");

            // One row per settings key.
            migrationBuilder.CreateIndex(
                name: "IX_LocalSettings_Key",
                table: "LocalSettings",
                column: "Key",
                unique: true);

            // Attempts from one address are kept in time order, so counting one IpAddress over a
            // recent window reads a single index range.
            migrationBuilder.CreateIndex(
                name: "IX_LoginAttempts_IpAddress_CreatedAt",
                table: "LoginAttempts",
                columns: new[] { "IpAddress", "CreatedAt" });

            // The same structure, keyed by Subject instead of address.
            migrationBuilder.CreateIndex(
                name: "IX_LoginAttempts_Subject_CreatedAt",
                table: "LoginAttempts",
                columns: new[] { "Subject", "CreatedAt" });

            // Finds the notifications about a given entity by its type and id.
            migrationBuilder.CreateIndex(
                name: "IX_Notifications_EntityType_EntityId",
                table: "Notifications",
                columns: new[] { "EntityType", "EntityId" });

            // Plan codes are unique across all plans.
            migrationBuilder.CreateIndex(
                name: "IX_Plans_Code",
                table: "Plans",
                column: "Code",
                unique: true);

            // One text per key and language.
            migrationBuilder.CreateIndex(
                name: "IX_PlatformDocuments_Key_Language",
                table: "PlatformDocuments",
                columns: new[] { "Key", "Language" },
                unique: true);

            // Unique over all platform users, since the table has no DeletedAt to filter on.
            migrationBuilder.CreateIndex(
                name: "IX_PlatformUsers_Email",
                table: "PlatformUsers",
                column: "Email",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Each table is dropped before any table its foreign keys point at, and the data in
            // every table is lost. The first group runs alphabetically, from ApiKeys to SyncQueue,
            // and holds every table that nothing references, including all of the referencing leaf
            // tables.
            migrationBuilder.DropTable(
                name: "ApiKeys");

            migrationBuilder.DropTable(
                name: "AttendanceCorrectionRequests");

            migrationBuilder.DropTable(
                name: "AttendanceDays");

            // AttendanceEvents must go before AttendanceSessions, which its SessionId references.
            migrationBuilder.DropTable(
                name: "AttendanceEvents");

            migrationBuilder.DropTable(
                name: "AuditLogs");

            migrationBuilder.DropTable(
                name: "AuthTokens");

            migrationBuilder.DropTable(
                name: "CompanyCounters");

            // CompanyUsers goes here, ahead of Companies.
            migrationBuilder.DropTable(
                name: "CompanyUsers");

            migrationBuilder.DropTable(
                name: "Departures");

            migrationBuilder.DropTable(
                name: "Devices");

            // EmployeeAssignments goes ahead of AccessGroups, which it references.
            migrationBuilder.DropTable(
                name: "EmployeeAssignments");

            migrationBuilder.DropTable(
                name: "EmployeeReferencePhotos");

            migrationBuilder.DropTable(
                name: "Holidays");

            // Leaves goes ahead of both Employees and LeaveTypes.
            migrationBuilder.DropTable(
                name: "Leaves");

            migrationBuilder.DropTable(
                name: "LicenseKeys");

            migrationBuilder.DropTable(
                name: "LocalSettings");

            migrationBuilder.DropTable(
                name: "LoginAttempts");

            migrationBuilder.DropTable(
                name: "Notifications");

            migrationBuilder.DropTable(
                name: "OutboundEmails");

            migrationBuilder.DropTable(
                name: "PlatformDocuments");

            migrationBuilder.DropTable(
                name: "PlatformUsers");

            migrationBuilder.DropTable(
                name: "PolicyDocuments");

            migrationBuilder.DropTable(
                name: "SubscriptionEvents");

            migrationBuilder.DropTable(
                name: "SupportMessages");

            migrationBuilder.DropTable(
                name: "SyncQueue");

            // The second group starts here, with tables that only the dropped tables referenced.
            // AttendanceSessions can go now that AttendanceEvents is gone, and it must go before
            // Employees.
            migrationBuilder.DropTable(
                name: "AttendanceSessions");

            // Companies goes ahead of Plans.
            migrationBuilder.DropTable(
                name: "Companies");

            // AccessGroups goes ahead of Departments, Locations and Shifts.
            migrationBuilder.DropTable(
                name: "AccessGroups");

            migrationBuilder.DropTable(
                name: "LeaveTypes");

            // Employees goes after every attendance, leave, departure and correction table and
            // before Departments.
            migrationBuilder.DropTable(
                name: "Employees");

            // Plans can go once Companies is gone.
            migrationBuilder.DropTable(
                name: "Plans");

            migrationBuilder.DropTable(
                name: "Locations");

            migrationBuilder.DropTable(
                name: "Shifts");

            // Departments goes last, because both Employees and AccessGroups referenced it.
            migrationBuilder.DropTable(
                name: "Departments");
        }
    }
}
