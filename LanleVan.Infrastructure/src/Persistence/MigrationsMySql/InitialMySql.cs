/*
 * Builds the whole MySQL schema for MySqlAppDbContext on an empty database, and removes it again.
 * Up first sets the database's default character set. It then creates each table with its primary
 * key and foreign keys, in an order where every referenced table exists before any table that
 * points at it. Last, it adds the secondary and unique indexes. Down drops every table, dependents
 * before the tables they reference. Nullable reference checks are off for the file, so only each
 * column's nullable argument decides whether the database accepts NULL.
 */
#nullable disable

namespace LanleVan.Infrastructure.Persistence.MigrationsMySql
{
    /// <inheritdoc />
    [global::Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(MySqlAppDbContext))]
    [global::Microsoft.EntityFrameworkCore.Migrations.Migration("20260927011424_InitialMySql")]
    public partial class InitialMySql : global::Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(global::Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Sets utf8mb4 as the database default, so any table or column that names no character
            // set of its own inherits it. utf8mb4 stores full Unicode, up to four bytes per
            // character, so a name or note with emoji or other supplementary characters is stored
            // intact. This runs before any table is created, so later tables are built under this
            // default.
            migrationBuilder.AlterDatabase()
                .Annotation("MySql:CharSet", "utf8mb4");

            // Up has only CreateTable and CreateIndex calls, so it needs a database that has none
            // of these tables yet. If a table with the same name already exists, the call fails
            // and Up stops there. Every Guid key in the schema is stored as char(36), the
            // 36-character text form of a Guid (32 hex digits plus 4 hyphens). The
            // ascii_general_ci collation makes upper-case and lower-case hex digits compare equal.
            migrationBuilder.CreateTable(
                name: "ApiKeys",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    CompanyId = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    Name = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Prefix = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    KeyHash = table.Column<string>(type: "varchar(64)", maxLength: 64, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    CreatedByUserId = table.Column<Guid>(type: "char(36)", nullable: true, collation: "ascii_general_ci"),
                    RevokedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    LastUsedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    // No default value or auto-increment is declared for Id, so every insert must
                    // supply the Guid itself. An insert that repeats an existing Id is rejected by
                    // the primary key. The same pattern holds for every table below.
                    table.PrimaryKey("PK_ApiKeys", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // AuditLogs has no foreign keys, so CompanyId, ActorId, ImpersonatorId and EntityId
            // are plain values the database never checks against other tables. Rows here outlive
            // any row they name. CompanyId and the actor columns are nullable, so a row can exist
            // with no company at all. BeforeJson and AfterJson are longtext, so their size is
            // bounded only by the longtext limit, not by a declared length.
            migrationBuilder.CreateTable(
                name: "AuditLogs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    CompanyId = table.Column<Guid>(type: "char(36)", nullable: true, collation: "ascii_general_ci"),
                    ActorType = table.Column<int>(type: "int", nullable: false),
                    ActorId = table.Column<Guid>(type: "char(36)", nullable: true, collation: "ascii_general_ci"),
                    ActorName = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    ImpersonatorId = table.Column<Guid>(type: "char(36)", nullable: true, collation: "ascii_general_ci"),
                    Action = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    EntityType = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    EntityId = table.Column<Guid>(type: "char(36)", nullable: true, collation: "ascii_general_ci"),
                    BeforeJson = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    AfterJson = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    IpAddress = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    // An audit row's only key is its Id. Nothing else on the table is indexed, so
                    // any lookup by company, entity or time scans the table.
                    table.PrimaryKey("PK_AuditLogs", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // TokenHash is varchar(64) rather than longtext so that it can be indexed. MySQL needs
            // a prefix length to index a text column, and a bounded varchar avoids that. Purpose
            // and SubjectType are plain ints with no range check in the database. ExpiresAt is
            // required, while UsedAt stays NULL until something sets it.
            migrationBuilder.CreateTable(
                name: "AuthTokens",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    Purpose = table.Column<int>(type: "int", nullable: false),
                    SubjectType = table.Column<int>(type: "int", nullable: false),
                    SubjectId = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    TokenHash = table.Column<string>(type: "varchar(64)", maxLength: 64, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    ExpiresAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    UsedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    Data = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    // Primary key on Id only. The lookup index on TokenHash is added later in Up,
                    // once all the tables exist.
                    table.PrimaryKey("PK_AuthTokens", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Holds NextEmployeeNumber and Version as plain non-null ints, with no default, so the
            // inserter must supply both. A unique index added later on CompanyId allows at most
            // one row per company. CompanyId has no foreign key, so the database does not check it
            // against Companies.
            migrationBuilder.CreateTable(
                name: "CompanyCounters",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    CompanyId = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    NextEmployeeNumber = table.Column<int>(type: "int", nullable: false),
                    Version = table.Column<int>(type: "int", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    // Primary key on Id. The one-row-per-company rule comes from the unique index
                    // on CompanyId, not from this key.
                    table.PrimaryKey("PK_CompanyCounters", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Departments is created before Employees and AccessGroups because both declare
            // foreign keys to it. Creating those tables first would fail, since MySQL needs the
            // referenced table to exist. DeletedAt is a nullable timestamp. A row with it set is
            // still a row, so the Restrict foreign keys pointing here still count it.
            migrationBuilder.CreateTable(
                name: "Departments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    CompanyId = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    Name = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    DeletedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    // Primary key on Id. This is the column that Employees.DepartmentId and
                    // AccessGroups.DepartmentId point at.
                    table.PrimaryKey("PK_Departments", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Fingerprint is varchar(128), not longtext, because it is part of the unique index on
            // CompanyId and Fingerprint added later. Platform and UserAgent are capped at 50 and
            // 300 characters, so longer input fails on insert or update in strict SQL mode.
            // FirstSeenAt and LastSeenAt are required, while ReviewedAt and ReviewedByName may be
            // NULL. EmployeeId is nullable and has no foreign key.
            migrationBuilder.CreateTable(
                name: "Devices",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    CompanyId = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    Fingerprint = table.Column<string>(type: "varchar(128)", maxLength: 128, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    EmployeeId = table.Column<Guid>(type: "char(36)", nullable: true, collation: "ascii_general_ci"),
                    Platform = table.Column<string>(type: "varchar(50)", maxLength: 50, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    UserAgent = table.Column<string>(type: "varchar(300)", maxLength: 300, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Label = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    IsBlocked = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    Approval = table.Column<int>(type: "int", nullable: false),
                    FirstSeenAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    LastSeenAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    ReviewedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    ReviewedByName = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    // Primary key on Id. The composite unique index added later stops the same
                    // fingerprint from being stored twice within one company.
                    table.PrimaryKey("PK_Devices", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // EmployeeId and CompanyId are both required but carry no foreign key. The database
            // accepts a photo row for an employee Guid that has no Employees row, and deleting an
            // employee is not blocked by photos. StoragePath is a required longtext.
            migrationBuilder.CreateTable(
                name: "EmployeeReferencePhotos",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    CompanyId = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    EmployeeId = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    StoragePath = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    UploadedByUserId = table.Column<Guid>(type: "char(36)", nullable: true, collation: "ascii_general_ci"),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    // Primary key on Id. No other index exists on this table, so finding the
                    // photos for one employee scans it.
                    table.PrimaryKey("PK_EmployeeReferencePhotos", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // FromDate and ToDate use the MySQL date type, mapped from DateOnly, so no time or
            // zone is stored. The table does not require ToDate to fall on or after FromDate. A
            // one-day holiday is stored with both columns set to the same date.
            migrationBuilder.CreateTable(
                name: "Holidays",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    CompanyId = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    Name = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    FromDate = table.Column<DateOnly>(type: "date", nullable: false),
                    ToDate = table.Column<DateOnly>(type: "date", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    // Primary key on Id. Holidays has no company index, so filtering by CompanyId
                    // scans the table.
                    table.PrimaryKey("PK_Holidays", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // LeaveTypes must exist before Leaves, whose LeaveTypeId foreign key points here.
            // IsPaid is a tinyint(1) that holds 0 or 1 for the bool. DeletedAt is nullable, and a
            // row with it set still blocks deletion while any Leaves row references it.
            migrationBuilder.CreateTable(
                name: "LeaveTypes",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    CompanyId = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    Name = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    IsPaid = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    DeletedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    // Primary key on Id. Leaves.LeaveTypeId points at this column.
                    table.PrimaryKey("PK_LeaveTypes", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // A wide, standalone table with no foreign keys or secondary indexes. Key, Fingerprint
            // and PlanCode are required longtext. PlanCode holds text and is not tied to
            // Plans.Code by any constraint. MaxEmployees and GraceDays are required ints. The sync
            // counters LastPushedRows and LastPulledRows are nullable, so NULL can be told apart
            // from zero. MachineName, AppVersion and LastSyncError are capped at 100, 40 and 500
            // characters.
            migrationBuilder.CreateTable(
                name: "LicenseKeys",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    CompanyId = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    Key = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Fingerprint = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    PlanCode = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    MaxEmployees = table.Column<int>(type: "int", nullable: false),
                    ExpiresAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    GraceDays = table.Column<int>(type: "int", nullable: false),
                    Note = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    IssuedByPlatformUserId = table.Column<Guid>(type: "char(36)", nullable: true, collation: "ascii_general_ci"),
                    RevokedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    LastSeenAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    LastSyncAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    MachineName = table.Column<string>(type: "varchar(100)", maxLength: 100, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    AppVersion = table.Column<string>(type: "varchar(40)", maxLength: 40, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    LastPushedRows = table.Column<int>(type: "int", nullable: true),
                    LastPulledRows = table.Column<int>(type: "int", nullable: true),
                    LastSyncError = table.Column<string>(type: "varchar(500)", maxLength: 500, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    // Primary key on Id is the table's only index. Lookups by Key or Fingerprint
                    // scan the table.
                    table.PrimaryKey("PK_LicenseKeys", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Key is varchar(100) so it can carry the unique index added later. Value is a
            // nullable longtext, so a key can be present with no value. LocalSettings has no
            // CompanyId column, so it holds one set of keys for the whole database.
            migrationBuilder.CreateTable(
                name: "LocalSettings",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    Key = table.Column<string>(type: "varchar(100)", maxLength: 100, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Value = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    // Primary key on Id. Key uniqueness comes from IX_LocalSettings_Key, not from
                    // this key.
                    table.PrimaryKey("PK_LocalSettings", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Latitude, Longitude and RadiusMeters are required. Latitude and Longitude are
            // double; RadiusMeters is a whole-metre int. TimeZone is a nullable longtext, unlike
            // Companies.TimeZone, which is required. Locations must exist before AccessGroups,
            // whose LocationId foreign key points here.
            migrationBuilder.CreateTable(
                name: "Locations",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    CompanyId = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    Name = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Address = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Latitude = table.Column<double>(type: "double", nullable: false),
                    Longitude = table.Column<double>(type: "double", nullable: false),
                    RadiusMeters = table.Column<int>(type: "int", nullable: false),
                    TimeZone = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    DeletedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    // Primary key on Id. AccessGroups.LocationId points at this column.
                    table.PrimaryKey("PK_Locations", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Subject (300 characters) and IpAddress (64 characters) are bounded varchar so that
            // each can lead a composite index with CreatedAt. In utf8mb4 a varchar(300) can take
            // up to 1200 bytes of index key. CompanyId is nullable, so an attempt can be recorded
            // before any company is known. Success is stored as tinyint(1).
            migrationBuilder.CreateTable(
                name: "LoginAttempts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    CompanyId = table.Column<Guid>(type: "char(36)", nullable: true, collation: "ascii_general_ci"),
                    Subject = table.Column<string>(type: "varchar(300)", maxLength: 300, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    IpAddress = table.Column<string>(type: "varchar(64)", maxLength: 64, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Success = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    UserAgent = table.Column<string>(type: "varchar(300)", maxLength: 300, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    // Primary key on Id. Time-window lookups go through the two Subject and
                    // IpAddress indexes added later.
                    table.PrimaryKey("PK_LoginAttempts", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // RecipientType is a plain int and RecipientId a required Guid, with no foreign key.
            // The database does not check which table the recipient lives in. EntityType is
            // varchar(50) so it can lead the EntityType and EntityId index. Type, Title and Body
            // are required longtext. HandledAt and HandledBy stay NULL until a row is marked
            // handled.
            migrationBuilder.CreateTable(
                name: "Notifications",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    CompanyId = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    RecipientType = table.Column<int>(type: "int", nullable: false),
                    RecipientId = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    Type = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Title = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Body = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Link = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    EntityType = table.Column<string>(type: "varchar(50)", maxLength: 50, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    EntityId = table.Column<Guid>(type: "char(36)", nullable: true, collation: "ascii_general_ci"),
                    ActivityGroup = table.Column<Guid>(type: "char(36)", nullable: true, collation: "ascii_general_ci"),
                    HandledAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    HandledBy = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    // Primary key on Id. The only secondary index is on EntityType and EntityId,
                    // so lookups by recipient scan the table.
                    table.PrimaryKey("PK_Notifications", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Has no CompanyId, so queued mail is not tied to a company in the schema. To,
            // Subject, BodyHtml and BodyText are all required, so a row needs both an HTML and a
            // text body, though either can be an empty string. SentAt and Error are nullable, so
            // an unsent row has NULL in both.
            migrationBuilder.CreateTable(
                name: "OutboundEmails",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    To = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Subject = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    BodyHtml = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    BodyText = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Language = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    SentAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    Error = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    // Primary key on Id. No index on SentAt exists, so finding unsent rows scans
                    // the table.
                    table.PrimaryKey("PK_OutboundEmails", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Plans must exist before Companies, since Companies.PlanId is a required foreign key
            // to it. PriceMonthlyUsd is decimal(18,2): at most 16 digits before the point and
            // exactly 2 after, so 9.5 is stored as 9.50. Code is varchar(50) so it can carry a
            // unique index. Nothing in the table limits IsDefaultTrial to a single row.
            migrationBuilder.CreateTable(
                name: "Plans",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    Code = table.Column<string>(type: "varchar(50)", maxLength: 50, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Name = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    MaxEmployees = table.Column<int>(type: "int", nullable: false),
                    MaxLocations = table.Column<int>(type: "int", nullable: false),
                    PhotoRetentionDays = table.Column<int>(type: "int", nullable: false),
                    PriceMonthlyUsd = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    IsActive = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    IsDefaultTrial = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    // Primary key on Id. Companies.PlanId points at this column, and with
                    // Restrict, a plan still in use by any company cannot be deleted.
                    table.PrimaryKey("PK_Plans", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Key (100 characters) and Language (10 characters) are bounded so that together they
            // can form the unique index added later. Text is a required longtext. The table has no
            // CompanyId, so each Key and Language pair exists once for the whole platform.
            migrationBuilder.CreateTable(
                name: "PlatformDocuments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    Key = table.Column<string>(type: "varchar(100)", maxLength: 100, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Language = table.Column<string>(type: "varchar(10)", maxLength: 10, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Text = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    UpdatedByName = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    // Primary key on Id. The one-text-per-key-and-language rule comes from
                    // IX_PlatformDocuments_Key_Language.
                    table.PrimaryKey("PK_PlatformDocuments", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Email is varchar(200) so it can carry a unique index. At four bytes per utf8mb4
            // character, that is up to 800 bytes of key. PasswordHash and SecurityStamp are
            // required, so a row cannot be inserted without them. TwoFactorEnabled is a required
            // flag, while TwoFactorSecret and the recovery columns are nullable. The table has no
            // CompanyId.
            migrationBuilder.CreateTable(
                name: "PlatformUsers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    Email = table.Column<string>(type: "varchar(200)", maxLength: 200, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    FullName = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Role = table.Column<int>(type: "int", nullable: false),
                    PasswordHash = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    IsActive = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    IsPrimary = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    SecurityStamp = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Language = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    LastLoginAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    TwoFactorEnabled = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    TwoFactorSecret = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    TwoFactorRecoveryCodes = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    RecoveryEmail = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    RecoveryPhone = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    PhoneVerifiedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    // Primary key on Id. Email uniqueness across all platform users comes from
                    // IX_PlatformUsers_Email.
                    table.PrimaryKey("PK_PlatformUsers", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // CompanyId is required but has no foreign key. Text is a required longtext. Several
            // rows can share a CompanyId, because no unique index covers that column.
            // Companies.PolicyDocumentId and Employees.AcceptedPolicyDocumentId hold Guids of rows
            // here, but neither is declared as a foreign key.
            migrationBuilder.CreateTable(
                name: "PolicyDocuments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    CompanyId = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    Text = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    PublishedByName = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    // Primary key on Id. No other index exists, so listing a company's documents
                    // scans the table.
                    table.PrimaryKey("PK_PolicyDocuments", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // StartTime and EndTime are time(6), mapped from TimeOnly, with microsecond precision
            // and no date. The table accepts an EndTime earlier than StartTime; for example, 22:00
            // to 06:00 is stored as given. The window, grace, session and flex values are required
            // ints with no range check, so a negative minute count is accepted. Shifts must exist
            // before AccessGroups.
            migrationBuilder.CreateTable(
                name: "Shifts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    CompanyId = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    Name = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    StartTime = table.Column<TimeOnly>(type: "time(6)", nullable: false),
                    EndTime = table.Column<TimeOnly>(type: "time(6)", nullable: false),
                    ClockInWindowBeforeMinutes = table.Column<int>(type: "int", nullable: false),
                    ClockInWindowAfterMinutes = table.Column<int>(type: "int", nullable: false),
                    LateGraceMinutes = table.Column<int>(type: "int", nullable: false),
                    MaxSessionHours = table.Column<int>(type: "int", nullable: false),
                    DeductBreaks = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    IsFlexible = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    FlexRequiredMinutes = table.Column<int>(type: "int", nullable: false),
                    DeletedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    // Primary key on Id. AccessGroups.ShiftId points at this column.
                    // AttendanceSessions.ShiftId holds Shift Guids too, but without a foreign key.
                    table.PrimaryKey("PK_Shifts", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Type is a plain int. PlanId is nullable and has no foreign key, so an event can name
            // a plan Guid that no longer exists in Plans. Amount is a nullable decimal(18,2), so
            // NULL (no amount) can be told apart from 0.00. PeriodStart and PeriodEnd are both
            // nullable.
            migrationBuilder.CreateTable(
                name: "SubscriptionEvents",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    CompanyId = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    Type = table.Column<int>(type: "int", nullable: false),
                    PlanId = table.Column<Guid>(type: "char(36)", nullable: true, collation: "ascii_general_ci"),
                    PeriodStart = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    PeriodEnd = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    Amount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: true),
                    Note = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    CreatedByPlatformUserId = table.Column<Guid>(type: "char(36)", nullable: true, collation: "ascii_general_ci"),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    // Primary key on Id. No index on CompanyId exists, so a company's events are
                    // found by scanning.
                    table.PrimaryKey("PK_SubscriptionEvents", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // CompanyName and CompanyCode are stored as text next to CompanyId. Later changes to
            // the company row do not change them, since no foreign key or join ties them together.
            // Sender, Subject and Body fields are required, except SenderUserId.
            migrationBuilder.CreateTable(
                name: "SupportMessages",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    CompanyId = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    CompanyName = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    CompanyCode = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    SenderUserId = table.Column<Guid>(type: "char(36)", nullable: true, collation: "ascii_general_ci"),
                    SenderName = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    SenderEmail = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Subject = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Body = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    // Primary key on Id. The table has no other index.
                    table.PrimaryKey("PK_SupportMessages", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Holds only CompanyId, a nullable DeliveredAt and the two timestamps. A row with
            // DeliveredAt NULL is not yet marked delivered. CompanyId has no foreign key or index.
            migrationBuilder.CreateTable(
                name: "SyncQueue",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    CompanyId = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    DeliveredAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    // Primary key on Id. Scanning for rows with DeliveredAt NULL reads the whole
                    // table, since DeliveredAt has no index.
                    table.PrimaryKey("PK_SyncQueue", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Created after Departments because of its DepartmentId foreign key, and before the
            // attendance, departure and leave tables, whose EmployeeId foreign keys point here.
            // EmployeeNumber is a required int that is unique per company through a later index.
            // PasswordHash, SecurityStamp and MustChangePassword are required. The personal detail
            // columns are nullable longtext. JoinedOn and BirthDate are dates, and
            // WeeklyOffDaysOverride is a nullable int, so NULL can be told apart from 0.
            migrationBuilder.CreateTable(
                name: "Employees",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    CompanyId = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    EmployeeNumber = table.Column<int>(type: "int", nullable: false),
                    FullName = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Email = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Phone = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    JobTitle = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    DepartmentId = table.Column<Guid>(type: "char(36)", nullable: true, collation: "ascii_general_ci"),
                    Role = table.Column<int>(type: "int", nullable: false),
                    Status = table.Column<int>(type: "int", nullable: false),
                    JoinedOn = table.Column<DateOnly>(type: "date", nullable: true),
                    WeeklyOffDaysOverride = table.Column<int>(type: "int", nullable: true),
                    NationalId = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    BirthDate = table.Column<DateOnly>(type: "date", nullable: true),
                    Gender = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Nationality = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Address = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    EmergencyContactName = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    EmergencyContactPhone = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Notes = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    PasswordHash = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    MustChangePassword = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    SecurityStamp = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    LastLoginAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    TwoFactorEnabled = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    TwoFactorSecret = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    TwoFactorRecoveryCodes = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    PrivacyConsentAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    AcceptedPolicyDocumentId = table.Column<Guid>(type: "char(36)", nullable: true, collation: "ascii_general_ci"),
                    PolicyAcceptedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    // Primary key on Id. Five later tables reference it, so the Employees row must
                    // be in place before any of their rows are inserted.
                    table.PrimaryKey("PK_Employees", x => x.Id);
                    // DepartmentId is nullable, so an employee with NULL needs no department, and
                    // the foreign key is checked only when a value is set. Restrict makes MySQL
                    // refuse to delete a Departments row while any employee still points at it.
                    // For example, deleting a department with three employees fails until those
                    // three rows are moved or cleared.
                    table.ForeignKey(
                        name: "FK_Employees_Departments_DepartmentId",
                        column: x => x.DepartmentId,
                        principalTable: "Departments",
                        principalColumn: "Id",
                        onDelete: global::Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Restrict);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Companies is created after Plans because PlanId is a required foreign key, and
            // before CompanyUsers, whose CompanyId foreign key points here. Code is varchar(50)
            // for its unique index. TimeZone is a required varchar(100). TrialEndsAt is required,
            // while SubscriptionEndsAt is nullable. PrimaryUserId and PolicyDocumentId are Guids
            // with no foreign key. The clock-in rule flags and MaxGpsAccuracyMeters are required,
            // so an insert must give each a value.
            migrationBuilder.CreateTable(
                name: "Companies",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    Name = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Code = table.Column<string>(type: "varchar(50)", maxLength: 50, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    TimeZone = table.Column<string>(type: "varchar(100)", maxLength: 100, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    PlanId = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    Status = table.Column<int>(type: "int", nullable: false),
                    TrialEndsAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    SubscriptionEndsAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    GracePeriodDays = table.Column<int>(type: "int", nullable: false),
                    PrimaryUserId = table.Column<Guid>(type: "char(36)", nullable: true, collation: "ascii_general_ci"),
                    LogoPath = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    SetupCompleted = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    EmailNotifications = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    PolicyDocumentId = table.Column<Guid>(type: "char(36)", nullable: true, collation: "ascii_general_ci"),
                    GeofenceMode = table.Column<int>(type: "int", nullable: false),
                    WeeklyOffDays = table.Column<int>(type: "int", nullable: false),
                    RequirePhotoOnClockIn = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    RequirePhotoOnClockOut = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    AllowClockInWithoutAssignment = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    AllowClockInOutsideShiftWindow = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    MaxGpsAccuracyMeters = table.Column<int>(type: "int", nullable: false),
                    DeviceBindingEnabled = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    DeletedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    // Primary key on Id. CompanyUsers is the only table whose CompanyId is
                    // enforced against this column. Every other CompanyId column in the schema is
                    // an unchecked Guid.
                    table.PrimaryKey("PK_Companies", x => x.Id);
                    // PlanId is non-nullable, so every company must point at an existing plan when
                    // inserted. Restrict blocks deleting a plan while any company uses it,
                    // including companies with DeletedAt set, since those rows still exist.
                    table.ForeignKey(
                        name: "FK_Companies_Plans_PlanId",
                        column: x => x.PlanId,
                        principalTable: "Plans",
                        principalColumn: "Id",
                        onDelete: global::Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Restrict);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // AccessGroups ties a shift and a location together, with an optional department. It
            // is created after Departments, Locations and Shifts so that its three foreign keys
            // can reference existing tables, and before EmployeeAssignments, which points at it.
            // ShiftId and LocationId are required, while DepartmentId may be NULL.
            migrationBuilder.CreateTable(
                name: "AccessGroups",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    CompanyId = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    Name = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    ShiftId = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    LocationId = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    DepartmentId = table.Column<Guid>(type: "char(36)", nullable: true, collation: "ascii_general_ci"),
                    DeletedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    // Primary key on Id. EmployeeAssignments.AccessGroupId points here, so an
                    // access group with assignments cannot be deleted.
                    table.PrimaryKey("PK_AccessGroups", x => x.Id);
                    // Nullable DepartmentId: a group with NULL is not checked against Departments.
                    // With a value set, that department cannot be deleted while the group exists.
                    table.ForeignKey(
                        name: "FK_AccessGroups_Departments_DepartmentId",
                        column: x => x.DepartmentId,
                        principalTable: "Departments",
                        principalColumn: "Id",
                        onDelete: global::Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Restrict);
                    // LocationId is required, so every access group must name an existing location
                    // on insert, and that location then cannot be deleted.
                    table.ForeignKey(
                        name: "FK_AccessGroups_Locations_LocationId",
                        column: x => x.LocationId,
                        principalTable: "Locations",
                        principalColumn: "Id",
                        onDelete: global::Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Restrict);
                    // ShiftId is required and restricted in the same way: a shift in use by any
                    // access group, including ones with DeletedAt set, cannot be deleted.
                    table.ForeignKey(
                        name: "FK_AccessGroups_Shifts_ShiftId",
                        column: x => x.ShiftId,
                        principalTable: "Shifts",
                        principalColumn: "Id",
                        onDelete: global::Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Restrict);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Created after Employees for its EmployeeId foreign key. RequestedClockInAt and
            // RequestedClockOutAt are both nullable, so a request may ask to change only one side.
            // Status and ReviewedByActor are plain ints. The review columns stay NULL until a
            // review writes them. OverriddenFrom is a nullable longtext.
            migrationBuilder.CreateTable(
                name: "AttendanceCorrectionRequests",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    CompanyId = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    EmployeeId = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    BusinessDate = table.Column<DateOnly>(type: "date", nullable: false),
                    RequestedClockInAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    RequestedClockOutAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    Reason = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Status = table.Column<int>(type: "int", nullable: false),
                    ReviewedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    ReviewedByUserId = table.Column<Guid>(type: "char(36)", nullable: true, collation: "ascii_general_ci"),
                    ReviewedByName = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    ReviewedByActor = table.Column<int>(type: "int", nullable: true),
                    ReviewNote = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    OverriddenFrom = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    // Primary key on Id. Lookups by employee use
                    // IX_AttendanceCorrectionRequests_EmployeeId, added later.
                    table.PrimaryKey("PK_AttendanceCorrectionRequests", x => x.Id);
                    // EmployeeId is required and restricted, so an employee with any correction
                    // request cannot be deleted. Deleting such an employee first needs these rows
                    // removed.
                    table.ForeignKey(
                        name: "FK_AttendanceCorrectionRequests_Employees_EmployeeId",
                        column: x => x.EmployeeId,
                        principalTable: "Employees",
                        principalColumn: "Id",
                        onDelete: global::Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Restrict);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Holds one summary row per employee per BusinessDate; the unique index added later
            // enforces this. The minute counts are required ints with no range check. LeaveId is a
            // nullable Guid with no foreign key to Leaves. IsFinalized and the Has* flags are
            // stored as tinyint(1).
            migrationBuilder.CreateTable(
                name: "AttendanceDays",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    CompanyId = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    EmployeeId = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    BusinessDate = table.Column<DateOnly>(type: "date", nullable: false),
                    Status = table.Column<int>(type: "int", nullable: false),
                    LeaveId = table.Column<Guid>(type: "char(36)", nullable: true, collation: "ascii_general_ci"),
                    FirstClockInAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    LastClockOutAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    ScheduledMinutes = table.Column<int>(type: "int", nullable: false),
                    WorkedMinutes = table.Column<int>(type: "int", nullable: false),
                    BreakMinutes = table.Column<int>(type: "int", nullable: false),
                    LateMinutes = table.Column<int>(type: "int", nullable: false),
                    EarlyLeaveMinutes = table.Column<int>(type: "int", nullable: false),
                    HasGeofenceViolation = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    HasManualEdit = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    HasOfflineEvent = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    DeviceLabel = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    IsFinalized = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    // Primary key on Id. Uniqueness per employee and date comes from
                    // IX_AttendanceDays_EmployeeId_BusinessDate, not from this key.
                    table.PrimaryKey("PK_AttendanceDays", x => x.Id);
                    // Required and restricted: an employee with attendance day rows cannot be
                    // deleted while they remain.
                    table.ForeignKey(
                        name: "FK_AttendanceDays_Employees_EmployeeId",
                        column: x => x.EmployeeId,
                        principalTable: "Employees",
                        principalColumn: "Id",
                        onDelete: global::Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Restrict);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // A session stores its own copy of shift and location values: name, start, end,
            // coordinates, radius and time zone. ShiftId, LocationId and AssignmentId have no
            // foreign keys, so later edits or deletes in Shifts or Locations do not touch these
            // columns. ClockInAt is required, while ClockOutAt and BreakStartedAt are nullable.
            // OpenSessionKey is varchar(64) so it can carry a unique index. AttendanceSessions
            // must exist before AttendanceEvents.
            migrationBuilder.CreateTable(
                name: "AttendanceSessions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    CompanyId = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    EmployeeId = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    BusinessDate = table.Column<DateOnly>(type: "date", nullable: false),
                    AssignmentId = table.Column<Guid>(type: "char(36)", nullable: true, collation: "ascii_general_ci"),
                    ShiftId = table.Column<Guid>(type: "char(36)", nullable: true, collation: "ascii_general_ci"),
                    ShiftName = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    ShiftStart = table.Column<TimeOnly>(type: "time(6)", nullable: true),
                    ShiftEnd = table.Column<TimeOnly>(type: "time(6)", nullable: true),
                    IsFlexible = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    LateGraceMinutes = table.Column<int>(type: "int", nullable: false),
                    MaxSessionHours = table.Column<int>(type: "int", nullable: false),
                    DeductBreaks = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    TimeZone = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    LocationId = table.Column<Guid>(type: "char(36)", nullable: true, collation: "ascii_general_ci"),
                    LocationName = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    LocationLatitude = table.Column<double>(type: "double", nullable: true),
                    LocationLongitude = table.Column<double>(type: "double", nullable: true),
                    LocationRadiusMeters = table.Column<int>(type: "int", nullable: true),
                    ScheduledStartUtc = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    ScheduledEndUtc = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    ClockInAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    ClockOutAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    BreakStartedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    Status = table.Column<int>(type: "int", nullable: false),
                    OpenSessionKey = table.Column<string>(type: "varchar(64)", maxLength: 64, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    BreakMinutes = table.Column<int>(type: "int", nullable: false),
                    WorkedMinutes = table.Column<int>(type: "int", nullable: false),
                    LateMinutes = table.Column<int>(type: "int", nullable: false),
                    EarlyLeaveMinutes = table.Column<int>(type: "int", nullable: false),
                    HasManualEdit = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    HasGeofenceViolation = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    OutsideShiftWindow = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    HasOfflineEvent = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    DeviceLabel = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    // Primary key on Id. AttendanceEvents.SessionId points here, so a session that
                    // has events cannot be deleted.
                    table.PrimaryKey("PK_AttendanceSessions", x => x.Id);
                    // Required and restricted: an employee who has any session row cannot be
                    // deleted.
                    table.ForeignKey(
                        name: "FK_AttendanceSessions_Employees_EmployeeId",
                        column: x => x.EmployeeId,
                        principalTable: "Employees",
                        principalColumn: "Id",
                        onDelete: global::Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Restrict);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Stores each departure both as a local Date with FromTime and ToTime, and as FromUtc
            // and ToUtc instants. All six are required, so the inserter must give both forms. The
            // table does not check that the two forms agree. RequestedByEmployeeId and the review
            // fields are nullable, with no foreign keys.
            migrationBuilder.CreateTable(
                name: "Departures",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    CompanyId = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    EmployeeId = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    Date = table.Column<DateOnly>(type: "date", nullable: false),
                    FromTime = table.Column<TimeOnly>(type: "time(6)", nullable: false),
                    ToTime = table.Column<TimeOnly>(type: "time(6)", nullable: false),
                    FromUtc = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    ToUtc = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    Reason = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Status = table.Column<int>(type: "int", nullable: false),
                    RequestedByEmployeeId = table.Column<Guid>(type: "char(36)", nullable: true, collation: "ascii_general_ci"),
                    ReviewedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    ReviewedByUserId = table.Column<Guid>(type: "char(36)", nullable: true, collation: "ascii_general_ci"),
                    ReviewedByName = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    ReviewedByActor = table.Column<int>(type: "int", nullable: true),
                    ReviewNote = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    // Primary key on Id. Lookups by employee go through IX_Departures_EmployeeId.
                    table.PrimaryKey("PK_Departures", x => x.Id);
                    // Required and restricted to Employees: departure rows block deleting the
                    // employee they name.
                    table.ForeignKey(
                        name: "FK_Departures_Employees_EmployeeId",
                        column: x => x.EmployeeId,
                        principalTable: "Employees",
                        principalColumn: "Id",
                        onDelete: global::Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Restrict);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Created after both Employees and LeaveTypes because it holds required foreign keys
            // to each. FromDate and ToDate are dates, with no check that ToDate is not before
            // FromDate. RequestedByEmployeeId and ReviewedByUserId are nullable Guids with no
            // foreign keys.
            migrationBuilder.CreateTable(
                name: "Leaves",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    CompanyId = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    EmployeeId = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    LeaveTypeId = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    FromDate = table.Column<DateOnly>(type: "date", nullable: false),
                    ToDate = table.Column<DateOnly>(type: "date", nullable: false),
                    Status = table.Column<int>(type: "int", nullable: false),
                    Note = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    RequestedByEmployeeId = table.Column<Guid>(type: "char(36)", nullable: true, collation: "ascii_general_ci"),
                    ReviewedByUserId = table.Column<Guid>(type: "char(36)", nullable: true, collation: "ascii_general_ci"),
                    ReviewedByName = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    ReviewedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    ReviewNote = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    // Primary key on Id. AttendanceDays.LeaveId holds Guids of rows here, but
                    // without a foreign key, so deleting a leave is not blocked by it.
                    table.PrimaryKey("PK_Leaves", x => x.Id);
                    // Required and restricted: an employee with leave rows cannot be deleted.
                    table.ForeignKey(
                        name: "FK_Leaves_Employees_EmployeeId",
                        column: x => x.EmployeeId,
                        principalTable: "Employees",
                        principalColumn: "Id",
                        onDelete: global::Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Restrict);
                    // Required and restricted: a leave type used by any leave cannot be deleted,
                    // even when its DeletedAt is set.
                    table.ForeignKey(
                        name: "FK_Leaves_LeaveTypes_LeaveTypeId",
                        column: x => x.LeaveTypeId,
                        principalTable: "LeaveTypes",
                        principalColumn: "Id",
                        onDelete: global::Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Restrict);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Created after Companies for its CompanyId foreign key. Email is varchar(200) with a
            // unique index over the whole table, not per company, so one address can belong to
            // only one company user. PasswordHash, SecurityStamp, IsActive and MustChangePassword
            // are required. EmailVerifiedAt, PhoneVerifiedAt and DeletedAt are nullable
            // timestamps.
            migrationBuilder.CreateTable(
                name: "CompanyUsers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    CompanyId = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    Email = table.Column<string>(type: "varchar(200)", maxLength: 200, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    FullName = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Role = table.Column<int>(type: "int", nullable: false),
                    PasswordHash = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    IsActive = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    MustChangePassword = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    EmailVerifiedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    SecurityStamp = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Language = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    LastLoginAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    TwoFactorEnabled = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    TwoFactorSecret = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    TwoFactorRecoveryCodes = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    RecoveryEmail = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    RecoveryPhone = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    PhoneVerifiedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    // Primary key on Id. The table's unique login column is Email, through
                    // IX_CompanyUsers_Email.
                    table.PrimaryKey("PK_CompanyUsers", x => x.Id);
                    // The only CompanyId in the schema backed by a foreign key. An insert with a
                    // CompanyId that matches no company is rejected, and a company cannot be
                    // deleted while any of its users remain.
                    table.ForeignKey(
                        name: "FK_CompanyUsers_Companies_CompanyId",
                        column: x => x.CompanyId,
                        principalTable: "Companies",
                        principalColumn: "Id",
                        onDelete: global::Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Restrict);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Created after AccessGroups for its foreign key. EffectiveFrom is a required date,
            // while EffectiveTo is nullable, so a row with NULL has no end date. EmployeeId is
            // required but has no foreign key to Employees. The table does not stop two
            // assignments for one employee from covering the same dates.
            migrationBuilder.CreateTable(
                name: "EmployeeAssignments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    CompanyId = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    EmployeeId = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    AccessGroupId = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    EffectiveFrom = table.Column<DateOnly>(type: "date", nullable: false),
                    EffectiveTo = table.Column<DateOnly>(type: "date", nullable: true),
                    CreatedByUserId = table.Column<Guid>(type: "char(36)", nullable: true, collation: "ascii_general_ci"),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    // Primary key on Id. AttendanceSessions.AssignmentId holds Guids of rows here
                    // without a foreign key.
                    table.PrimaryKey("PK_EmployeeAssignments", x => x.Id);
                    // AccessGroupId is required and restricted, so an access group cannot be
                    // deleted while any assignment points at it.
                    table.ForeignKey(
                        name: "FK_EmployeeAssignments_AccessGroups_AccessGroupId",
                        column: x => x.AccessGroupId,
                        principalTable: "AccessGroups",
                        principalColumn: "Id",
                        onDelete: global::Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Restrict);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Created last because it points at AttendanceSessions, which itself needs Employees.
            // ServerTime is required, while DeviceTime may be NULL. The coordinate, accuracy and
            // distance columns are nullable doubles, so an event without location data stores NULL
            // there rather than 0. IdempotencyKey is varchar(100) so it can be indexed with
            // EmployeeId. EmployeeId has no foreign key here; the only enforced link is SessionId.
            migrationBuilder.CreateTable(
                name: "AttendanceEvents",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    CompanyId = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    SessionId = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    EmployeeId = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    Type = table.Column<int>(type: "int", nullable: false),
                    ServerTime = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    DeviceTime = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    Offline = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    Latitude = table.Column<double>(type: "double", nullable: true),
                    Longitude = table.Column<double>(type: "double", nullable: true),
                    AccuracyMeters = table.Column<double>(type: "double", nullable: true),
                    DistanceMeters = table.Column<double>(type: "double", nullable: true),
                    GeofenceResult = table.Column<int>(type: "int", nullable: false),
                    Source = table.Column<int>(type: "int", nullable: false),
                    PhotoPath = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    DeviceFingerprint = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    DevicePlatform = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    UserAgent = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    IpAddress = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    IdempotencyKey = table.Column<string>(type: "varchar(100)", maxLength: 100, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    CreatedByUserId = table.Column<Guid>(type: "char(36)", nullable: true, collation: "ascii_general_ci"),
                    Reason = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    // Primary key on Id. Events are found by session through
                    // IX_AttendanceEvents_SessionId, and by employee and idempotency key through a
                    // composite index.
                    table.PrimaryKey("PK_AttendanceEvents", x => x.Id);
                    // SessionId is required and restricted: a session cannot be deleted while any
                    // of its events remain, so events must go first.
                    table.ForeignKey(
                        name: "FK_AttendanceEvents_AttendanceSessions_SessionId",
                        column: x => x.SessionId,
                        principalTable: "AttendanceSessions",
                        principalColumn: "Id",
                        onDelete: global::Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Restrict);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Indexes run after every table exists. MySQL needs an index on each foreign key
            // column and would add one on its own if none were present. Naming them here gives
            // them stable names that Down and later migrations can rely on. This one serves the
            // DepartmentId foreign key and speeds up finding a department's groups.
            migrationBuilder.CreateIndex(
                name: "IX_AccessGroups_DepartmentId",
                table: "AccessGroups",
                column: "DepartmentId");

            // Backs the LocationId foreign key. MySQL uses it on each delete from Locations to
            // check for referencing groups.
            migrationBuilder.CreateIndex(
                name: "IX_AccessGroups_LocationId",
                table: "AccessGroups",
                column: "LocationId");

            // Backs the ShiftId foreign key in the same way, so the Restrict check on deleting a
            // shift can seek instead of scanning.
            migrationBuilder.CreateIndex(
                name: "IX_AccessGroups_ShiftId",
                table: "AccessGroups",
                column: "ShiftId");

            // Unique over the whole table: two API keys with the same 64-character hash cannot
            // both be stored. The second insert fails with a duplicate-key error. This index also
            // serves lookups by hash.
            migrationBuilder.CreateIndex(
                name: "IX_ApiKeys_KeyHash",
                table: "ApiKeys",
                column: "KeyHash",
                unique: true);

            // Backs the EmployeeId foreign key and lists one employee's correction requests
            // without a scan.
            migrationBuilder.CreateIndex(
                name: "IX_AttendanceCorrectionRequests_EmployeeId",
                table: "AttendanceCorrectionRequests",
                column: "EmployeeId");

            // Unique on the pair: employee E can have one row for a given date and one for the
            // next date, but a second row for the same date is rejected. The leading EmployeeId
            // also serves the foreign key.
            migrationBuilder.CreateIndex(
                name: "IX_AttendanceDays_EmployeeId_BusinessDate",
                table: "AttendanceDays",
                columns: new[] { "EmployeeId", "BusinessDate" },
                unique: true);

            // Not unique. It speeds up finding an employee's event by key, but MySQL accepts two
            // rows with the same EmployeeId and IdempotencyKey. Rows with a NULL key are also
            // indexed and never conflict.
            migrationBuilder.CreateIndex(
                name: "IX_AttendanceEvents_EmployeeId_IdempotencyKey",
                table: "AttendanceEvents",
                columns: new[] { "EmployeeId", "IdempotencyKey" });

            // Backs the SessionId foreign key and gives an ordered seek to all events of one
            // session.
            migrationBuilder.CreateIndex(
                name: "IX_AttendanceEvents_SessionId",
                table: "AttendanceEvents",
                column: "SessionId");

            // Not unique, unlike the AttendanceDays pair: one employee may have several sessions
            // on the same BusinessDate. With EmployeeId leading, it also serves the EmployeeId
            // foreign key.
            migrationBuilder.CreateIndex(
                name: "IX_AttendanceSessions_EmployeeId_BusinessDate",
                table: "AttendanceSessions",
                columns: new[] { "EmployeeId", "BusinessDate" });

            // Unique, but the column is nullable. MySQL lets any number of rows hold NULL under a
            // unique index, so many sessions may have a NULL key. Two rows with the same non-null
            // key are rejected: a second insert with a key already present fails until the first
            // row's key is set to NULL.
            migrationBuilder.CreateIndex(
                name: "IX_AttendanceSessions_OpenSessionKey",
                table: "AttendanceSessions",
                column: "OpenSessionKey",
                unique: true);

            // Not unique, unlike the ApiKeys hash: two token rows with the same TokenHash are both
            // accepted. The index only turns lookups by hash into seeks.
            migrationBuilder.CreateIndex(
                name: "IX_AuthTokens_TokenHash",
                table: "AuthTokens",
                column: "TokenHash");

            // Unique over all companies, including ones with DeletedAt set. A code stays taken as
            // long as its row exists.
            migrationBuilder.CreateIndex(
                name: "IX_Companies_Code",
                table: "Companies",
                column: "Code",
                unique: true);

            // Backs the PlanId foreign key, so the Restrict check on deleting a plan and listing a
            // plan's companies both use a seek.
            migrationBuilder.CreateIndex(
                name: "IX_Companies_PlanId",
                table: "Companies",
                column: "PlanId");

            // Unique, so a second counter row for the same company is rejected. Each company has
            // at most one NextEmployeeNumber row.
            migrationBuilder.CreateIndex(
                name: "IX_CompanyCounters_CompanyId",
                table: "CompanyCounters",
                column: "CompanyId",
                unique: true);

            // Backs the CompanyId foreign key to Companies and lists one company's users with a
            // seek.
            migrationBuilder.CreateIndex(
                name: "IX_CompanyUsers_CompanyId",
                table: "CompanyUsers",
                column: "CompanyId");

            // Unique across all companies, including rows with DeletedAt set. The ascii columns
            // aside, utf8mb4 text compares under the table's default collation, so whether two
            // emails that differ only in letter case collide depends on that collation.
            migrationBuilder.CreateIndex(
                name: "IX_CompanyUsers_Email",
                table: "CompanyUsers",
                column: "Email",
                unique: true);

            // Backs the Departures EmployeeId foreign key.
            migrationBuilder.CreateIndex(
                name: "IX_Departures_EmployeeId",
                table: "Departures",
                column: "EmployeeId");

            // Unique on the pair: fingerprint F may appear once in company A and once in company
            // B. A second F in company A is rejected.
            migrationBuilder.CreateIndex(
                name: "IX_Devices_CompanyId_Fingerprint",
                table: "Devices",
                columns: new[] { "CompanyId", "Fingerprint" },
                unique: true);

            // Backs the AccessGroupId foreign key and lists the assignments of one group.
            migrationBuilder.CreateIndex(
                name: "IX_EmployeeAssignments_AccessGroupId",
                table: "EmployeeAssignments",
                column: "AccessGroupId");

            // Unique on the pair: number 7 may exist in company A and company B, but a second 7 in
            // A is rejected. This holds even for rows with DeletedAt set.
            migrationBuilder.CreateIndex(
                name: "IX_Employees_CompanyId_EmployeeNumber",
                table: "Employees",
                columns: new[] { "CompanyId", "EmployeeNumber" },
                unique: true);

            // Backs the nullable DepartmentId foreign key. Rows with NULL are indexed too and
            // simply match no department.
            migrationBuilder.CreateIndex(
                name: "IX_Employees_DepartmentId",
                table: "Employees",
                column: "DepartmentId");

            // Backs the Leaves EmployeeId foreign key.
            migrationBuilder.CreateIndex(
                name: "IX_Leaves_EmployeeId",
                table: "Leaves",
                column: "EmployeeId");

            // Backs the LeaveTypeId foreign key, so deleting a leave type checks for referencing
            // leaves with a seek.
            migrationBuilder.CreateIndex(
                name: "IX_Leaves_LeaveTypeId",
                table: "Leaves",
                column: "LeaveTypeId");

            // Unique, so each setting key exists once. Writing a key that is already present must
            // update the existing row, since a second insert fails.
            migrationBuilder.CreateIndex(
                name: "IX_LocalSettings_Key",
                table: "LocalSettings",
                column: "Key",
                unique: true);

            // CreatedAt comes second so that a query for one address over a time range, such as
            // the last 15 minutes, can seek within that address. A query on CreatedAt alone cannot
            // use this index, because it is not the leftmost column.
            migrationBuilder.CreateIndex(
                name: "IX_LoginAttempts_IpAddress_CreatedAt",
                table: "LoginAttempts",
                columns: new[] { "IpAddress", "CreatedAt" });

            // Same layout as the IpAddress index, keyed on Subject. Counting attempts for one
            // subject since a cutoff becomes a range read.
            migrationBuilder.CreateIndex(
                name: "IX_LoginAttempts_Subject_CreatedAt",
                table: "LoginAttempts",
                columns: new[] { "Subject", "CreatedAt" });

            // Composite with EntityType first: it serves lookups by type and id, or by type alone,
            // but not by EntityId alone.
            migrationBuilder.CreateIndex(
                name: "IX_Notifications_EntityType_EntityId",
                table: "Notifications",
                columns: new[] { "EntityType", "EntityId" });

            // Unique plan code. An insert that repeats an existing code is rejected.
            migrationBuilder.CreateIndex(
                name: "IX_Plans_Code",
                table: "Plans",
                column: "Code",
                unique: true);

            // Unique on the pair: key K can have one row per language, for example one for each
            // language value. A second row for the same key and language fails.
            migrationBuilder.CreateIndex(
                name: "IX_PlatformDocuments_Key_Language",
                table: "PlatformDocuments",
                columns: new[] { "Key", "Language" },
                unique: true);

            // Unique platform user email across the table. It also serves lookups by email.
            migrationBuilder.CreateIndex(
                name: "IX_PlatformUsers_Email",
                table: "PlatformUsers",
                column: "Email",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(global::Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Down undoes Up by dropping every table, which also removes that table's indexes,
            // foreign keys and all stored rows. Dropping a table fails while another table still
            // has a foreign key pointing at it. So tables that are only referencing, or
            // unreferenced, come first, and the referenced tables come last.
            migrationBuilder.DropTable(
                name: "ApiKeys");

            // Dropped before Employees, since its foreign key to Employees would otherwise block
            // that drop.
            migrationBuilder.DropTable(
                name: "AttendanceCorrectionRequests");

            // Removed ahead of Employees for the same reason: its EmployeeId foreign key would
            // block dropping Employees.
            migrationBuilder.DropTable(
                name: "AttendanceDays");

            // Must go before AttendanceSessions, which its SessionId foreign key references.
            migrationBuilder.DropTable(
                name: "AttendanceEvents");

            // AuditLogs has no foreign keys in either direction, so its place in the order does
            // not matter.
            migrationBuilder.DropTable(
                name: "AuditLogs");

            migrationBuilder.DropTable(
                name: "AuthTokens");

            migrationBuilder.DropTable(
                name: "CompanyCounters");

            // Must go before Companies, because its CompanyId foreign key references that table.
            migrationBuilder.DropTable(
                name: "CompanyUsers");

            // Dropped ahead of Employees because of its EmployeeId foreign key.
            migrationBuilder.DropTable(
                name: "Departures");

            migrationBuilder.DropTable(
                name: "Devices");

            // Must go before AccessGroups, which its AccessGroupId foreign key references.
            migrationBuilder.DropTable(
                name: "EmployeeAssignments");

            migrationBuilder.DropTable(
                name: "EmployeeReferencePhotos");

            migrationBuilder.DropTable(
                name: "Holidays");

            // Dropped before both Employees and LeaveTypes, because it references each of them.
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

            // Safe to drop now that AttendanceEvents, the only table referencing it, is gone. Its
            // own foreign key to Employees goes with it.
            migrationBuilder.DropTable(
                name: "AttendanceSessions");

            // CompanyUsers was dropped earlier, so nothing still references Companies. Dropping it
            // also removes its foreign key to Plans, which lets Plans be dropped below.
            migrationBuilder.DropTable(
                name: "Companies");

            // EmployeeAssignments is already gone. Dropping AccessGroups releases Departments,
            // Locations and Shifts.
            migrationBuilder.DropTable(
                name: "AccessGroups");

            // Leaves, the only table that references it, was dropped earlier.
            migrationBuilder.DropTable(
                name: "LeaveTypes");

            // All five tables that reference Employees are gone by this point. Dropping it removes
            // its foreign key to Departments.
            migrationBuilder.DropTable(
                name: "Employees");

            // Can be dropped only after Companies, whose PlanId foreign key pointed here.
            migrationBuilder.DropTable(
                name: "Plans");

            // Freed once AccessGroups was dropped.
            migrationBuilder.DropTable(
                name: "Locations");

            // Freed once AccessGroups was dropped, like Locations.
            migrationBuilder.DropTable(
                name: "Shifts");

            // Dropped last, because both Employees and AccessGroups referenced it. After this
            // call, none of the tables that Up created remain.
            migrationBuilder.DropTable(
                name: "Departments");
        }
    }
}
