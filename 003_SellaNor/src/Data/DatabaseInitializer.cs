/*
 * Creates the tables of the application database, brings databases that lack newer columns up to
 * date, and fills in starting data. Initialize ensures the database exists, then runs every step
 * in a fixed order over one connection: tables first, then column additions, then delete-audit
 * columns, then seeds. Roles are seeded before users because users look up role ids by name. Each
 * statement is guarded by OBJECT_ID, COL_LENGTH or IF NOT EXISTS checks, so running it again adds
 * only what is missing. EnsureLicenseSchema builds only the license table and can run on its own.
 */
using Microsoft.Data.SqlClient;
using SellaNor.Helpers;

namespace SellaNor.Data;

/// <summary>Şirket veritabanının tablolarını ve başlangıç verilerini oluşturur.</summary>
public static class DatabaseInitializer
{
    // Tüm seed kullanıcılarının başlangıç şifresi — ilk girişte değiştirilmesi istenir.
    const string DefaultUserPassword = "User123!";

    /// <summary>
    /// This array drives both SeedRoles and SeedUsers, so each entry yields a role row and a user
    /// named from the lowercased role name plus "1"; for example "Kasiyer" gives "kasiyer1". Adding
    /// an entry here adds both on the next Initialize.
    /// </summary>
    static readonly (string Name, string Description)[] DefaultRoles =
    [
        ("SysAdmin", "Sistem yöneticisi - tam yetki"),
        ("Garson", "Servis personeli - sipariş ve masa yönetimi"),
        ("Kasiyer", "Kasa işlemleri - ödeme ve adisyon kapatma"),
        ("Mutfak", "Mutfak personeli - sipariş hazırlama"),
        ("İade", "İade / geri ödeme yetkisi (kasiyere eklenir)"),
        ("Z_Rapor", "Z (gün sonu) raporu alma yetkisi (kasiyere eklenir)"),
    ];

    /// <summary>
    /// The steps run in sequence with no transaction, so an exception stops the remaining steps but
    /// keeps the completed ones; because every step is idempotent, a later run carries on from
    /// there.
    /// </summary>
    public static void Initialize()
    {
        Schema.EnsureDatabase(AppConfig.DatabaseName);
        using var connection = Database.OpenConnection();
        CreateTables(connection);
        // This must follow CreateTables, because EnsureColumn issues ALTER TABLE, which fails on a
        // table that does not exist yet.
        RetrofitAuditColumns(connection);
        EnsureExtendedColumns(connection);
        // That helper only touches tables that already have an IsDeleted column, so it runs after
        // the audit retrofits and column additions.
        Schema.EnsureDeleteAuditOnAllTables(connection);  // tüm tablolara DeletedBy/DeletedAt
        SeedRoles(connection);
        // SeedUsers indexes role ids with roleIds["SysAdmin"] and each DefaultRoles name, so
        // SeedRoles must run first or a KeyNotFoundException is thrown.
        SeedUsers(connection);
        SeedCurrencies(connection);
        // SeedLocations needs the Countries, Cities and Districts tables from CreateTables.
        SeedLocations(connection);
        SeedMainUnits(connection);
    }

    /// <summary>Lisans tablolarını (dbo.Licenses) başlangıç gerektirmeden okuyabilmek için erken çağrılır.</summary>
    public static void EnsureLicenseSchema()
    {
        // EnsureDatabase is not called here, so the database behind the default connection must
        // already exist; Initialize uses the same connection, so both calls put dbo.Licenses in
        // the same database.
        using var connection = Database.OpenConnection();
        LicensesSchema(connection);
    }

    static void LicensesSchema(SqlConnection connection)
    {
        // A freshly created table already has the composite key, and the later statements then
        // find nothing to change.
        Schema.Exec(connection, """
            IF OBJECT_ID(N'dbo.Licenses', N'U') IS NULL
            CREATE TABLE dbo.Licenses (
                CompanyCode   NVARCHAR(50)  NOT NULL,
                HardwareId    NVARCHAR(80)  NOT NULL CONSTRAINT DF_Licenses_Hw DEFAULT(''),
                LicenseKey    NVARCHAR(MAX) NULL,
                TrialStartUtc DATETIME2     NULL,
                UpdatedUtc    DATETIME2     NOT NULL CONSTRAINT DF_Licenses_Upd DEFAULT(SYSUTCDATETIME()),
                CONSTRAINT PK_Licenses PRIMARY KEY (CompanyCode, HardwareId)
            );
            """);
        // Eski tabloda PK yalnızca CompanyCode olabilir; bir şirketin farklı bilgisayarlarda
        // bağımsız deneme/lisansı olabilsin diye eski PK kaldırılıp (CompanyCode, HardwareId)
        // bileşiğe çevriliyor. DROP CONSTRAINT komutu önce değişkende kurulup sp_executesql ile çalıştırılır.
        Schema.Exec(connection,
            "IF COL_LENGTH('dbo.Licenses','HardwareId') IS NULL ALTER TABLE dbo.Licenses ADD HardwareId NVARCHAR(80) NOT NULL CONSTRAINT DF_Licenses_Hw DEFAULT('');");
        // The check looks for HardwareId among the primary key columns, so once the composite key
        // exists the whole block is skipped. Existing rows receive HardwareId '' from the default;
        // if the old key was CompanyCode alone, every (CompanyCode, '') pair stays unique and the
        // new key can be added. When the table has no primary key at all, @pk is null, the drop is
        // skipped and the key is simply added.
        Schema.Exec(connection, """
            IF NOT EXISTS (
                SELECT 1 FROM sys.indexes i
                JOIN sys.index_columns ic ON ic.object_id=i.object_id AND ic.index_id=i.index_id
                WHERE i.is_primary_key=1 AND i.object_id=OBJECT_ID('dbo.Licenses')
                  AND COL_NAME(ic.object_id, ic.column_id)='HardwareId')
            BEGIN
                DECLARE @pk SYSNAME = (SELECT kc.name FROM sys.key_constraints kc
                                       WHERE kc.parent_object_id=OBJECT_ID('dbo.Licenses') AND kc.type='PK');
                -- EXEC('...' + QUOTENAME(...)) çalışmaz (EXEC string'inde fonksiyon çağrısına izin yok →
                -- 'Incorrect syntax near QUOTENAME'). Önce değişkende kur, sonra sp_executesql ile çalıştır.
                IF @pk IS NOT NULL
                BEGIN
                    DECLARE @dropPk NVARCHAR(300) = N'ALTER TABLE dbo.Licenses DROP CONSTRAINT ' + QUOTENAME(@pk);
                    EXEC sys.sp_executesql @dropPk;
                END
                ALTER TABLE dbo.Licenses ADD CONSTRAINT PK_Licenses PRIMARY KEY (CompanyCode, HardwareId);
            END
            """);
    }

    /// <summary>
    /// Each CREATE is guarded by OBJECT_ID, so an existing table is left untouched and later
    /// columns have to be added in EnsureExtendedColumns. Tables are created in foreign-key order:
    /// Roles, then Users, then UserRoles; Countries, Cities, Districts; Companies, CompanyBranches,
    /// UserCompanyAccess.
    /// </summary>
    static void CreateTables(SqlConnection connection)
    {
        // AuditColumns starts with a newline and ends without a comma, so it is placed last in the
        // column list, or followed by a comma when a constraint comes after it, as in Users.
        Schema.Exec(connection, $"""
            IF OBJECT_ID(N'dbo.Roles', N'U') IS NULL
            CREATE TABLE dbo.Roles (
                Id          INT IDENTITY(1,1) PRIMARY KEY,
                Name        NVARCHAR(50)  NOT NULL UNIQUE,
                Description NVARCHAR(200) NULL,
                IsActive    BIT           NOT NULL DEFAULT(1),
                {Schema.AuditColumns}
            );
            """);

        // MustChangePassword is also added by EnsureExtendedColumns for Users tables created
        // without it; seeded users get 1 here through InsertUserIfNotExists.
        Schema.Exec(connection, $"""
            IF OBJECT_ID(N'dbo.Users', N'U') IS NULL
            CREATE TABLE dbo.Users (
                Id           INT IDENTITY(1,1) PRIMARY KEY,
                Username     NVARCHAR(50)  NOT NULL UNIQUE,
                PasswordHash NVARCHAR(MAX) NOT NULL,
                FullName     NVARCHAR(100) NOT NULL,
                RoleId       INT           NOT NULL,
                IsActive     BIT           NOT NULL DEFAULT(1),
                LastLoginAt  DATETIME2     NULL,
                MustChangePassword BIT     NOT NULL DEFAULT(0),
                {Schema.AuditColumns},
                CONSTRAINT FK_Users_Roles FOREIGN KEY (RoleId) REFERENCES dbo.Roles(Id)
            );
            """);
        // Bir kullanici birden cok role sahip olabilir (ara tablo). Users.RoleId = "birincil" rol.
        Schema.Exec(connection, """
            IF OBJECT_ID(N'dbo.UserRoles', N'U') IS NULL
            CREATE TABLE dbo.UserRoles (
                UserId INT NOT NULL, RoleId INT NOT NULL,
                CONSTRAINT PK_UserRoles PRIMARY KEY (UserId, RoleId),
                CONSTRAINT FK_UserRoles_User FOREIGN KEY (UserId) REFERENCES dbo.Users(Id),
                CONSTRAINT FK_UserRoles_Role FOREIGN KEY (RoleId) REFERENCES dbo.Roles(Id)
            );
            """);

        Schema.Exec(connection, $"""
            IF OBJECT_ID(N'dbo.Currencies', N'U') IS NULL
            CREATE TABLE dbo.Currencies (
                Id       INT IDENTITY(1,1) PRIMARY KEY,
                Code     NVARCHAR(3)  NOT NULL UNIQUE,
                Name     NVARCHAR(50) NOT NULL,
                Symbol   NVARCHAR(5)  NULL,
                IsActive BIT          NOT NULL DEFAULT(1),
                {Schema.AuditColumns}
            );
            """);

        // The unique (CurrencyCode, RateDate) constraint allows at most one rate row per currency
        // per day. CurrencyCode is plain text, not a foreign key to Currencies.
        Schema.Exec(connection, $"""
            IF OBJECT_ID(N'dbo.CurrencyRates', N'U') IS NULL
            CREATE TABLE dbo.CurrencyRates (
                Id              INT IDENTITY(1,1) PRIMARY KEY,
                CurrencyCode    NVARCHAR(3)    NOT NULL,
                RateDate        DATE           NOT NULL,
                ForexBuying     DECIMAL(18,6)  NULL,
                ForexSelling    DECIMAL(18,6)  NULL,
                BanknoteBuying  DECIMAL(18,6)  NULL,
                BanknoteSelling DECIMAL(18,6)  NULL,
                Source          NVARCHAR(20)   NOT NULL DEFAULT(N'TCMB'),
                {Schema.AuditColumns},
                CONSTRAINT UQ_CurrencyRates UNIQUE (CurrencyCode, RateDate)
            );
            """);

        Schema.Exec(connection, $"""
            IF OBJECT_ID(N'dbo.MainUnits', N'U') IS NULL
            CREATE TABLE dbo.MainUnits (
                Id       INT IDENTITY(1,1) PRIMARY KEY,
                Code     NVARCHAR(20) NOT NULL UNIQUE,
                Name     NVARCHAR(50) NOT NULL,
                IsActive BIT          NOT NULL DEFAULT(1),
                {Schema.AuditColumns}
            );
            """);

        // Name is unique and Code may be null; SeedLocations finds the country by Name.
        Schema.Exec(connection, $"""
            IF OBJECT_ID(N'dbo.Countries', N'U') IS NULL
            CREATE TABLE dbo.Countries (
                Id   INT IDENTITY(1,1) PRIMARY KEY,
                Code NVARCHAR(3)   NULL,
                Name NVARCHAR(100) NOT NULL UNIQUE,
                {Schema.AuditColumns}
            );
            """);

        // City names are not unique on their own. SeedLocations treats a city as existing only
        // when both its name and its CountryId match.
        Schema.Exec(connection, $"""
            IF OBJECT_ID(N'dbo.Cities', N'U') IS NULL
            CREATE TABLE dbo.Cities (
                Id        INT IDENTITY(1,1) PRIMARY KEY,
                CountryId INT           NOT NULL,
                Name      NVARCHAR(100) NOT NULL,
                PlateCode NVARCHAR(5)   NULL,
                {Schema.AuditColumns},
                CONSTRAINT FK_Cities_Countries FOREIGN KEY (CountryId) REFERENCES dbo.Countries(Id)
            );
            """);

        Schema.Exec(connection, $"""
            IF OBJECT_ID(N'dbo.Districts', N'U') IS NULL
            CREATE TABLE dbo.Districts (
                Id     INT IDENTITY(1,1) PRIMARY KEY,
                CityId INT           NOT NULL,
                Name   NVARCHAR(100) NOT NULL,
                {Schema.AuditColumns},
                CONSTRAINT FK_Districts_Cities FOREIGN KEY (CityId) REFERENCES dbo.Cities(Id)
            );
            """);

        // Code is unique, but Name and DatabaseName carry no unique constraint.
        Schema.Exec(connection, $"""
            IF OBJECT_ID(N'dbo.Companies', N'U') IS NULL
            CREATE TABLE dbo.Companies (
                Id           INT IDENTITY(1,1) PRIMARY KEY,
                Code         NVARCHAR(50)  NOT NULL UNIQUE,
                Name         NVARCHAR(150) NOT NULL,
                DatabaseName NVARCHAR(150) NOT NULL,
                IsActive     BIT           NOT NULL DEFAULT(1),
                {Schema.AuditColumns}
            );
            """);

        // Branch codes only have to be unique within one company; two companies may use the same
        // code.
        Schema.Exec(connection, $"""
            IF OBJECT_ID(N'dbo.CompanyBranches', N'U') IS NULL
            CREATE TABLE dbo.CompanyBranches (
                Id        INT IDENTITY(1,1) PRIMARY KEY,
                CompanyId INT           NOT NULL,
                Code      NVARCHAR(50)  NOT NULL,
                Name      NVARCHAR(150) NOT NULL,
                IsActive  BIT           NOT NULL DEFAULT(1),
                {Schema.AuditColumns},
                CONSTRAINT FK_Branches_Companies FOREIGN KEY (CompanyId) REFERENCES dbo.Companies(Id),
                CONSTRAINT UQ_Branches_Company_Code UNIQUE (CompanyId, Code)
            );
            """);

        // BranchId is nullable, so an access row can name a company without a branch. No unique
        // constraint is declared, so one user/company pair can appear in several rows.
        Schema.Exec(connection, $"""
            IF OBJECT_ID(N'dbo.UserCompanyAccess', N'U') IS NULL
            CREATE TABLE dbo.UserCompanyAccess (
                Id        INT IDENTITY(1,1) PRIMARY KEY,
                UserId    INT NOT NULL,
                CompanyId INT NOT NULL,
                BranchId  INT NULL,
                {Schema.AuditColumns},
                CONSTRAINT FK_Access_Users     FOREIGN KEY (UserId)    REFERENCES dbo.Users(Id),
                CONSTRAINT FK_Access_Companies FOREIGN KEY (CompanyId) REFERENCES dbo.Companies(Id),
                CONSTRAINT FK_Access_Branches  FOREIGN KEY (BranchId)  REFERENCES dbo.CompanyBranches(Id)
            );
            """);

        // Lisans tablosu da aynı database'de — yukarıdaki tablolarla birlikte oluşturulur;
        // idempotent olduğu için erken çağrıyla birlikte zararsız.
        LicensesSchema(connection);
    }

    /// <summary>
    /// Only Roles and Users get all seven audit columns added by column here. Other tables get them
    /// only through AuditColumns at creation, apart from the DeletedBy/DeletedAt pass that follows.
    /// </summary>
    static void RetrofitAuditColumns(SqlConnection connection)
    {
        Schema.EnsureAuditColumns(connection, "Roles");
        Schema.EnsureAuditColumns(connection, "Users");
    }

    /// <summary>
    /// Şirket/Şube/Rol/Kullanıcı tabloları için sonradan eklenen kolonlar. Mevcut kurulumlarda
    /// tablo zaten varsa CREATE TABLE atlanır, bu yüzden migration kolon düzeyinde yapılır.
    /// Idempotent — tekrar çalıştırmak zararsız.
    /// </summary>
    static void EnsureExtendedColumns(SqlConnection connection)
    {
        // Each EnsureColumn is a separate statement, so an interrupted run leaves some columns in
        // place and a rerun adds the rest. CountryId, CityId and DistrictId are plain nullable
        // INTs with no foreign keys.
        foreach (var t in new[] { "Companies", "CompanyBranches" })
        {
            Schema.EnsureColumn(connection, t, "Address", "NVARCHAR(300) NULL");
            Schema.EnsureColumn(connection, t, "CountryId", "INT NULL");
            Schema.EnsureColumn(connection, t, "CityId", "INT NULL");
            Schema.EnsureColumn(connection, t, "DistrictId", "INT NULL");
            Schema.EnsureColumn(connection, t, "TaxOffice", "NVARCHAR(100) NULL");
            Schema.EnsureColumn(connection, t, "TaxNumber", "NVARCHAR(20) NULL");
            Schema.EnsureColumn(connection, t, "Phone", "NVARCHAR(30) NULL");
        }
        Schema.EnsureColumn(connection, "Companies", "CurrencyId", "INT NULL");
        // Logo: renkli ve tek renkli surumler.
        Schema.EnsureColumn(connection, "Companies", "LogoColor", "VARBINARY(MAX) NULL");
        Schema.EnsureColumn(connection, "Companies", "LogoMono", "VARBINARY(MAX) NULL");
        // A NOT NULL column added to a table that already has rows needs a default; the named
        // constraint fills existing rows with 0, and the same holds for the next line.
        Schema.EnsureColumn(connection, "Roles", "CanUseAi", "BIT NOT NULL CONSTRAINT DF_Roles_CanUseAi DEFAULT(0)");
        Schema.EnsureColumn(connection, "Users", "MustChangePassword", "BIT NOT NULL CONSTRAINT DF_Users_MustChangePwd DEFAULT(0)");
        // Eski kurulumlarda her kullanicinin rolu sadece Users.RoleId'deydi; bu rol UserRoles'a da
        // yazilir, boylece kimsenin gorunen yetkisi degismez.
        Schema.Exec(connection, """
            IF OBJECT_ID(N'dbo.UserRoles', N'U') IS NOT NULL
            INSERT INTO dbo.UserRoles (UserId, RoleId)
            SELECT u.Id, u.RoleId FROM dbo.Users u
            WHERE NOT EXISTS (SELECT 1 FROM dbo.UserRoles ur WHERE ur.UserId=u.Id AND ur.RoleId=u.RoleId);
            """);
    }

    /// <summary>
    /// The check is by Name only, so a role that already exists keeps its current Description; one
    /// parameterized command runs per role.
    /// </summary>
    static void SeedRoles(SqlConnection connection)
    {
        foreach (var role in DefaultRoles)
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = """
                IF NOT EXISTS (SELECT 1 FROM dbo.Roles WHERE Name = @Name)
                    INSERT INTO dbo.Roles (Name, Description) VALUES (@Name, @Description);
                """;
            cmd.Parameters.AddWithValue("@Name", role.Name);
            cmd.Parameters.AddWithValue("@Description", role.Description);
            cmd.ExecuteNonQuery();
        }
    }

    static void SeedUsers(SqlConnection connection)
    {
        // The lookup is case-insensitive. A name missing from dbo.Roles makes the indexer below
        // throw KeyNotFoundException.
        var roleIds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = "SELECT Id, Name FROM dbo.Roles;";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                roleIds[reader.GetString(1)] = reader.GetInt32(0);
        }

        // "admin" = tüm yetkili ana hesap (SysAdmin rolü); her rol için de bir kullanıcı (idempotent).
        InsertUserIfNotExists(connection, "admin", "Admin123!", "Sistem Yöneticisi", roleIds["SysAdmin"]);
        // The "SysAdmin" entry also produces a "sysadmin1" user with the same role, in addition to
        // "admin".
        foreach (var role in DefaultRoles)
        {
            var roleId = roleIds[role.Name];
            // For example, "Z_Rapor" gives the username "z_rapor1" and the full name "Z_Rapor
            // Kullanıcı".
            var username = role.Name.ToLowerInvariant() + "1";
            InsertUserIfNotExists(connection, username, DefaultUserPassword, $"{role.Name} Kullanıcı", roleId);
        }
    }

    /// <summary>
    /// An existing username is never updated, so its password, name and role stay as they are. The
    /// second statement runs either way and adds the user's current Users.RoleId to UserRoles if
    /// that pair is missing. Only newly inserted users get MustChangePassword = 1.
    /// </summary>
    static void InsertUserIfNotExists(SqlConnection connection, string username, string password, string fullName, int roleId)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = """
            IF NOT EXISTS (SELECT 1 FROM dbo.Users WHERE Username = @Username)
                INSERT INTO dbo.Users (Username, PasswordHash, FullName, RoleId, MustChangePassword)
                VALUES (@Username, @PasswordHash, @FullName, @RoleId, 1);

            -- çoklu rol: birincil rolü UserRoles'a da yaz (eksikse)
            IF OBJECT_ID(N'dbo.UserRoles', N'U') IS NOT NULL
            INSERT INTO dbo.UserRoles (UserId, RoleId)
            SELECT u.Id, u.RoleId FROM dbo.Users u
            WHERE u.Username=@Username AND NOT EXISTS (SELECT 1 FROM dbo.UserRoles ur WHERE ur.UserId=u.Id AND ur.RoleId=u.RoleId);
            """;
        cmd.Parameters.AddWithValue("@Username", username);
        // Only the output of PasswordHasher.Hash is sent. It is computed on every call, even when
        // the user exists and the insert is skipped.
        cmd.Parameters.AddWithValue("@PasswordHash", PasswordHasher.Hash(password));
        cmd.Parameters.AddWithValue("@FullName", fullName);
        cmd.Parameters.AddWithValue("@RoleId", roleId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Currencies are matched by Code, which fits NVARCHAR(3); an existing row keeps its name and
    /// symbol.
    /// </summary>
    static void SeedCurrencies(SqlConnection connection)
    {
        (string Code, string Name, string Symbol)[] currencies =
        {
            ("TRY", "Türk Lirası", "₺"),
            ("USD", "Amerikan Doları", "$"),
            ("EUR", "Euro", "€"),
        };

        foreach (var (code, name, symbol) in currencies)
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = """
                IF NOT EXISTS (SELECT 1 FROM dbo.Currencies WHERE Code = @Code)
                    INSERT INTO dbo.Currencies (Code, Name, Symbol) VALUES (@Code, @Name, @Symbol);
                """;
            cmd.Parameters.AddWithValue("@Code", code);
            cmd.Parameters.AddWithValue("@Name", name);
            cmd.Parameters.AddWithValue("@Symbol", symbol);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>Yaygın ana birimleri (adet, porsiyon, kg, gr, litre, ...) başlangıçta ekler.</summary>
    static void SeedMainUnits(SqlConnection connection)
    {
        (string Code, string Name)[] units =
        {
            ("ADET", "Adet"), ("PORSIYON", "Porsiyon"), ("KG", "Kilogram"), ("GR", "Gram"),
            ("LT", "Litre"), ("ML", "Mililitre"), ("MT", "Metre"), ("CM", "Santimetre"),
            ("PAKET", "Paket"), ("KUTU", "Kutu"), ("KOLI", "Koli"), ("DUZINE", "Düzine"),
            ("TABAK", "Tabak"), ("SISE", "Şişe"), ("BARDAK", "Bardak"), ("DILIM", "Dilim"),
        };

        // Units are matched by Code, which is unique in MainUnits; an existing unit keeps its
        // current Name.
        foreach (var (code, name) in units)
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = """
                IF NOT EXISTS (SELECT 1 FROM dbo.MainUnits WHERE Code=@Code)
                    INSERT INTO dbo.MainUnits (Code, Name) VALUES (@Code, @Name);
                """;
            cmd.Parameters.AddWithValue("@Code", code);
            cmd.Parameters.AddWithValue("@Name", name);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>Başlangıç konumu olarak Türkiye / İstanbul / Beşiktaş kayıtlarını (eksikse) ekler.</summary>
    static void SeedLocations(SqlConnection connection)
    {
        // After each conditional insert, the batch reads the parent id back by name, so the next
        // level works whether the parent was just inserted or already existed. TOP 1 picks a
        // single row if duplicates exist. Cities and districts are matched by name within their
        // parent.
        Schema.Exec(connection, """
            IF NOT EXISTS (SELECT 1 FROM dbo.Countries WHERE Name = N'Türkiye')
                INSERT INTO dbo.Countries (Code, Name) VALUES (N'TR', N'Türkiye');

            DECLARE @CountryId INT = (SELECT TOP 1 Id FROM dbo.Countries WHERE Name = N'Türkiye');

            IF NOT EXISTS (SELECT 1 FROM dbo.Cities WHERE Name = N'İstanbul' AND CountryId = @CountryId)
                INSERT INTO dbo.Cities (CountryId, Name, PlateCode) VALUES (@CountryId, N'İstanbul', N'34');

            DECLARE @CityId INT = (SELECT TOP 1 Id FROM dbo.Cities WHERE Name = N'İstanbul' AND CountryId = @CountryId);

            IF NOT EXISTS (SELECT 1 FROM dbo.Districts WHERE Name = N'Beşiktaş' AND CityId = @CityId)
                INSERT INTO dbo.Districts (CityId, Name) VALUES (@CityId, N'Beşiktaş');
            """);
    }
}
