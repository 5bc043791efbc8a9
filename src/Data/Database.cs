/*
 * Stores the till's menu, option sets, tables, customers, postcodes, delivery areas, orders,
 * staff, drivers, cash-drawer events and settings in one local SQLite file. Each public method
 * opens its own connection through Open and disposes it before returning, so no connection or
 * transaction spans two calls. Construction runs Initialize, which creates or extends the schema,
 * seeds an empty menu and reloads postcodes before any other method is used. Local menu edits
 * stamp LastLocalEditAt, tombstone deleted OnlineIds and raise MenuEditedLocally. MenuSnapshotBody
 * and ApplyMenuOnlineIds push those edits, while MergeMenu, ImportMenu and ApplyServerMenu pull a
 * server menu in, matching rows by OnlineId.
 */
using Microsoft.Data.Sqlite;
using System.IO;
using TouchPOS.Models;

namespace TouchPOS.Data;

public class Database
{
    /// <summary>
    /// Shared instance, built on first read of Instance. Nothing in this class clears or replaces
    /// it once set.
    /// </summary>
    private static Database? _instance;
    /// <summary>
    /// Built once in the constructor. Every connection that Open hands out uses this same string,
    /// so all methods work on one file.
    /// </summary>
    private readonly string _connectionString;

    /// <summary>
    /// The first read builds a Database on the default relative path "touchpos.db", which SQLite
    /// resolves against the process's current directory. Later reads return that same object.
    /// Objects made directly with the constructor are separate and never become the shared
    /// instance.
    /// </summary>
    public static Database Instance => _instance ??= new Database();

    /// <summary>
    /// Each construction runs the whole Initialize sequence against the file before returning. A
    /// second Database on the same path repeats the create, add-column and migration steps, which
    /// are written to be no-ops the second time.
    /// </summary>
    public Database(string dbPath = "touchpos.db")
    {
        // Only the file path goes into the connection string. Options such as foreign-key
        // enforcement are set per connection in Open instead.
        _connectionString = $"Data Source={dbPath}";
        Initialize();
    }

    /// <summary>
    /// Returns an already opened connection that the caller owns and must dispose. Every caller
    /// here wraps it in using. Because foreign keys are off on every connection, the delete methods
    /// in this class remove child rows such as option links and order lines themselves, and in that
    /// order.
    /// </summary>
    private SqliteConnection Open()
    {
        var conn = new SqliteConnection(_connectionString);
        conn.Open();
        // Prevent FK violations when migrating between web and POS
        using var pragma = conn.CreateCommand();
        pragma.CommandText = "PRAGMA foreign_keys = OFF";
        pragma.ExecuteNonQuery();
        return conn;
    }

    /// <summary>
    /// The order of steps matters. Tables are created first, columns added later are added next,
    /// MigrateSync adds the sync columns and tombstone table, and only then are seed rows and
    /// postcodes written, because those later steps and the queries elsewhere rely on the full
    /// column set.
    /// </summary>
    private void Initialize()
    {
        using var conn = Open();
        // Each statement uses CREATE TABLE IF NOT EXISTS, so on an existing file a table that is
        // already there is left untouched. A column written into these definitions therefore never
        // reaches an older file, which is why later columns go through TryAddColumn below.
        conn.ExecuteNonQuery("""
            CREATE TABLE IF NOT EXISTS Categories (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Name TEXT NOT NULL,
                Color TEXT DEFAULT '#2196F3',
                SortOrder INTEGER DEFAULT 0
            );
            CREATE TABLE IF NOT EXISTS MenuItems (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Name TEXT NOT NULL,
                Price REAL NOT NULL,
                CategoryId INTEGER NOT NULL,
                Color TEXT DEFAULT '#4CAF50',
                IsAvailable INTEGER DEFAULT 1,
                SortOrder INTEGER DEFAULT 0,
                FOREIGN KEY(CategoryId) REFERENCES Categories(Id)
            );
            CREATE TABLE IF NOT EXISTS Orders (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                CreatedAt TEXT NOT NULL,
                CompletedAt TEXT,
                TableNumber TEXT,
                ClerkName TEXT,
                TaxRate REAL DEFAULT 0.20,
                AmountPaid REAL DEFAULT 0,
                PaymentMethod INTEGER DEFAULT 0,
                Status INTEGER DEFAULT 0
            );
            CREATE TABLE IF NOT EXISTS OrderItems (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                OrderId INTEGER NOT NULL,
                MenuItemId INTEGER NOT NULL,
                Name TEXT NOT NULL,
                UnitPrice REAL NOT NULL,
                Quantity INTEGER NOT NULL,
                Notes TEXT,
                FOREIGN KEY(OrderId) REFERENCES Orders(Id)
            );
            CREATE TABLE IF NOT EXISTS Settings (
                Key TEXT PRIMARY KEY,
                Value TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS Tables (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Name TEXT NOT NULL,
                Status INTEGER DEFAULT 0,
                Covers INTEGER DEFAULT 0,
                GridRow INTEGER DEFAULT 0,
                GridColumn INTEGER DEFAULT 0
            );
            CREATE TABLE IF NOT EXISTS ItemOptions (
                Id           INTEGER PRIMARY KEY AUTOINCREMENT,
                MenuItemId   INTEGER NOT NULL,
                Name         TEXT NOT NULL,
                ExtraCharge  REAL NOT NULL DEFAULT 0,
                SortOrder    INTEGER DEFAULT 0,
                FOREIGN KEY(MenuItemId) REFERENCES MenuItems(Id)
            );
            CREATE TABLE IF NOT EXISTS Customers (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Name TEXT NOT NULL,
                Phone TEXT NOT NULL,
                Postcode TEXT DEFAULT '',
                HouseNumber TEXT DEFAULT '',
                Street TEXT DEFAULT '',
                Town TEXT DEFAULT '',
                Notes TEXT DEFAULT '',
                CreatedAt TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS Postcodes (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Street TEXT NOT NULL,
                Postcode TEXT NOT NULL,
                Town TEXT NOT NULL
            );
            -- Streets typed in on the till that the list didn't have (kept when the list is reloaded), like the tablets
            CREATE TABLE IF NOT EXISTS AddedPostcodes (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Street TEXT NOT NULL DEFAULT '',
                Postcode TEXT NOT NULL,
                Town TEXT NOT NULL DEFAULT '',
                CreatedAt TEXT DEFAULT ''
            );
            CREATE TABLE IF NOT EXISTS DeliveryAreas (
                Id             INTEGER PRIMARY KEY AUTOINCREMENT,
                Name           TEXT NOT NULL,
                PostcodePrefix TEXT NOT NULL,
                Charge         REAL NOT NULL DEFAULT 0
            );
            CREATE TABLE IF NOT EXISTS OptionSets (
                Id   INTEGER PRIMARY KEY AUTOINCREMENT,
                Name TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS OptionSetItems (
                Id          INTEGER PRIMARY KEY AUTOINCREMENT,
                OptionSetId INTEGER NOT NULL,
                Name        TEXT    NOT NULL,
                ExtraCharge REAL    NOT NULL DEFAULT 0,
                SortOrder   INTEGER DEFAULT 0,
                FOREIGN KEY(OptionSetId) REFERENCES OptionSets(Id)
            );
            CREATE TABLE IF NOT EXISTS MenuItemOptionSets (
                MenuItemId  INTEGER NOT NULL,
                OptionSetId INTEGER NOT NULL,
                PRIMARY KEY (MenuItemId, OptionSetId)
            );
            CREATE TABLE IF NOT EXISTS Drivers (
                Id    INTEGER PRIMARY KEY AUTOINCREMENT,
                Name  TEXT NOT NULL,
                Phone TEXT NOT NULL DEFAULT ''
            );
            CREATE TABLE IF NOT EXISTS CashDrawerEvents (
                Id         INTEGER PRIMARY KEY AUTOINCREMENT,
                OpenedAt   TEXT NOT NULL,
                OpenedBy   TEXT NOT NULL DEFAULT '',
                ZReported  INTEGER DEFAULT 0
            );
            CREATE TABLE IF NOT EXISTS Staff (
                Id                INTEGER PRIMARY KEY AUTOINCREMENT,
                Name              TEXT NOT NULL,
                Pin               TEXT NOT NULL DEFAULT '',
                IsAdmin           INTEGER DEFAULT 0,
                CanAccessReports  INTEGER DEFAULT 0,
                CanPrintZReport   INTEGER DEFAULT 0,
                CanDeleteOrders   INTEGER DEFAULT 0,
                CanAccessSettings INTEGER DEFAULT 0,
                CanApplyDiscount  INTEGER DEFAULT 0
            );
        """);

        // Add columns introduced after first release (safe to run on existing DBs)
        TryAddColumn(conn, "Orders",     "OrderType",     "INTEGER DEFAULT 0");
        // Each call is independent. An ALTER that throws because the column is already there is
        // swallowed and the next call still runs, so the whole list can be replayed on every
        // start.
        TryAddColumn(conn, "Orders",     "CustomerId",    "INTEGER");
        TryAddColumn(conn, "Orders",     "CustomerName",  "TEXT DEFAULT ''");
        TryAddColumn(conn, "Orders",     "DeliveryAddress","TEXT DEFAULT ''");
        TryAddColumn(conn, "Orders",     "DeliveryCharge","REAL DEFAULT 0");
        TryAddColumn(conn, "OrderItems", "Options",       "TEXT DEFAULT ''");
        TryAddColumn(conn, "OrderItems", "OptionsCharge", "REAL DEFAULT 0");
        TryAddColumn(conn, "Orders",     "ZReported",    "INTEGER DEFAULT 0");
        TryAddColumn(conn, "Orders",     "DiscountAmount","REAL DEFAULT 0");
        TryAddColumn(conn, "Orders",     "CustomerPhone", "TEXT DEFAULT ''");
        TryAddColumn(conn, "OptionSets", "Color", "TEXT DEFAULT '#2A2A4A'");
        TryAddColumn(conn, "Orders",     "DriverId",   "INTEGER");
        TryAddColumn(conn, "Orders",     "DriverName", "TEXT DEFAULT ''");
        // Stays 0 until SaveOrder computes the per-day number right after inserting the row.
        // Orders read through GetFullOrder before that step show 0.
        TryAddColumn(conn, "Orders",     "DailyNumber","INTEGER DEFAULT 0");
        // OnlineId 0 means the row has no server counterpart yet. GetOnlineIdMap, IdMap and
        // HasUnsyncedMenuEntries all treat only values above 0 as linked.
        TryAddColumn(conn, "Categories", "OnlineId",  "INTEGER DEFAULT 0");
        TryAddColumn(conn, "Categories", "RowGroup",   "INTEGER DEFAULT 0");
        TryAddColumn(conn, "MenuItems",  "OnlineId",  "INTEGER DEFAULT 0");
        TryAddColumn(conn, "OptionSets", "OnlineId",  "INTEGER DEFAULT 0");
        // The default of 1 puts every existing order into the upload queue when the column is
        // first added. It also does so for every order that SaveOrder inserts later, since
        // SaveOrder never sets this column.
        TryAddColumn(conn, "Orders",     "SyncPending","INTEGER DEFAULT 1");
        TryAddColumn(conn, "Orders",     "KitchenNote","TEXT DEFAULT ''");
        // Rows from before this column get 0 through the default. GetAllStaff also wraps the
        // column in COALESCE when it reads it.
        TryAddColumn(conn, "Staff",     "CanEditOrders","INTEGER DEFAULT 0");

        MigrateSync(conn);

        // Runs only when Categories has no rows at all, so a menu the user emptied by hand gets
        // the demo menu back on the next start.
        SeedIfEmpty(conn);
        // Despite the name, this reloads Postcodes on every start whenever the CSV file is
        // present. It does not check whether the table is empty, and it never touches
        // AddedPostcodes.
        ImportPostcodesIfEmpty(conn);
    }

    /// <summary>
    /// The table, column and definition are pasted into the SQL text, so callers pass only fixed
    /// literals. The catch takes every exception, not only the one for a duplicate column.
    /// </summary>
    private static void TryAddColumn(SqliteConnection conn, string table, string column, string definition)
    {
        try
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {definition}";
            cmd.ExecuteNonQuery();
        }
        catch { /* column already exists */ }
    }

    /// <summary>
    /// Writes six categories, seventeen items and twelve tables. The category numbers 1 to 6 in the
    /// item tuples refer to the categories by their insertion order, and they are the Ids those six
    /// inserts receive in a Categories table that has never held rows.
    /// </summary>
    private void SeedIfEmpty(SqliteConnection conn)
    {
        var count = conn.ExecuteScalar<long>("SELECT COUNT(*) FROM Categories");
        if (count > 0) return;

        var categories = new[] { ("Starters","#E91E63"), ("Mains","#2196F3"), ("Sides","#FF9800"), ("Desserts","#9C27B0"), ("Drinks","#00BCD4"), ("Specials","#F44336") };
        // Each category is written with only a name and a colour, so SortOrder and RowGroup take
        // their 0 defaults and GetCategories lists them by Id.
        foreach (var (name, color) in categories)
            conn.ExecuteNonQuery("INSERT INTO Categories (Name, Color) VALUES (@n, @c)", new SqliteParameter("@n", name), new SqliteParameter("@c", color));

        var items = new[]
        {
            ("Soup of the Day",4.50m,1,"#E91E63"), ("Garlic Bread",3.50m,1,"#E91E63"), ("Prawn Cocktail",6.00m,1,"#E91E63"),
            ("Grilled Chicken",12.50m,2,"#2196F3"), ("Beef Burger",11.00m,2,"#2196F3"), ("Fish & Chips",13.50m,2,"#2196F3"), ("Pasta Carbonara",10.50m,2,"#2196F3"),
            ("Chips",3.00m,3,"#FF9800"), ("Side Salad",3.50m,3,"#FF9800"), ("Onion Rings",3.50m,3,"#FF9800"),
            ("Chocolate Cake",5.50m,4,"#9C27B0"), ("Ice Cream",4.00m,4,"#9C27B0"),
            ("Coke",2.50m,5,"#00BCD4"), ("Lemonade",2.50m,5,"#00BCD4"), ("Water",1.50m,5,"#00BCD4"), ("Coffee",2.50m,5,"#00BCD4"),
            ("Today's Special",14.00m,6,"#F44336"),
        };
        // Prices are decimal literals cast to double because the Price column is REAL.
        // ReadMenuItems converts them back to decimal.
        foreach (var (name, price, catId, color) in items)
            conn.ExecuteNonQuery("INSERT INTO MenuItems (Name, Price, CategoryId, Color) VALUES (@n, @p, @c, @col)",
                new SqliteParameter("@n", name), new SqliteParameter("@p", (double)price), new SqliteParameter("@c", catId), new SqliteParameter("@col", color));

        // Lays out tables T1 to T12 on a grid four columns wide. For i = 5 the name is T6, the row
        // is 5 / 4 = 1 and the column is 5 % 4 = 1. Twelve tables therefore fill rows 0 to 2
        // exactly.
        for (int i = 0; i < 12; i++)
            conn.ExecuteNonQuery("INSERT INTO Tables (Name, GridRow, GridColumn) VALUES (@n, @r, @c)",
                new SqliteParameter("@n", $"T{i + 1}"),
                new SqliteParameter("@r", i / 4),
                new SqliteParameter("@c", i % 4));

    }

    /// <summary>
    /// Looks for im_postcodes.csv beside the executable, not in the current directory. If the file
    /// is missing, nothing happens and the existing Postcodes rows stay.
    /// </summary>
    private void ImportPostcodesIfEmpty(SqliteConnection conn)
    {
        var csvPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "im_postcodes.csv");
        if (!File.Exists(csvPath)) return;

        // The delete and every insert share this transaction. If an exception escapes, the
        // transaction is disposed without a commit and rolls back, so the previous list survives.
        // Using one transaction also turns the many inserts into a single write.
        using var tx = conn.BeginTransaction();

        using (var del = conn.CreateCommand())
        {
            del.Transaction = tx;
            del.CommandText = "DELETE FROM Postcodes";
            del.ExecuteNonQuery();
        }

        // The first line of the file is always treated as a header and skipped, whatever it holds.
        bool skipHeader = true;
        foreach (var line in File.ReadLines(csvPath))
        {
            if (skipHeader) { skipHeader = false; continue; }
            // Fields are split on every comma with no CSV quoting rules. A line with fewer than
            // three fields is dropped, and any fields after the third are ignored.
            var parts = line.Split(',');
            if (parts.Length < 3) continue;
            // Whitespace is trimmed first and then surrounding double quotes, so a field written
            // as "Main Street" is stored as Main Street.
            var street   = parts[0].Trim().Trim('"');
            var postcode = parts[1].Trim().Trim('"');
            var town     = parts[2].Trim().Trim('"');
            // A row with a blank postcode is skipped, while a blank street or town is stored as an
            // empty string.
            if (string.IsNullOrWhiteSpace(postcode)) continue;
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "INSERT INTO Postcodes (Street, Postcode, Town) VALUES (@s, @p, @t)";
            cmd.Parameters.AddWithValue("@s", street);
            cmd.Parameters.AddWithValue("@p", postcode);
            cmd.Parameters.AddWithValue("@t", town);
            cmd.ExecuteNonQuery();
        }

        tx.Commit();
    }

    // ── Settings ─────────────────────────────────────────────────────
    public AppSettings GetSettings()
    {
        // GetSettings reads the Settings table, which also holds the values written through
        // SetSyncValue. Those keys end up in the dictionary too, but they are never read from it.
        using var conn = Open();
        // Later rows with the same key would overwrite earlier ones. Key is the primary key,
        // though, so each key shows up once.
        var dict = new Dictionary<string, string>();
        using var cmd = new SqliteCommand("SELECT Key, Value FROM Settings", conn);
        using var r = cmd.ExecuteReader();
        while (r.Read()) dict[r.GetString(0)] = r.GetString(1);

        // Any missing key falls back to the default written next to it. Flags are true only when
        // the stored text is exactly lowercase "true". Decimals are parsed with the invariant
        // culture, so "2.50" reads as 2.50 whatever the UI culture is. The two ports use
        // int.Parse, which throws on text that is not a number. ReceiptCopies is raised to at
        // least 1, and ReceiptCharWidth to at least 20: a stored "10" becomes 20, and a stored
        // "abc" becomes 42.
        return new AppSettings
        {
            RestaurantName     = dict.GetValueOrDefault("RestaurantName", "My Restaurant"),
            Address            = dict.GetValueOrDefault("Address", ""),
            Phone              = dict.GetValueOrDefault("Phone", ""),
            Currency           = dict.GetValueOrDefault("Currency", "£"),
            TaxRate            = decimal.Parse(dict.GetValueOrDefault("TaxRate", "0.20"), System.Globalization.CultureInfo.InvariantCulture),
            ReceiptPrinterIp   = dict.GetValueOrDefault("ReceiptPrinterIp", ""),
            ReceiptPrinterPort = int.Parse(dict.GetValueOrDefault("ReceiptPrinterPort", "9100")),
            KitchenPrinterIp   = dict.GetValueOrDefault("KitchenPrinterIp", ""),
            KitchenPrinterPort = int.Parse(dict.GetValueOrDefault("KitchenPrinterPort", "9100")),
            ReceiptPrinterName = dict.GetValueOrDefault("ReceiptPrinterName", ""),
            KitchenPrinterName = dict.GetValueOrDefault("KitchenPrinterName", ""),
            DeliveryEnabled    = dict.GetValueOrDefault("DeliveryEnabled", "false") == "true",
            DeliveryCharge     = decimal.Parse(dict.GetValueOrDefault("DeliveryCharge", "2.50"), System.Globalization.CultureInfo.InvariantCulture),
            MinimumOrder       = decimal.Parse(dict.GetValueOrDefault("MinimumOrder", "15.00"), System.Globalization.CultureInfo.InvariantCulture),
            FreeDeliveryThreshold = decimal.Parse(dict.GetValueOrDefault("FreeDeliveryThreshold", "30.00"), System.Globalization.CultureInfo.InvariantCulture),
            UseAreaPricing     = dict.GetValueOrDefault("UseAreaPricing", "true") == "true",
            OrderTypeEatIn     = dict.GetValueOrDefault("OrderTypeEatIn", "true")     == "true",
            OrderTypeCollection = dict.GetValueOrDefault("OrderTypeCollection", "true") == "true",
            OrderTypeDelivery   = dict.GetValueOrDefault("OrderTypeDelivery", "true")   == "true",
            VatEnabled          = dict.GetValueOrDefault("VatEnabled", "true") == "true",
            VatInclusive        = dict.GetValueOrDefault("VatInclusive", "true") == "true",
            VatOnDelivery       = dict.GetValueOrDefault("VatOnDelivery", "true") == "true",
            AdminPin            = dict.GetValueOrDefault("AdminPin", "0000"),
            OnlineApiToken      = dict.GetValueOrDefault("OnlineApiToken", ""),
            RestaurantSubdomain  = dict.GetValueOrDefault("RestaurantSubdomain", ""),
            OrdersToken          = dict.GetValueOrDefault("OrdersToken", ""),
            RestaurantPosToken   = dict.GetValueOrDefault("RestaurantPosToken", ""),
            AutoAcceptOnlineOrders = dict.GetValueOrDefault("AutoAcceptOnlineOrders", "false") == "true",
            PrintOnlineOrders      = dict.GetValueOrDefault("PrintOnlineOrders", "true")       == "true",
            SumUpApiKey          = dict.GetValueOrDefault("SumUpApiKey", ""),
            SumUpMerchantCode    = dict.GetValueOrDefault("SumUpMerchantCode", ""),
            SumUpAffiliateKey    = dict.GetValueOrDefault("SumUpAffiliateKey", ""),
            SumUpAppId           = dict.GetValueOrDefault("SumUpAppId", ""),
            SumUpReaderId        = dict.GetValueOrDefault("SumUpReaderId", ""),
            SumUpReaderName      = dict.GetValueOrDefault("SumUpReaderName", ""),
            ReceiptFooter        = dict.GetValueOrDefault("ReceiptFooter", "Thank you for your visit!"),
            ReceiptCopies        = int.TryParse(dict.GetValueOrDefault("ReceiptCopies", "1"), out var rc) ? Math.Max(1, rc) : 1,
            ReceiptCharWidth     = int.TryParse(dict.GetValueOrDefault("ReceiptCharWidth", "42"), out var rcw) ? Math.Max(20, rcw) : 42,
            VatRegNumber         = dict.GetValueOrDefault("VatRegNumber", ""),
            PrinterStarMode      = dict.GetValueOrDefault("PrinterStarMode", "false") == "true",
        };
    }

    /// <summary>
    /// Writes every setting back as text, in the format GetSettings parses. Each Set call is its
    /// own statement with no surrounding transaction, so if a call throws, the keys written before
    /// it stay saved.
    /// </summary>
    public void SaveSettings(AppSettings s)
    {
        using var conn = Open(); // keep open — local function must not outlive using block

        // INSERT OR REPLACE on the Key primary key works as an upsert. A missing key is inserted
        // and an existing one is overwritten.
        void Set(string key, string val) =>
            conn.ExecuteNonQuery("INSERT OR REPLACE INTO Settings (Key, Value) VALUES (@k, @v)",
                new SqliteParameter("@k", key), new SqliteParameter("@v", val));

        Set("RestaurantName",  s.RestaurantName);
        Set("Address",         s.Address);
        Set("Phone",           s.Phone);
        Set("Currency",        s.Currency);
        // Decimals use the invariant culture so they read back through the invariant decimal.Parse
        // in GetSettings. The flags below are written as "true"/"false" to match its exact
        // comparison.
        Set("TaxRate",         s.TaxRate.ToString(System.Globalization.CultureInfo.InvariantCulture));
        Set("ReceiptPrinterIp",   s.ReceiptPrinterIp);
        Set("ReceiptPrinterPort", s.ReceiptPrinterPort.ToString());
        Set("KitchenPrinterIp",   s.KitchenPrinterIp);
        Set("KitchenPrinterPort", s.KitchenPrinterPort.ToString());
        Set("ReceiptPrinterName", s.ReceiptPrinterName);
        Set("KitchenPrinterName", s.KitchenPrinterName);
        Set("DeliveryEnabled",    s.DeliveryEnabled ? "true" : "false");
        Set("DeliveryCharge",     s.DeliveryCharge.ToString(System.Globalization.CultureInfo.InvariantCulture));
        Set("MinimumOrder",       s.MinimumOrder.ToString(System.Globalization.CultureInfo.InvariantCulture));
        Set("FreeDeliveryThreshold", s.FreeDeliveryThreshold.ToString(System.Globalization.CultureInfo.InvariantCulture));
        Set("UseAreaPricing",     s.UseAreaPricing ? "true" : "false");
        Set("OrderTypeEatIn",     s.OrderTypeEatIn     ? "true" : "false");
        Set("OrderTypeCollection",s.OrderTypeCollection ? "true" : "false");
        Set("OrderTypeDelivery",  s.OrderTypeDelivery   ? "true" : "false");
        Set("VatEnabled",         s.VatEnabled  ? "true" : "false");
        Set("VatInclusive",       s.VatInclusive ? "true" : "false");
        Set("VatOnDelivery",      s.VatOnDelivery ? "true" : "false");
        Set("AdminPin",           s.AdminPin);
        Set("OnlineApiToken",     s.OnlineApiToken);
        // Only these three values are normalised here: the subdomain is trimmed and lower-cased,
        // and the two tokens are trimmed. Every other string is stored exactly as given.
        Set("RestaurantSubdomain", s.RestaurantSubdomain.Trim().ToLowerInvariant());
        Set("OrdersToken",        s.OrdersToken.Trim());
        Set("RestaurantPosToken", s.RestaurantPosToken.Trim());
        Set("AutoAcceptOnlineOrders", s.AutoAcceptOnlineOrders ? "true" : "false");
        Set("PrintOnlineOrders",  s.PrintOnlineOrders ? "true" : "false");
        Set("SumUpApiKey",        s.SumUpApiKey);
        Set("SumUpMerchantCode",  s.SumUpMerchantCode);
        Set("SumUpAffiliateKey",  s.SumUpAffiliateKey);
        Set("SumUpAppId",         s.SumUpAppId);
        Set("SumUpReaderId",      s.SumUpReaderId);
        Set("SumUpReaderName",    s.SumUpReaderName);
        Set("ReceiptFooter",      s.ReceiptFooter);
        Set("ReceiptCopies",      s.ReceiptCopies.ToString());
        Set("ReceiptCharWidth",   s.ReceiptCharWidth.ToString());
        Set("VatRegNumber",       s.VatRegNumber);
        Set("PrinterStarMode",    s.PrinterStarMode ? "true" : "false");
    }

    // ── Categories ────────────────────────────────────────────────────
    public List<Category> GetCategories()
    {
        using var conn = Open();
        // Rows sort by RowGroup first, then SortOrder, with Id breaking ties, so rows that share
        // both values keep their insertion order.
        using var cmd = new SqliteCommand("SELECT Id, Name, Color, SortOrder, RowGroup FROM Categories ORDER BY RowGroup, SortOrder, Id", conn);
        using var r = cmd.ExecuteReader();
        var list = new List<Category>();
        while (r.Read()) list.Add(new Category { Id = r.GetInt32(0), Name = r.GetString(1), Color = r.GetString(2), SortOrder = r.GetInt32(3), RowGroup = r.GetInt32(4) });
        return list;
    }

    /// <summary>
    /// An Id of 0 marks a new category. Any other Id updates the existing row, and an Id that
    /// matches no row changes nothing, although MenuEdited is still called with that Id.
    /// </summary>
    public void SaveCategory(Category cat)
    {
        using var conn = Open();
        if (cat.Id == 0)
            conn.ExecuteNonQuery("INSERT INTO Categories (Name, Color, SortOrder, RowGroup) VALUES (@n, @c, @s, @rg)", new SqliteParameter("@n", cat.Name), new SqliteParameter("@c", cat.Color), new SqliteParameter("@s", cat.SortOrder), new SqliteParameter("@rg", cat.RowGroup));
        else
            conn.ExecuteNonQuery("UPDATE Categories SET Name=@n, Color=@c, SortOrder=@s, RowGroup=@rg WHERE Id=@id", new SqliteParameter("@n", cat.Name), new SqliteParameter("@c", cat.Color), new SqliteParameter("@s", cat.SortOrder), new SqliteParameter("@rg", cat.RowGroup), new SqliteParameter("@id", cat.Id));
        // last_insert_rowid is read on the same connection that did the insert, which it must be
        // to return this row's Id. The new Id is given back to the category.
        if (cat.Id == 0) cat.Id = (int)conn.ExecuteScalar<long>("SELECT last_insert_rowid()");
        // Stamps LastLocalEditAt on the row and raises MenuEditedLocally. ApplyServerMenu can then
        // keep this edit, and a listener can push it.
        MenuEdited("Categories", cat.Id);
    }

    /// <summary>
    /// Deletes a category along with its items and their option links. The OnlineIds of the items
    /// and of the category are tombstoned first, while the rows still exist, so the next sync can
    /// report the deletions to the server.
    /// </summary>
    public void DeleteCategory(int id)
    {
        using var conn = Open();
        // Tombstone runs outside the transaction below, so the recorded ids remain even if a later
        // delete throws.
        Tombstone(conn, "MenuItems", "CategoryId=@id", id);
        Tombstone(conn, "Categories", "Id=@id", id);
        using var tx = conn.BeginTransaction();
        // Their items' junction rows go first, as DeleteMenuItem's do.
        foreach (var t in new[] { "ItemOptions", "MenuItemOptionSets" })
            conn.ExecuteNonQuery(tx, $"DELETE FROM {t} WHERE MenuItemId IN (SELECT Id FROM MenuItems WHERE CategoryId=@id)",
                new SqliteParameter("@id", id));
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "DELETE FROM MenuItems WHERE CategoryId=@id";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();
        }
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "DELETE FROM Categories WHERE Id=@id";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
        // The category row is gone by now, so no timestamp can be stamped. The call only raises
        // MenuEditedLocally.
        MenuEdited();
    }

    // ── Menu Items ────────────────────────────────────────────────────
    public List<MenuItem> GetMenuItems(int? categoryId = null)
    {
        // Returns only items with IsAvailable = 1. The inner join also leaves out any item whose
        // CategoryId has no matching category row.
        using var conn = Open();
        var sql = """
            SELECT m.Id, m.Name, m.Price, m.CategoryId, c.Name, m.Color, m.IsAvailable, m.SortOrder
            FROM MenuItems m JOIN Categories c ON m.CategoryId = c.Id
            WHERE m.IsAvailable = 1
        """;
        // The category filter is added as a bound parameter, and only when a value is given. With
        // null, available items from every category come back.
        if (categoryId.HasValue) sql += " AND m.CategoryId = @catId";
        // Items are ordered by SortOrder, then by Id, across the whole result, not grouped by
        // category.
        sql += " ORDER BY m.SortOrder, m.Id";

        using var cmd = new SqliteCommand(sql, conn);
        if (categoryId.HasValue) cmd.Parameters.AddWithValue("@catId", categoryId.Value);
        return ReadMenuItems(cmd);
    }

    /// <summary>
    /// Unlike GetMenuItems, this includes unavailable items. Results are grouped by the category's
    /// name, not by its SortOrder, and still drop items whose category is missing.
    /// </summary>
    public List<MenuItem> GetAllMenuItems()
    {
        using var conn = Open();
        using var cmd = new SqliteCommand("""
            SELECT m.Id, m.Name, m.Price, m.CategoryId, c.Name, m.Color, m.IsAvailable, m.SortOrder
            FROM MenuItems m JOIN Categories c ON m.CategoryId = c.Id
            ORDER BY c.Name, m.SortOrder, m.Id
        """, conn);
        return ReadMenuItems(cmd);
    }

    /// <summary>
    /// Expects the column order used by both queries above, from Id through SortOrder. REAL prices
    /// are read as double and converted to decimal, and IsAvailable is true only for exactly 1.
    /// </summary>
    private static List<MenuItem> ReadMenuItems(SqliteCommand cmd)
    {
        using var r = cmd.ExecuteReader();
        var list = new List<MenuItem>();
        while (r.Read()) list.Add(new MenuItem
        {
            Id = r.GetInt32(0), Name = r.GetString(1), Price = (decimal)r.GetDouble(2),
            CategoryId = r.GetInt32(3), CategoryName = r.GetString(4), Color = r.GetString(5),
            IsAvailable = r.GetInt32(6) == 1, SortOrder = r.GetInt32(7)
        });
        return list;
    }

    /// <summary>
    /// Uses the same insert-or-update rule as SaveCategory, based on Id 0. The new Id is read from
    /// last_insert_rowid on the same connection and written back to the item before it is stamped.
    /// </summary>
    public void SaveMenuItem(MenuItem item)
    {
        using var conn = Open();
        if (item.Id == 0)
            conn.ExecuteNonQuery("INSERT INTO MenuItems (Name, Price, CategoryId, Color, IsAvailable, SortOrder) VALUES (@n,@p,@c,@col,@a,@s)",
                new SqliteParameter("@n", item.Name), new SqliteParameter("@p", (double)item.Price), new SqliteParameter("@c", item.CategoryId),
                new SqliteParameter("@col", item.Color), new SqliteParameter("@a", item.IsAvailable ? 1 : 0), new SqliteParameter("@s", item.SortOrder));
        else
            conn.ExecuteNonQuery("UPDATE MenuItems SET Name=@n, Price=@p, CategoryId=@c, Color=@col, IsAvailable=@a, SortOrder=@s WHERE Id=@id",
                new SqliteParameter("@n", item.Name), new SqliteParameter("@p", (double)item.Price), new SqliteParameter("@c", item.CategoryId),
                new SqliteParameter("@col", item.Color), new SqliteParameter("@a", item.IsAvailable ? 1 : 0), new SqliteParameter("@s", item.SortOrder), new SqliteParameter("@id", item.Id));
        if (item.Id == 0) item.Id = (int)conn.ExecuteScalar<long>("SELECT last_insert_rowid()");
        MenuEdited("MenuItems", item.Id);
    }

    public void DeleteMenuItem(int id)
    {
        using var conn = Open();
        // This must run before the delete below, because it copies the OnlineId out of the row
        // that is about to go.
        Tombstone(conn, "MenuItems", "Id=@id", id);
        // Clean up junction tables before hard-deleting
        conn.ExecuteNonQuery("DELETE FROM ItemOptions WHERE MenuItemId=@id",
            new SqliteParameter("@id", id));
        conn.ExecuteNonQuery("DELETE FROM MenuItemOptionSets WHERE MenuItemId=@id",
            new SqliteParameter("@id", id));
        conn.ExecuteNonQuery("DELETE FROM MenuItems WHERE Id=@id", new SqliteParameter("@id", id));
        // Called with no table, because the item row no longer exists to stamp. Only the event is
        // raised.
        MenuEdited();
    }

    /// <summary>
    /// Empties the local menu. Every linked row in Categories, MenuItems and OptionSets is
    /// tombstoned first, so the deletions can be reported to the server.
    /// </summary>
    public void ClearAllMenuData()
    {
        using var conn = Open();
        foreach (var t in new[] { "Categories", "MenuItems", "OptionSets" }) TombstoneAll(conn, t);
        // Junction / option tables
        conn.ExecuteNonQuery("DELETE FROM MenuItemOptionSets");
        conn.ExecuteNonQuery("DELETE FROM ItemOptions");
        conn.ExecuteNonQuery("DELETE FROM MenuItems");
        conn.ExecuteNonQuery("DELETE FROM Categories");
        MenuEdited();
    }

    /// <summary>
    /// Merges online menu items (not yet imported) into the local DB.
    /// Returns counts of new categories, items, and option sets inserted.
    /// </summary>
    public (int cats, int items, int sets) MergeMenu(
        List<TouchPOS.Services.OnlineCategory> categories,
        List<TouchPOS.Services.OnlineItem>     items,
        List<TouchPOS.Services.OnlineOptionSet> optionSets)
    {
        // Adds only server rows whose online Id is not linked to a local row yet. Existing local
        // rows are never updated or removed. Every statement runs by itself, with no transaction
        // around the merge.
        using var conn = Open();

        // Pre-load existing OnlineId maps
        var existingCatMap = GetOnlineIdMap(conn, "Categories");
        var existingItemMap = GetOnlineIdMap(conn, "MenuItems");
        var existingSetMap  = GetOnlineIdMap(conn, "OptionSets");

        int catInserted = 0, itemInserted = 0, setInserted = 0;

        // 1. Insert any new categories
        var catMap = new Dictionary<int, int>(); // OnlineId → local Id
        foreach (var c in categories)
        {
            // An already linked category is not inserted again, but it still goes into catMap so
            // incoming items can find it.
            if (existingCatMap.TryGetValue(c.Id, out var localId))
            { catMap[c.Id] = localId; continue; }
            // The INSERT and the SELECT run as one command. ExecuteScalar returns the value of the
            // SELECT, which is the new row's Id on this connection.
            using var cmd = new SqliteCommand(
                "INSERT INTO Categories (Name, Color, SortOrder, OnlineId) VALUES (@n,@c,@s,@oid); SELECT last_insert_rowid();", conn);
            cmd.Parameters.AddWithValue("@n", c.Name);
            cmd.Parameters.AddWithValue("@c", c.Color);
            // New categories sort after the ones already linked. With 4 linked and none inserted
            // yet, the first new one gets SortOrder 4 and the next gets 5.
            cmd.Parameters.AddWithValue("@s", existingCatMap.Count + catInserted);
            cmd.Parameters.AddWithValue("@oid", c.Id);
            var newId = Convert.ToInt32(cmd.ExecuteScalar());
            catMap[c.Id] = newId;
            existingCatMap[c.Id] = newId;
            catInserted++;
        }

        // 2. Insert any new menu items
        var itemMap = new Dictionary<int, int>(); // OnlineId → local Id
        foreach (var i in items)
        {
            if (existingItemMap.TryGetValue(i.Id, out var localId))
            { itemMap[i.Id] = localId; continue; }
            // catMap holds only the categories in this call's list. An item whose category is
            // linked locally but missing from the list is skipped, as is an item whose category is
            // unknown.
            if (!catMap.TryGetValue(i.CategoryId, out var localCatId)) continue; // category not found
            using var cmd = new SqliteCommand(
                "INSERT INTO MenuItems (Name, Price, CategoryId, Color, IsAvailable, SortOrder, OnlineId) VALUES (@n,@p,@cat,@col,@a,@s,@oid); SELECT last_insert_rowid();", conn);
            cmd.Parameters.AddWithValue("@n", i.Name);
            cmd.Parameters.AddWithValue("@p", (double)i.Price);
            cmd.Parameters.AddWithValue("@cat", localCatId);
            cmd.Parameters.AddWithValue("@col", i.Color);
            cmd.Parameters.AddWithValue("@a", i.Available ? 1 : 0);
            // Uses the same numbering as categories: it continues from the count of linked items
            // plus those inserted so far in this call.
            cmd.Parameters.AddWithValue("@s", existingItemMap.Count + itemInserted);
            cmd.Parameters.AddWithValue("@oid", i.Id);
            var newId = Convert.ToInt32(cmd.ExecuteScalar());
            itemMap[i.Id] = newId;
            existingItemMap[i.Id] = newId;
            itemInserted++;
        }

        // Also map the items already linked here that this import doesn't list, so their set links resolve
        foreach (var kv in existingItemMap)
            if (!itemMap.ContainsKey(kv.Key)) itemMap[kv.Key] = kv.Value;

        // 3. Insert any new option sets and their links
        foreach (var s in optionSets)
        {
            // An option set that is already linked is reused as it is. Its name and choices are
            // left untouched, and only new item links are added below.
            int localSetId;
            if (existingSetMap.TryGetValue(s.Id, out var existingId))
            {
                localSetId = existingId;
            }
            else
            {
                using var sc = new SqliteCommand(
                    "INSERT INTO OptionSets (Name, OnlineId) VALUES (@n,@oid); SELECT last_insert_rowid();", conn);
                sc.Parameters.AddWithValue("@n", s.Name);
                sc.Parameters.AddWithValue("@oid", s.Id);
                localSetId = Convert.ToInt32(sc.ExecuteScalar());

                // Choices get SortOrder 0, 1, 2 and so on in the order the server lists them.
                int ocSort = 0;
                foreach (var oc in s.Items)
                {
                    using var ic = new SqliteCommand(
                        "INSERT INTO OptionSetItems (OptionSetId, Name, ExtraCharge, SortOrder) VALUES (@sid,@n,@ec,@s)", conn);
                    ic.Parameters.AddWithValue("@sid", localSetId);
                    ic.Parameters.AddWithValue("@n", oc.Name);
                    ic.Parameters.AddWithValue("@ec", (double)oc.ExtraCharge);
                    ic.Parameters.AddWithValue("@s", ocSort++);
                    ic.ExecuteNonQuery();
                }
                setInserted++;
            }

            // Link to menu items (INSERT OR IGNORE is idempotent)
            foreach (var onlineItemId in s.MenuItemIds)
            {
                // itemMap now covers both new items and items that were already linked. A server
                // item id with no local row is skipped silently.
                if (!itemMap.TryGetValue(onlineItemId, out var localItemId)) continue;
                using var lc = new SqliteCommand("INSERT OR IGNORE INTO MenuItemOptionSets (MenuItemId, OptionSetId) VALUES (@m,@s)", conn);
                lc.Parameters.AddWithValue("@m", localItemId);
                lc.Parameters.AddWithValue("@s", localSetId);
                lc.ExecuteNonQuery();
            }
        }

        // The counts include new rows only. Reused categories, items and sets are not counted.
        return (catInserted, itemInserted, setInserted);
    }

    /// <summary>Returns a map of OnlineId → local Id for all rows with OnlineId > 0.</summary>
    private static Dictionary<int, int> GetOnlineIdMap(SqliteConnection conn, string table)
    {
        var map = new Dictionary<int, int>();
        // The table name is pasted into the SQL, so only the fixed menu table names are passed. If
        // two local rows share an OnlineId, the one read last wins.
        using var cmd = new SqliteCommand($"SELECT Id, OnlineId FROM {table} WHERE OnlineId > 0", conn);
        using var r = cmd.ExecuteReader();
        while (r.Read()) map[r.GetInt32(1)] = r.GetInt32(0);
        return map;
    }

    /// <summary>
    /// Replaces the whole local menu with the given lists. Unlike the delete methods, it records no
    /// tombstones, stamps no LastLocalEditAt and raises no event. Every statement runs on its own,
    /// with no surrounding transaction.
    /// </summary>
    public void ImportMenu(List<TouchPOS.Services.OnlineCategory> categories,
                           List<TouchPOS.Services.OnlineItem>     items,
                           List<TouchPOS.Services.OnlineOptionSet> optionSets)
    {
        using var conn = Open();

        // ── Clear existing menu data ─────────────────────────────────────
        // Delete in dependency order (children before parents)
        new SqliteCommand("DELETE FROM MenuItemOptionSets", conn).ExecuteNonQuery();
        new SqliteCommand("DELETE FROM OptionSetItems",     conn).ExecuteNonQuery();
        new SqliteCommand("DELETE FROM OptionSets",         conn).ExecuteNonQuery();
        new SqliteCommand("DELETE FROM ItemOptions",        conn).ExecuteNonQuery();
        new SqliteCommand("DELETE FROM MenuItems",          conn).ExecuteNonQuery();
        new SqliteCommand("DELETE FROM Categories",         conn).ExecuteNonQuery();

        // ── Re-insert categories ─────────────────────────────────────────
        var catMap = new Dictionary<int, int>(); // OnlineId → local Id
        // Categories, items and option-set choices all take their SortOrder from their position in
        // the incoming list, starting at 0.
        int sort = 0;
        foreach (var c in categories)
        {
            using var cmd = new SqliteCommand(
                "INSERT INTO Categories (Name, Color, SortOrder, OnlineId) VALUES (@n,@c,@s,@oid); SELECT last_insert_rowid();",
                conn);
            cmd.Parameters.AddWithValue("@n",   c.Name);
            cmd.Parameters.AddWithValue("@c",   c.Color);
            cmd.Parameters.AddWithValue("@s",   sort++);
            cmd.Parameters.AddWithValue("@oid", c.Id);
            catMap[c.Id] = Convert.ToInt32(cmd.ExecuteScalar());
        }

        // ── Re-insert menu items ─────────────────────────────────────────
        var itemMap = new Dictionary<int, int>(); // OnlineId → local Id
        sort = 0;
        foreach (var i in items)
        {
            // An item whose category is not in this call's category list is dropped, so its
            // option-set links below are skipped too.
            if (!catMap.TryGetValue(i.CategoryId, out var localCatId)) continue;
            using var cmd = new SqliteCommand(
                "INSERT INTO MenuItems (Name, Price, CategoryId, Color, IsAvailable, SortOrder, OnlineId) VALUES (@n,@p,@cat,@col,@a,@s,@oid); SELECT last_insert_rowid();",
                conn);
            cmd.Parameters.AddWithValue("@n",   i.Name);
            cmd.Parameters.AddWithValue("@p",   (double)i.Price);
            cmd.Parameters.AddWithValue("@cat", localCatId);
            cmd.Parameters.AddWithValue("@col", i.Color);
            cmd.Parameters.AddWithValue("@a",   i.Available ? 1 : 0);
            cmd.Parameters.AddWithValue("@s",   sort++);
            cmd.Parameters.AddWithValue("@oid", i.Id);
            itemMap[i.Id] = Convert.ToInt32(cmd.ExecuteScalar());
        }

        // ── Re-insert option sets + option items + junction rows ─────────
        sort = 0;
        foreach (var s in optionSets)
        {
            // Option sets are inserted without a Color, so they take the column default until they
            // are edited.
            using var sc = new SqliteCommand(
                "INSERT INTO OptionSets (Name, OnlineId) VALUES (@n,@oid); SELECT last_insert_rowid();",
                conn);
            sc.Parameters.AddWithValue("@n",   s.Name);
            sc.Parameters.AddWithValue("@oid", s.Id);
            var localSetId = Convert.ToInt32(sc.ExecuteScalar());

            int ocSort = 0;
            foreach (var oc in s.Items)
            {
                using var ic = new SqliteCommand(
                    "INSERT INTO OptionSetItems (OptionSetId, Name, ExtraCharge, SortOrder) VALUES (@sid,@n,@ec,@s)",
                    conn);
                ic.Parameters.AddWithValue("@sid", localSetId);
                ic.Parameters.AddWithValue("@n",   oc.Name);
                ic.Parameters.AddWithValue("@ec",  (double)oc.ExtraCharge);
                ic.Parameters.AddWithValue("@s",   ocSort++);
                ic.ExecuteNonQuery();
            }

            foreach (var onlineItemId in s.MenuItemIds)
            {
                // Links only to items inserted in this call. INSERT OR IGNORE keeps a set that
                // lists the same item twice from failing on the composite primary key.
                if (!itemMap.TryGetValue(onlineItemId, out var localItemId)) continue;
                using var lc = new SqliteCommand(
                    "INSERT OR IGNORE INTO MenuItemOptionSets (MenuItemId, OptionSetId) VALUES (@m,@s)",
                    conn);
                lc.Parameters.AddWithValue("@m", localItemId);
                lc.Parameters.AddWithValue("@s", localSetId);
                lc.ExecuteNonQuery();
            }
        }
    }

    // ── Tables ────────────────────────────────────────────────────────
    public List<TouchPOS.Models.Table> GetTables()
    {
        using var conn = Open();
        // Tables are returned in grid order, row by row and then column by column, which is how
        // the seed data lays them out.
        using var cmd = new SqliteCommand("SELECT Id, Name, Status, Covers, GridRow, GridColumn FROM Tables ORDER BY GridRow, GridColumn", conn);
        using var r = cmd.ExecuteReader();
        var list = new List<TouchPOS.Models.Table>();
        while (r.Read()) list.Add(new TouchPOS.Models.Table
        {
            Id = r.GetInt32(0), Name = r.GetString(1),
            Status = (TableStatus)r.GetInt32(2), Covers = r.GetInt32(3),
            GridRow = r.GetInt32(4), GridColumn = r.GetInt32(5)
        });
        return list;
    }

    /// <summary>
    /// An Id of 0 inserts a new table. The new Id is not written back to the object, unlike
    /// SaveCategory and SaveMenuItem.
    /// </summary>
    public void SaveTable(TouchPOS.Models.Table t)
    {
        using var conn = Open();
        if (t.Id == 0)
            conn.ExecuteNonQuery("INSERT INTO Tables (Name, Status, Covers, GridRow, GridColumn) VALUES (@n,@st,@cv,@r,@c)",
                new SqliteParameter("@n", t.Name), new SqliteParameter("@st", (int)t.Status),
                new SqliteParameter("@cv", t.Covers), new SqliteParameter("@r", t.GridRow), new SqliteParameter("@c", t.GridColumn));
        else
            conn.ExecuteNonQuery("UPDATE Tables SET Name=@n, Status=@st, Covers=@cv, GridRow=@r, GridColumn=@c WHERE Id=@id",
                new SqliteParameter("@n", t.Name), new SqliteParameter("@st", (int)t.Status),
                new SqliteParameter("@cv", t.Covers), new SqliteParameter("@r", t.GridRow), new SqliteParameter("@c", t.GridColumn), new SqliteParameter("@id", t.Id));
    }

    public void DeleteTable(int id)
    {
        using var conn = Open();
        // Only the table row is removed. Orders refer to tables by the text in TableNumber, not by
        // Id, so existing orders keep their table name.
        conn.ExecuteNonQuery("DELETE FROM Tables WHERE Id=@id", new SqliteParameter("@id", id));
    }

    // ── Customers ──────────────────────────────────────────────────────
    public List<Customer> SearchCustomers(string query)
    {
        // Looks for the query text anywhere in the name or phone number. Postcodes are compared
        // with spaces removed and in upper case on both sides, so "ab1 2cd" becomes the pattern
        // "%AB12CD%". An empty query becomes "%%", which matches every customer, and the result is
        // capped at 30 rows sorted by name.
        using var conn = Open();
        var q   = query.Trim();
        var pct = $"%{q}%";
        var pc  = $"%{q.Replace(" ", "").ToUpper()}%";
        using var cmd = new SqliteCommand("""
            SELECT Id, Name, Phone, Postcode, HouseNumber, Street, Town, Notes, CreatedAt
            FROM Customers
            WHERE Name LIKE @q OR Phone LIKE @q
               OR REPLACE(UPPER(Postcode), ' ', '') LIKE @qpc
            ORDER BY Name LIMIT 30
        """, conn);
        cmd.Parameters.AddWithValue("@q",   pct);
        cmd.Parameters.AddWithValue("@qpc", pc);
        using var r = cmd.ExecuteReader();
        var list = new List<Customer>();
        while (r.Read()) list.Add(MapCustomer(r));
        return list;
    }

    public Customer? GetCustomer(int id)
    {
        using var conn = Open();
        using var cmd  = new SqliteCommand(
            "SELECT Id,Name,Phone,Postcode,HouseNumber,Street,Town,Notes,CreatedAt FROM Customers WHERE Id=@id", conn);
        cmd.Parameters.AddWithValue("@id", id);
        using var r = cmd.ExecuteReader();
        // Returns null when no customer has this Id.
        return r.Read() ? MapCustomer(r) : null;
    }

    /// <summary>
    /// Inserts when Id is 0 and then reads last_insert_rowid inside the same transaction to fill in
    /// c.Id. Otherwise it updates the existing row. An update leaves CreatedAt as first stored.
    /// </summary>
    public void SaveCustomer(Customer c)
    {
        using var conn = Open();
        using var tx   = conn.BeginTransaction();
        if (c.Id == 0)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = """
                    INSERT INTO Customers (Name, Phone, Postcode, HouseNumber, Street, Town, Notes, CreatedAt)
                    VALUES (@n, @ph, @pc, @hn, @st, @tw, @no, @ca)
                """;
                cmd.Parameters.AddWithValue("@n",  c.Name);
                cmd.Parameters.AddWithValue("@ph", c.Phone);
                cmd.Parameters.AddWithValue("@pc", c.Postcode);
                cmd.Parameters.AddWithValue("@hn", c.HouseNumber);
                cmd.Parameters.AddWithValue("@st", c.Street);
                cmd.Parameters.AddWithValue("@tw", c.Town);
                cmd.Parameters.AddWithValue("@no", c.Notes);
                // The "o" round-trip format keeps a sortable ISO timestamp that DateTime.Parse in
                // MapCustomer can read back.
                cmd.Parameters.AddWithValue("@ca", c.CreatedAt.ToString("o"));
                cmd.ExecuteNonQuery();
            }
            using var idCmd = conn.CreateCommand();
            idCmd.Transaction = tx;
            idCmd.CommandText = "SELECT last_insert_rowid()";
            // last_insert_rowid comes back as a 64-bit value and is narrowed to int like the other
            // Ids in this class.
            c.Id = (int)(long)idCmd.ExecuteScalar()!;
        }
        else
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = """
                UPDATE Customers SET Name=@n, Phone=@ph, Postcode=@pc,
                    HouseNumber=@hn, Street=@st, Town=@tw, Notes=@no
                WHERE Id=@id
            """;
            cmd.Parameters.AddWithValue("@n",  c.Name);
            cmd.Parameters.AddWithValue("@ph", c.Phone);
            cmd.Parameters.AddWithValue("@pc", c.Postcode);
            cmd.Parameters.AddWithValue("@hn", c.HouseNumber);
            cmd.Parameters.AddWithValue("@st", c.Street);
            cmd.Parameters.AddWithValue("@tw", c.Town);
            cmd.Parameters.AddWithValue("@no", c.Notes);
            cmd.Parameters.AddWithValue("@id", c.Id);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>
    /// Reads the nine columns in the order the customer queries select them. Null text columns
    /// become empty strings, and a null CreatedAt becomes the current local time.
    /// </summary>
    private static Customer MapCustomer(SqliteDataReader r) => new()
    {
        Id          = r.GetInt32(0),
        Name        = r.GetString(1),
        Phone       = r.GetString(2),
        Postcode    = r.IsDBNull(3) ? "" : r.GetString(3),
        HouseNumber = r.IsDBNull(4) ? "" : r.GetString(4),
        Street      = r.IsDBNull(5) ? "" : r.GetString(5),
        Town        = r.IsDBNull(6) ? "" : r.GetString(6),
        Notes       = r.IsDBNull(7) ? "" : r.GetString(7),
        CreatedAt   = r.IsDBNull(8) ? DateTime.Now : DateTime.Parse(r.GetString(8)),
    };

    // ── Postcodes ──────────────────────────────────────────────────────
    public List<PostcodeEntry> SearchPostcodes(string query)
    {
        using var conn = Open();
        // The query is trimmed and upper-cased once. Both branches compare it with upper-cased
        // columns, so matching ignores case.
        var q = query.Trim().ToUpperInvariant();
        // A query without any digit is treated as a town or street name. A query with a digit is
        // treated as the start of a postcode.
        if (!q.Any(char.IsDigit))
        {
            // Name searches need at least three characters. Shorter input returns an empty list
            // before anything is queried.
            if (q.Length < 3) return new();
            using var cmd = new SqliteCommand("""
                SELECT Street, Postcode, Town FROM Postcodes WHERE UPPER(Town) LIKE @t OR UPPER(Street) LIKE @s
                UNION SELECT Street, Postcode, Town FROM AddedPostcodes WHERE UPPER(Town) LIKE @t OR UPPER(Street) LIKE @s
                ORDER BY Town, Street, Postcode LIMIT 150
            """, conn);
            // The town must start with the text, while the street may contain it anywhere. For
            // "MAI", town uses "MAI%" and street uses "%MAI%". UNION merges identical rows found
            // in both tables.
            cmd.Parameters.AddWithValue("@t", q + "%");
            cmd.Parameters.AddWithValue("@s", "%" + q + "%");
            using var r = cmd.ExecuteReader();
            var list = new List<PostcodeEntry>();
            while (r.Read()) list.Add(new PostcodeEntry(r.GetString(0), r.GetString(1), r.GetString(2)));
            return list;
        }
        using var prefixCmd = new SqliteCommand("""
            SELECT Street, Postcode, Town FROM Postcodes WHERE REPLACE(UPPER(Postcode), ' ', '') LIKE @q
            UNION SELECT Street, Postcode, Town FROM AddedPostcodes WHERE REPLACE(UPPER(Postcode), ' ', '') LIKE @q
            ORDER BY Street LIMIT 60
        """, conn);
        // Spaces are removed from both sides, so "ab1 2" and "AB12" both become the prefix
        // "AB12%". Up to 60 rows come back, ordered by street.
        prefixCmd.Parameters.AddWithValue("@q", q.Replace(" ", "") + "%");
        using var prefixReader = prefixCmd.ExecuteReader();
        var prefixList = new List<PostcodeEntry>();
        while (prefixReader.Read()) prefixList.Add(new PostcodeEntry(prefixReader.GetString(0), prefixReader.GetString(1), prefixReader.GetString(2)));
        return prefixList;
    }

    /// <summary>Remembers a street/postcode typed in on the till if neither list has it yet.</summary>
    public void AddPostcodeIfNew(string street, string postcode, string town)
    {
        // The postcode is normalised only for the duplicate check. A blank postcode or street
        // returns before any connection is opened.
        var normalised = postcode.Replace(" ", "").ToUpperInvariant();
        if (normalised.Length == 0 || street.Trim().Length == 0) return;
        using var conn = Open();
        // The sum is positive when either the imported list or the added list already has this
        // postcode and street. Postcodes are compared without spaces and streets without case.
        using (var check = new SqliteCommand("""
            SELECT (SELECT COUNT(*) FROM Postcodes WHERE REPLACE(UPPER(Postcode),' ','') = @p AND UPPER(Street) = UPPER(@s))
                 + (SELECT COUNT(*) FROM AddedPostcodes WHERE REPLACE(UPPER(Postcode),' ','') = @p AND UPPER(Street) = UPPER(@s))
        """, conn))
        {
            check.Parameters.AddWithValue("@p", normalised);
            check.Parameters.AddWithValue("@s", street.Trim());
            if (Convert.ToInt64(check.ExecuteScalar()) > 0) return;
        }
        using var cmd = new SqliteCommand("INSERT INTO AddedPostcodes (Street, Postcode, Town, CreatedAt) VALUES (@s, @p, @t, @c)", conn);
        cmd.Parameters.AddWithValue("@s", street.Trim());
        // The stored postcode keeps its inner spaces but is trimmed and upper-cased, so " ab1 2cd
        // " is stored as "AB1 2CD".
        cmd.Parameters.AddWithValue("@p", postcode.Trim().ToUpperInvariant());
        cmd.Parameters.AddWithValue("@t", town.Trim());
        cmd.Parameters.AddWithValue("@c", DateTime.Now.ToString("o"));
        cmd.ExecuteNonQuery();
    }

    // ── Item Options ───────────────────────────────────────────────────
    /// <summary>Returns all options for a menu item, sourced from any attached option sets.</summary>
    public List<ItemOption> GetItemOptions(int menuItemId)
    {
        // Options come only from option sets linked through MenuItemOptionSets. The ItemOptions
        // table is not read here. Rows are ordered by set Id first, so each set's choices stay
        // together in their SortOrder.
        using var conn = Open();
        using var cmd = new SqliteCommand("""
            SELECT osi.Id, osi.OptionSetId, osi.Name, osi.ExtraCharge,
                   COALESCE(s.Color,'#2A2A4A'), s.Name
            FROM   OptionSetItems osi
            JOIN   MenuItemOptionSets mios ON mios.OptionSetId = osi.OptionSetId
            JOIN   OptionSets s            ON s.Id = osi.OptionSetId
            WHERE  mios.MenuItemId = @id
            ORDER  BY osi.OptionSetId, osi.SortOrder, osi.Id
        """, conn);
        cmd.Parameters.AddWithValue("@id", menuItemId);
        using var r = cmd.ExecuteReader();
        var list = new List<ItemOption>();
        while (r.Read()) list.Add(new ItemOption
        {
            Id          = r.GetInt32(0),
            OptionSetId = r.GetInt32(1),
            Name        = r.GetString(2),
            ExtraCharge = (decimal)r.GetDouble(3),
            SetColor    = r.GetString(4),
            SetName     = r.GetString(5),
        });
        return list;
    }

    // ── Option Sets ────────────────────────────────────────────────────
    public List<OptionSet> GetOptionSets()
    {
        using var conn = Open();
        // Each set comes with the number of its choices from a correlated count, so a set with no
        // choices shows 0. Sets are sorted by name.
        using var cmd  = new SqliteCommand("""
            SELECT s.Id, s.Name, COALESCE(s.Color,'#2A2A4A'),
                   (SELECT COUNT(*) FROM OptionSetItems WHERE OptionSetId = s.Id) AS Cnt
            FROM   OptionSets s ORDER BY s.Name
        """, conn);
        using var r = cmd.ExecuteReader();
        var list = new List<OptionSet>();
        while (r.Read()) list.Add(new OptionSet { Id = r.GetInt32(0), Name = r.GetString(1), Color = r.GetString(2), OptionCount = r.GetInt32(3) });
        return list;
    }

    /// <summary>
    /// Uses the Id-0 insert rule, filling in s.Id from last_insert_rowid. The set is then stamped
    /// so a later server pull can keep the local edit.
    /// </summary>
    public void SaveOptionSet(OptionSet s)
    {
        using var conn = Open();
        if (s.Id == 0)
        {
            conn.ExecuteNonQuery("INSERT INTO OptionSets (Name, Color) VALUES (@n, @c)",
                new SqliteParameter("@n", s.Name), new SqliteParameter("@c", s.Color));
            s.Id = (int)conn.ExecuteScalar<long>("SELECT last_insert_rowid()");
        }
        else
            conn.ExecuteNonQuery("UPDATE OptionSets SET Name=@n, Color=@c WHERE Id=@id",
                new SqliteParameter("@n", s.Name), new SqliteParameter("@c", s.Color), new SqliteParameter("@id", s.Id));
        MenuEdited("OptionSets", s.Id);
    }

    public void DeleteOptionSet(int id)
    {
        using var conn = Open();
        // The set's OnlineId is tombstoned before the transaction deletes the row. Item links and
        // choices are deleted before the set itself.
        Tombstone(conn, "OptionSets", "Id=@id", id);
        using var tx = conn.BeginTransaction();
        foreach (var sql in new[]
        {
            "DELETE FROM MenuItemOptionSets WHERE OptionSetId=@id",
            "DELETE FROM OptionSetItems      WHERE OptionSetId=@id",
            "DELETE FROM OptionSets          WHERE Id=@id"
        })
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
        MenuEdited();
    }

    public List<ItemOption> GetOptionSetItems(int optionSetId)
    {
        using var conn = Open();
        // Choices come back in SortOrder and then Id order, with no set colour or name, unlike
        // GetItemOptions.
        using var cmd  = new SqliteCommand("SELECT Id, OptionSetId, Name, ExtraCharge FROM OptionSetItems WHERE OptionSetId=@id ORDER BY SortOrder, Id", conn);
        cmd.Parameters.AddWithValue("@id", optionSetId);
        using var r = cmd.ExecuteReader();
        var list = new List<ItemOption>();
        while (r.Read()) list.Add(new ItemOption { Id = r.GetInt32(0), OptionSetId = r.GetInt32(1), Name = r.GetString(2), ExtraCharge = (decimal)r.GetDouble(3) });
        return list;
    }

    /// <summary>
    /// A new choice is inserted with the SortOrder default of 0. An update changes only the name
    /// and charge, so a choice cannot be moved to another set here.
    /// </summary>
    public void SaveOptionSetItem(ItemOption opt)
    {
        using var conn = Open();
        if (opt.Id == 0)
            conn.ExecuteNonQuery("INSERT INTO OptionSetItems (OptionSetId, Name, ExtraCharge) VALUES (@s, @n, @c)",
                new SqliteParameter("@s", opt.OptionSetId), new SqliteParameter("@n", opt.Name), new SqliteParameter("@c", (double)opt.ExtraCharge));
        else
            conn.ExecuteNonQuery("UPDATE OptionSetItems SET Name=@n, ExtraCharge=@c WHERE Id=@id",
                new SqliteParameter("@n", opt.Name), new SqliteParameter("@c", (double)opt.ExtraCharge), new SqliteParameter("@id", opt.Id));
        // The stamp goes on the parent set, not the choice, because option-set edits are tracked
        // per set.
        MenuEdited("OptionSets", opt.OptionSetId);
    }

    public void DeleteOptionSetItem(int id)
    {
        using var conn = Open();
        // Capture the parent set before deleting so the server can re-sync it
        var parentId = (int)conn.ExecuteScalar<long>(
            "SELECT COALESCE((SELECT OptionSetId FROM OptionSetItems WHERE Id=@id), 0)",
            new SqliteParameter("@id", id));
        conn.ExecuteNonQuery("DELETE FROM OptionSetItems WHERE Id=@id", new SqliteParameter("@id", id));
        MenuEdited("OptionSets", parentId);
    }

    // ── Menu Item ↔ Option Set assignments ───────────────────────────
    public List<OptionSet> GetAttachedOptionSets(int menuItemId)
    {
        using var conn = Open();
        // Lists the sets linked to the item, sorted by name. GetAvailableOptionSets returns the
        // rest, so each set appears in exactly one of the two lists for a given item.
        using var cmd  = new SqliteCommand("""
            SELECT s.Id, s.Name, COALESCE(s.Color,'#2A2A4A'),
                   (SELECT COUNT(*) FROM OptionSetItems WHERE OptionSetId = s.Id) AS Cnt
            FROM   OptionSets s
            JOIN   MenuItemOptionSets mios ON mios.OptionSetId = s.Id
            WHERE  mios.MenuItemId = @id ORDER BY s.Name
        """, conn);
        cmd.Parameters.AddWithValue("@id", menuItemId);
        using var r = cmd.ExecuteReader();
        var list = new List<OptionSet>();
        while (r.Read()) list.Add(new OptionSet { Id = r.GetInt32(0), Name = r.GetString(1), Color = r.GetString(2), OptionCount = r.GetInt32(3) });
        return list;
    }

    public List<OptionSet> GetAvailableOptionSets(int menuItemId)
    {
        using var conn = Open();
        using var cmd  = new SqliteCommand("""
            SELECT s.Id, s.Name, COALESCE(s.Color,'#2A2A4A'),
                   (SELECT COUNT(*) FROM OptionSetItems WHERE OptionSetId = s.Id) AS Cnt
            FROM   OptionSets s
            WHERE  s.Id NOT IN (SELECT OptionSetId FROM MenuItemOptionSets WHERE MenuItemId = @id)
            ORDER  BY s.Name
        """, conn);
        cmd.Parameters.AddWithValue("@id", menuItemId);
        using var r = cmd.ExecuteReader();
        var list = new List<OptionSet>();
        while (r.Read()) list.Add(new OptionSet { Id = r.GetInt32(0), Name = r.GetString(1), Color = r.GetString(2), OptionCount = r.GetInt32(3) });
        return list;
    }

    public void AttachOptionSet(int menuItemId, int optionSetId)
    {
        using var conn = Open();
        // The composite primary key together with INSERT OR IGNORE makes attaching the same set
        // twice a no-op. The item, not the set, is stamped as edited.
        conn.ExecuteNonQuery("INSERT OR IGNORE INTO MenuItemOptionSets (MenuItemId, OptionSetId) VALUES (@m, @s)",
            new SqliteParameter("@m", menuItemId), new SqliteParameter("@s", optionSetId));
        MenuEdited("MenuItems", menuItemId);
    }

    public void DetachOptionSet(int menuItemId, int optionSetId)
    {
        using var conn = Open();
        // Removes only the link. The set and its choices stay, and the item is stamped so the
        // change is pushed.
        conn.ExecuteNonQuery("DELETE FROM MenuItemOptionSets WHERE MenuItemId=@m AND OptionSetId=@s",
            new SqliteParameter("@m", menuItemId), new SqliteParameter("@s", optionSetId));
        MenuEdited("MenuItems", menuItemId);
    }

    // Legacy shims kept for any remaining callers
    public void SaveItemOption(ItemOption opt) => SaveOptionSetItem(opt);
    public void DeleteItemOption(int id)        => DeleteOptionSetItem(id);

    // ── Delivery Areas ─────────────────────────────────────────────────
    public List<DeliveryArea> GetDeliveryAreas()
    {
        using var conn = Open();
        // Areas are ordered by prefix text. GetDeliveryChargeForPostcode keeps this order among
        // prefixes of equal length.
        using var cmd  = new SqliteCommand("SELECT Id, Name, PostcodePrefix, Charge FROM DeliveryAreas ORDER BY PostcodePrefix", conn);
        using var r    = cmd.ExecuteReader();
        var list = new List<DeliveryArea>();
        while (r.Read()) list.Add(new DeliveryArea
        {
            Id             = r.GetInt32(0),
            Name           = r.GetString(1),
            PostcodePrefix = r.GetString(2),
            Charge         = (decimal)r.GetDouble(3),
        });
        return list;
    }

    /// <summary>
    /// Prefixes are stored trimmed and upper-cased, but spaces inside them are kept. The lookup
    /// removes those spaces when it compares.
    /// </summary>
    public void SaveDeliveryArea(DeliveryArea area)
    {
        using var conn = Open();
        if (area.Id == 0)
            conn.ExecuteNonQuery("INSERT INTO DeliveryAreas (Name, PostcodePrefix, Charge) VALUES (@n, @p, @c)",
                new SqliteParameter("@n", area.Name),
                new SqliteParameter("@p", area.PostcodePrefix.Trim().ToUpper()),
                new SqliteParameter("@c", (double)area.Charge));
        else
            conn.ExecuteNonQuery("UPDATE DeliveryAreas SET Name=@n, PostcodePrefix=@p, Charge=@c WHERE Id=@id",
                new SqliteParameter("@n", area.Name),
                new SqliteParameter("@p", area.PostcodePrefix.Trim().ToUpper()),
                new SqliteParameter("@c", (double)area.Charge),
                new SqliteParameter("@id", area.Id));
    }

    public void DeleteDeliveryArea(int id)
    {
        using var conn = Open();
        conn.ExecuteNonQuery("DELETE FROM DeliveryAreas WHERE Id=@id", new SqliteParameter("@id", id));
    }

    /// <summary>Returns the delivery charge for a postcode by prefix matching (longest match wins),
    /// or null if no area covers the postcode.</summary>
    public decimal? GetDeliveryChargeForPostcode(string postcode)
    {
        // Blank or whitespace-only input returns null without reading any areas.
        if (string.IsNullOrWhiteSpace(postcode)) return null;
        // Normalise: remove spaces, uppercase
        var normalised = postcode.Trim().Replace(" ", "").ToUpper();
        // GetDeliveryAreas opens its own connection. This method opens none of its own.
        var areas = GetDeliveryAreas();
        // Find the area whose prefix is the longest match
        var match = areas
            .Where(a => {
                // Both the prefix and the postcode are compared with spaces removed and in upper
                // case.
                var p = a.PostcodePrefix.Replace(" ", "").ToUpper();
                if (!normalised.StartsWith(p)) return false;
                if (normalised.Length == p.Length) return true; // exact match always OK
                // With areas "AB1" and "AB12", "AB12 3CD" becomes "AB123CD". Both prefixes are
                // followed by a digit, so both match and the longer "AB12" wins. "AB1 2CD" becomes
                // "AB12CD", where "AB12" is followed by 'C', so only "AB1" matches.
                char next = normalised[p.Length];
                // A longer postcode only matches when the prefix is followed by a digit
                return char.IsDigit(next);
            })
            .OrderByDescending(a => a.PostcodePrefix.Replace(" ", "").Length)
            .FirstOrDefault();
        return match?.Charge; // null if no area matches
    }

    // ── Orders ─────────────────────────────────────────────────────────
    public int SaveOrder(Order order)
    {
        // If the order already has a DB id (reopened from a table), update in-place
        if (order.Id > 0) return UpdateOpenOrder(order);

        // The order row, its daily number and all of its lines are written in one transaction, so
        // other connections see either the whole order or none of it.
        using var conn = Open();
        using var tx = conn.BeginTransaction();

        int orderId;
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = """
                INSERT INTO Orders
                    (CreatedAt, CompletedAt, OrderType, TableNumber, CustomerId, CustomerName, CustomerPhone,
                     DeliveryAddress, DeliveryCharge, ClerkName, TaxRate, DiscountAmount, AmountPaid, PaymentMethod, Status,
                     DriverId, DriverName, KitchenNote)
                VALUES
                    (@ca,@co,@ot,@tn,@cid,@cn,@cph,@da,@dc,@cl,@tr,@disc,@ap,@pm,@st,@did,@dn,@kn)
            """;
            // Timestamps use the "o" round-trip format. The daily-number and report queries rely
            // on its first ten characters being the yyyy-MM-dd date.
            cmd.Parameters.AddWithValue("@ca",   order.CreatedAt.ToString("o"));
            cmd.Parameters.AddWithValue("@co",   order.CompletedAt.HasValue ? (object)order.CompletedAt.Value.ToString("o") : DBNull.Value);
            cmd.Parameters.AddWithValue("@ot",   (int)order.OrderType);
            cmd.Parameters.AddWithValue("@tn",   order.TableNumber);
            cmd.Parameters.AddWithValue("@cid",  order.CustomerId.HasValue ? (object)order.CustomerId.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("@cn",   order.CustomerName);
            cmd.Parameters.AddWithValue("@cph",  order.CustomerPhone);
            cmd.Parameters.AddWithValue("@da",   order.DeliveryAddress);
            cmd.Parameters.AddWithValue("@dc",   (double)order.DeliveryCharge);
            cmd.Parameters.AddWithValue("@cl",   order.ClerkName);
            cmd.Parameters.AddWithValue("@tr",   (double)order.TaxRate);
            cmd.Parameters.AddWithValue("@disc", (double)order.DiscountAmount);
            cmd.Parameters.AddWithValue("@ap",   (double)order.AmountPaid);
            cmd.Parameters.AddWithValue("@pm",   (int)order.PaymentMethod);
            cmd.Parameters.AddWithValue("@st",   (int)order.Status);
            cmd.Parameters.AddWithValue("@did",  order.DriverId.HasValue ? (object)order.DriverId.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("@dn",   order.DriverName);
            cmd.Parameters.AddWithValue("@kn",   order.KitchenNote);
            // SyncPending and RestaurantSyncPending are not set here, so their column defaults of
            // 1 put the new order in both upload queues. Those queues only pick it up once Status
            // is 1.
            cmd.ExecuteNonQuery();
        }

        using (var cmd = conn.CreateCommand())
        { cmd.Transaction = tx; cmd.CommandText = "SELECT last_insert_rowid()"; orderId = (int)(long)cmd.ExecuteScalar()!; }

        // Assign daily number: next number today for non-archived orders
        int dailyNum;
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            // Takes the highest DailyNumber among today's orders that are not yet Z-reported and
            // adds one. If today's unreported orders carry 1 to 7, the new one gets 8. After
            // MarkZReported flags them, the next order starts again at 1. The new row is excluded
            // while its own number is still the default 0.
            cmd.CommandText = """
                SELECT COALESCE(MAX(DailyNumber), 0) + 1
                FROM Orders
                WHERE ZReported=0
                  AND Id != @id
                  AND substr(CreatedAt,1,10)=@today
            """;
            cmd.Parameters.AddWithValue("@id",    orderId);
            // The day comes from the order's CreatedAt, not from the clock, so it matches the
            // substr of the stored timestamp.
            cmd.Parameters.AddWithValue("@today", order.CreatedAt.ToString("yyyy-MM-dd"));
            dailyNum = (int)(long)cmd.ExecuteScalar()!;
        }
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "UPDATE Orders SET DailyNumber=@dn WHERE Id=@id";
            cmd.Parameters.AddWithValue("@dn", dailyNum);
            cmd.Parameters.AddWithValue("@id", orderId);
            cmd.ExecuteNonQuery();
        }
        // The number is copied onto the order object before the commit, so the caller can print it
        // without reading the order back.
        order.DailyNumber = dailyNum;

        foreach (var item in order.Items)
        {
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = """
                INSERT INTO OrderItems (OrderId, MenuItemId, Name, UnitPrice, Quantity, Notes, Options, OptionsCharge)
                VALUES (@oid,@mid,@n,@up,@q,@notes,@opts,@oc)
            """;
            cmd.Parameters.AddWithValue("@oid",   orderId);
            cmd.Parameters.AddWithValue("@mid",   item.MenuItemId);
            cmd.Parameters.AddWithValue("@n",     item.Name);
            cmd.Parameters.AddWithValue("@up",    (double)item.UnitPrice);
            cmd.Parameters.AddWithValue("@q",     item.Quantity);
            cmd.Parameters.AddWithValue("@notes", (object?)item.Notes ?? DBNull.Value);
            // Options are stored comma-joined, for example "Large,No ice". GetFullOrder splits
            // them on commas and trims each part to rebuild the list.
            cmd.Parameters.AddWithValue("@opts",  string.Join(",", item.Options));
            cmd.Parameters.AddWithValue("@oc",    (double)item.OptionsCharge);
            cmd.ExecuteNonQuery();
        }
        }

        tx.Commit();
        // order.Id is set only after the commit succeeds, so a failed save leaves the order
        // looking unsaved.
        order.Id = orderId;
        return orderId;
    }

    /// <summary>
    /// Overwrites every header field of an order that already exists except CreatedAt and
    /// DailyNumber, so a reopened order keeps its date and number. The sync flags are left as they
    /// are.
    /// </summary>
    private int UpdateOpenOrder(Order order)
    {
        using var conn = Open();
        using var tx   = conn.BeginTransaction();

        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = """
                UPDATE Orders SET
                    CompletedAt=@co, OrderType=@ot, TableNumber=@tn, CustomerId=@cid,
                    CustomerName=@cn, CustomerPhone=@cph, DeliveryAddress=@da, DeliveryCharge=@dc,
                    ClerkName=@cl, TaxRate=@tr, DiscountAmount=@disc, AmountPaid=@ap,
                    PaymentMethod=@pm, Status=@st, DriverId=@did, DriverName=@dn, KitchenNote=@kn
                WHERE Id=@id
            """;
            cmd.Parameters.AddWithValue("@co",   order.CompletedAt.HasValue ? (object)order.CompletedAt.Value.ToString("o") : DBNull.Value);
            cmd.Parameters.AddWithValue("@ot",   (int)order.OrderType);
            cmd.Parameters.AddWithValue("@tn",   order.TableNumber);
            cmd.Parameters.AddWithValue("@cid",  order.CustomerId.HasValue ? (object)order.CustomerId.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("@cn",   order.CustomerName);
            cmd.Parameters.AddWithValue("@cph",  order.CustomerPhone);
            cmd.Parameters.AddWithValue("@da",   order.DeliveryAddress);
            cmd.Parameters.AddWithValue("@dc",   (double)order.DeliveryCharge);
            cmd.Parameters.AddWithValue("@cl",   order.ClerkName);
            cmd.Parameters.AddWithValue("@tr",   (double)order.TaxRate);
            cmd.Parameters.AddWithValue("@disc", (double)order.DiscountAmount);
            cmd.Parameters.AddWithValue("@ap",   (double)order.AmountPaid);
            cmd.Parameters.AddWithValue("@pm",   (int)order.PaymentMethod);
            cmd.Parameters.AddWithValue("@st",   (int)order.Status);
            cmd.Parameters.AddWithValue("@did",  order.DriverId.HasValue ? (object)order.DriverId.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("@dn",   order.DriverName);
            cmd.Parameters.AddWithValue("@kn",   order.KitchenNote);
            cmd.Parameters.AddWithValue("@id",   order.Id);
            cmd.ExecuteNonQuery();
        }

        // Replace items
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            // All of the order's lines are deleted and rewritten from order.Items inside the same
            // transaction. A line removed on screen therefore disappears from the database.
            cmd.CommandText = "DELETE FROM OrderItems WHERE OrderId=@id";
            cmd.Parameters.AddWithValue("@id", order.Id);
            cmd.ExecuteNonQuery();
        }
        foreach (var item in order.Items)
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText  = """
                INSERT INTO OrderItems (OrderId, MenuItemId, Name, UnitPrice, Quantity, Notes, Options, OptionsCharge)
                VALUES (@oid,@mid,@n,@up,@q,@notes,@opts,@oc)
            """;
            cmd.Parameters.AddWithValue("@oid",   order.Id);
            cmd.Parameters.AddWithValue("@mid",   item.MenuItemId);
            cmd.Parameters.AddWithValue("@n",     item.Name);
            cmd.Parameters.AddWithValue("@up",    (double)item.UnitPrice);
            cmd.Parameters.AddWithValue("@q",     item.Quantity);
            cmd.Parameters.AddWithValue("@notes", (object?)item.Notes ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@opts",  string.Join(",", item.Options));
            cmd.Parameters.AddWithValue("@oc",    (double)item.OptionsCharge);
            cmd.ExecuteNonQuery();
        }

        tx.Commit();
        return order.Id;
    }

    public (int count, decimal revenue, decimal tax,
            int deliveryCount, int collectionCount,
            decimal cashTotal, decimal cardTotal)
        GetDailySummary(DateTime date, bool currentPeriodOnly = true)
    {
        // Sums completed orders (Status 1) created on the given calendar date. With
        // currentPeriodOnly, orders already Z-reported are left out. Passing false includes them,
        // so the whole day can be reprinted.
        using var conn = Open();
        var day = date.ToString("yyyy-MM-dd");
        var periodFilter = currentPeriodOnly ? "AND ZReported=0" : "";
        using var cmd = new SqliteCommand($"""
            SELECT COUNT(*),
                   COALESCE(SUM(AmountPaid),0),
                   COALESCE(SUM(AmountPaid * TaxRate / (1 + TaxRate)),0),
                   COALESCE(SUM(CASE WHEN OrderType=2 THEN 1 ELSE 0 END),0),
                   COALESCE(SUM(CASE WHEN OrderType=1 THEN 1 ELSE 0 END),0),
                   COALESCE(SUM(CASE WHEN PaymentMethod=1 THEN AmountPaid ELSE 0 END),0),
                   COALESCE(SUM(CASE WHEN PaymentMethod=2 THEN AmountPaid ELSE 0 END),0)
            FROM Orders WHERE substr(CreatedAt,1,10)=@d AND Status=1 {periodFilter}
        """, conn);
        cmd.Parameters.AddWithValue("@d", day);
        using var r = cmd.ExecuteReader();
        if (r.Read()) return (
            (int)r.GetInt64(0),
            (decimal)r.GetDouble(1), (decimal)r.GetDouble(2),
            (int)r.GetInt64(3),  (int)r.GetInt64(4),
            (decimal)r.GetDouble(5), (decimal)r.GetDouble(6)
        );
        return (0, 0, 0, 0, 0, 0, 0);
    }

    /// <summary>Returns cash sales split by order type: other cash, collection cash, delivery cash.</summary>
    public (decimal otherCash, decimal collectionCash, decimal deliveryCash)
        GetCashSplit(DateTime date, bool currentPeriodOnly = true)
    {
        // Looks only at completed cash orders (PaymentMethod 1) on the date. Any OrderType other
        // than collection (1) or delivery (2) falls into the first, "other" total.
        using var conn = Open();
        var periodFilter = currentPeriodOnly ? "AND ZReported=0" : "";
        using var cmd = new SqliteCommand($"""
            SELECT COALESCE(SUM(CASE WHEN OrderType NOT IN (1,2) THEN AmountPaid ELSE 0 END),0),
                   COALESCE(SUM(CASE WHEN OrderType=1 THEN AmountPaid ELSE 0 END),0),
                   COALESCE(SUM(CASE WHEN OrderType=2 THEN AmountPaid ELSE 0 END),0)
            FROM Orders WHERE substr(CreatedAt,1,10)=@d AND Status=1 AND PaymentMethod=1 {periodFilter}
        """, conn);
        cmd.Parameters.AddWithValue("@d", date.ToString("yyyy-MM-dd"));
        using var r = cmd.ExecuteReader();
        if (r.Read()) return ((decimal)r.GetDouble(0), (decimal)r.GetDouble(1), (decimal)r.GetDouble(2));
        return (0, 0, 0);
    }

    /// <summary>Returns delivery charges split by online vs till orders, with order counts.</summary>
    public (decimal onlineCharges, decimal tillCharges, int onlineCount, int tillCount)
        GetDeliveryCharges(DateTime date, bool currentPeriodOnly = true)
    {
        using var conn = Open();
        var periodFilter = currentPeriodOnly ? "AND ZReported=0" : "";
        // Online orders are those whose ClerkName is exactly 'Online'. A null ClerkName is turned
        // into '' by COALESCE, so it counts as a till order instead of being dropped from both
        // totals.
        using var cmd = new SqliteCommand($"""
            SELECT COALESCE(SUM(CASE WHEN ClerkName='Online' THEN DeliveryCharge ELSE 0 END),0),
                   COALESCE(SUM(CASE WHEN COALESCE(ClerkName,'')!='Online' THEN DeliveryCharge ELSE 0 END),0),
                   COALESCE(SUM(CASE WHEN ClerkName='Online' THEN 1 ELSE 0 END),0),
                   COALESCE(SUM(CASE WHEN COALESCE(ClerkName,'')!='Online' THEN 1 ELSE 0 END),0)
            FROM Orders WHERE substr(CreatedAt,1,10)=@d AND Status=1 AND OrderType=2 {periodFilter}
        """, conn);
        cmd.Parameters.AddWithValue("@d", date.ToString("yyyy-MM-dd"));
        using var r = cmd.ExecuteReader();
        if (r.Read()) return ((decimal)r.GetDouble(0), (decimal)r.GetDouble(1), r.GetInt32(2), r.GetInt32(3));
        return (0, 0, 0, 0);
    }

    /// <summary>Returns per-driver totals for delivery orders assigned to a driver.</summary>
    public List<(string name, decimal cash, decimal card)> GetDriverSummary(
        DateTime date, bool currentPeriodOnly = true)
    {
        // Groups completed delivery orders by the driver name stored on each order, not by
        // DriverId. Orders with no name recorded are left out.
        using var conn = Open();
        var day = date.ToString("yyyy-MM-dd");
        var periodFilter = currentPeriodOnly ? "AND ZReported=0" : "";
        using var cmd = new SqliteCommand($"""
            SELECT DriverName,
                   COALESCE(SUM(CASE WHEN PaymentMethod=1 THEN AmountPaid ELSE 0 END),0),
                   COALESCE(SUM(CASE WHEN PaymentMethod=2 THEN AmountPaid ELSE 0 END),0)
            FROM Orders
            WHERE substr(CreatedAt,1,10)=@d AND Status=1 AND OrderType=2
              AND DriverName IS NOT NULL AND DriverName != '' {periodFilter}
            GROUP BY DriverName ORDER BY DriverName
        """, conn);
        cmd.Parameters.AddWithValue("@d", day);
        using var r = cmd.ExecuteReader();
        var result = new List<(string, decimal, decimal)>();
        while (r.Read())
            result.Add((r.GetString(0), (decimal)r.GetDouble(1), (decimal)r.GetDouble(2)));
        return result;
    }

    public void MarkZReported(DateTime date)
    {
        using var conn = Open();
        var day = date.ToString("yyyy-MM-dd");
        // Flags every order created on that date, whatever its Status, so open orders from that
        // day are also left out of later current-period figures.
        using var cmd = new SqliteCommand("UPDATE Orders SET ZReported=1 WHERE substr(CreatedAt,1,10)=@d", conn);
        cmd.Parameters.AddWithValue("@d", day);
        cmd.ExecuteNonQuery();
        // This is the same update that MarkCashDrawerEventsZReported runs. Both statements run
        // without a transaction.
        using var drawerCmd = new SqliteCommand("UPDATE CashDrawerEvents SET ZReported=1 WHERE substr(OpenedAt,1,10)=@d", conn);
        drawerCmd.Parameters.AddWithValue("@d", day);
        drawerCmd.ExecuteNonQuery();
    }

    public List<VatMonthRow> GetQuarterlyVatData(int year, int quarter)
    {
        // Quarters 1 to 3 select their own months, and any other value, such as 0 or 5, selects
        // October to December.
        int[] months = quarter switch { 1 => [1,2,3], 2 => [4,5,6], 3 => [7,8,9], _ => [10,11,12] };
        using var conn = Open();
        var result = new List<VatMonthRow>();
        foreach (var m in months)
        {
            // Formats the month as "yyyy-MM" to compare with the first seven characters of
            // CreatedAt. Z-reported orders are included, because VAT is reported for the whole
            // month.
            var ym = $"{year:D4}-{m:D2}";
            using var cmd = new SqliteCommand("""
                SELECT COUNT(*),
                       COALESCE(SUM(AmountPaid),0),
                       COALESCE(SUM(AmountPaid * TaxRate / (1 + TaxRate)),0),
                       COALESCE(SUM(CASE WHEN PaymentMethod=1 THEN AmountPaid ELSE 0 END),0),
                       COALESCE(SUM(CASE WHEN PaymentMethod=2 THEN AmountPaid ELSE 0 END),0)
                FROM Orders
                WHERE Status=1
                  AND substr(CreatedAt,1,7)=@ym
            """, conn);
            cmd.Parameters.AddWithValue("@ym", ym);
            using var r = cmd.ExecuteReader();
            if (r.Read())
            {
                // The net figure is total minus extracted tax. For a month with 120.00 taken at
                // 0.20, the tax is 20.00 and the net is 100.00.
                var total = (decimal)r.GetDouble(1);
                var tax   = (decimal)r.GetDouble(2);
                result.Add(new VatMonthRow(
                    new DateTime(year, m, 1).ToString("MMMM"),
                    (int)r.GetInt64(0),
                    total,
                    tax,
                    total - tax,
                    (decimal)r.GetDouble(3),
                    (decimal)r.GetDouble(4)));
            }
        }
        return result;
    }

    public List<ReportRow> GetTopItems(DateTime date, bool currentPeriodOnly = true)
    {
        using var conn = Open();
        var day = date.ToString("yyyy-MM-dd");
        var periodFilter = currentPeriodOnly ? "AND o.ZReported=0" : "";
        // Lines are grouped by the name stored on the line. Revenue is UnitPrice × Quantity and
        // leaves out OptionsCharge. The 15 lines sold most by quantity are returned.
        using var cmd = new SqliteCommand($"""
            SELECT oi.Name, SUM(oi.Quantity), SUM(oi.UnitPrice * oi.Quantity)
            FROM OrderItems oi JOIN Orders o ON oi.OrderId = o.Id
            WHERE substr(o.CreatedAt,1,10)=@d AND o.Status=1 {periodFilter}
            GROUP BY oi.Name ORDER BY SUM(oi.Quantity) DESC LIMIT 15
        """, conn);
        cmd.Parameters.AddWithValue("@d", day);
        using var r = cmd.ExecuteReader();
        var list = new List<ReportRow>();
        while (r.Read()) list.Add(new ReportRow { ItemName = r.GetString(0), Quantity = (int)r.GetInt64(1), Revenue = (decimal)r.GetDouble(2) });
        return list;
    }

    public List<OrderSummary> GetOrdersByDate(DateTime date)
    {
        // Returns orders of every status for the date, newest first. Time is cut down to hours and
        // minutes, and Method is the enum name of the stored payment number.
        using var conn = Open();
        var day = date.ToString("yyyy-MM-dd");
        using var cmd = new SqliteCommand("""
            SELECT Id, CreatedAt, TableNumber, ClerkName, PaymentMethod, AmountPaid, OrderType, Status,
                   CustomerName, DriverName
            FROM Orders WHERE substr(CreatedAt,1,10)=@d
            ORDER BY CreatedAt DESC
        """, conn);
        cmd.Parameters.AddWithValue("@d", day);
        using var r = cmd.ExecuteReader();
        var list = new List<OrderSummary>();
        while (r.Read()) list.Add(new OrderSummary
        {
            Id       = r.GetInt32(0),
            Time     = DateTime.Parse(r.GetString(1)).ToString("HH:mm"),
            Table    = r.IsDBNull(2) ? "" : r.GetString(2),
            Clerk    = r.IsDBNull(3) ? "" : r.GetString(3),
            Method   = ((PaymentMethod)r.GetInt32(4)).ToString(),
            Total    = (decimal)r.GetDouble(5),
            OrderType = r.IsDBNull(6) ? 0 : r.GetInt32(6),
            Status    = r.GetInt32(7),
            CustomerName = r.IsDBNull(8) ? "" : r.GetString(8),
            DriverName   = r.IsDBNull(9) ? "" : r.GetString(9),
        });
        return list;
    }

    /// <summary>Full order with all line items — used for receipt reprints and invoice numbers.</summary>
    public Order? GetFullOrder(int id)
    {
        // Header columns that may be null fall back to "" or 0. CompletedAt and CustomerId are not
        // read into the order.
        using var conn = Open();
        using var cmd  = new SqliteCommand("""
            SELECT Id, CreatedAt, OrderType, TableNumber, CustomerName, CustomerPhone,
                   DeliveryAddress, DeliveryCharge, ClerkName, TaxRate, DiscountAmount,
                   AmountPaid, PaymentMethod, Status, DriverId, DriverName, DailyNumber, KitchenNote
            FROM Orders WHERE Id=@id
        """, conn);
        cmd.Parameters.AddWithValue("@id", id);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        var order = new Order
        {
            Id              = r.GetInt32(0),
            CreatedAt       = DateTime.Parse(r.GetString(1)),
            OrderType       = (OrderType)r.GetInt32(2),
            TableNumber     = r.IsDBNull(3) ? "" : r.GetString(3),
            CustomerName    = r.IsDBNull(4) ? "" : r.GetString(4),
            CustomerPhone   = r.IsDBNull(5) ? "" : r.GetString(5),
            DeliveryAddress = r.IsDBNull(6) ? "" : r.GetString(6),
            DeliveryCharge  = r.IsDBNull(7) ? 0   : (decimal)r.GetDouble(7),
            ClerkName       = r.IsDBNull(8) ? "" : r.GetString(8),
            TaxRate         = r.IsDBNull(9) ? 0   : (decimal)r.GetDouble(9),
            DiscountAmount  = r.IsDBNull(10)? 0   : (decimal)r.GetDouble(10),
            AmountPaid      = (decimal)r.GetDouble(11),
            PaymentMethod   = (PaymentMethod)r.GetInt32(12),
            Status          = (OrderStatus)r.GetInt32(13),
            DriverId        = r.IsDBNull(14)? null : r.GetInt32(14),
            DriverName      = r.IsDBNull(15)? "" : r.GetString(15),
            DailyNumber     = r.IsDBNull(16)? 0  : r.GetInt32(16),
            KitchenNote     = r.IsDBNull(17)? "" : r.GetString(17),
        };
        // The header reader is closed before the item query runs on this same connection.
        r.Close();
        // The VAT settings are read from the current settings rather than stored per order. A
        // reprint follows today's setting.
        var settings = GetSettings();
        (order.VatEnabled, order.VatInclusive, order.VatOnDelivery) =
            (settings.VatEnabled, settings.VatInclusive, settings.VatOnDelivery);
        // Lines come back in Id order, which is the order SaveOrder or UpdateOpenOrder inserted
        // them.
        using var ic = new SqliteCommand("""
            SELECT MenuItemId, Name, UnitPrice, Quantity, Options, OptionsCharge, Notes
            FROM OrderItems WHERE OrderId=@id ORDER BY Id
        """, conn);
        ic.Parameters.AddWithValue("@id", id);
        using var ir = ic.ExecuteReader();
        while (ir.Read())
        {
            // An empty or null Options value gives an empty list, because RemoveEmptyEntries drops
            // the empty parts.
            var optsRaw = ir.IsDBNull(4) ? "" : ir.GetString(4);
            order.Items.Add(new OrderItem
            {
                MenuItemId    = ir.GetInt32(0),
                Name          = ir.GetString(1),
                UnitPrice     = (decimal)ir.GetDouble(2),
                Quantity      = ir.GetInt32(3),
                Options       = optsRaw.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(o => o.Trim()).ToList(),
                OptionsCharge = ir.IsDBNull(5) ? 0 : (decimal)ir.GetDouble(5),
                Notes         = ir.IsDBNull(6) ? null : ir.GetString(6),
            });
        }
        return order;
    }

    /// <summary>Returns the most recent open (unpaid) order for a given table name, or null.</summary>
    public Order? GetOpenOrderForTable(string tableName)
    {
        using var conn = Open();
        // Matches the table by its name text and takes only open orders (Status 0). If a table
        // somehow has several open orders, the newest by CreatedAt is returned.
        using var cmd  = new SqliteCommand("""
            SELECT Id FROM Orders
            WHERE TableNumber=@tn AND Status=0
            ORDER BY CreatedAt DESC LIMIT 1
        """, conn);
        cmd.Parameters.AddWithValue("@tn", tableName);
        var result = cmd.ExecuteScalar();
        // ExecuteScalar returns null when no row matches. The DBNull check covers a null Id value.
        if (result == null || result == DBNull.Value) return null;
        return GetFullOrder((int)(long)result);
    }

    public List<OrderSummary> GetTodayDeliveryOrders()
    {
        using var conn = Open();
        // Uses the local date, so this lists deliveries of every status created since local
        // midnight.
        var day = DateTime.Today.ToString("yyyy-MM-dd");
        using var cmd  = new SqliteCommand("""
            SELECT Id, CreatedAt, TableNumber, ClerkName, PaymentMethod, AmountPaid, OrderType, Status,
                   CustomerName, DriverName, DriverId
            FROM Orders WHERE substr(CreatedAt,1,10)=@d AND OrderType=2
            ORDER BY CreatedAt DESC
        """, conn);
        cmd.Parameters.AddWithValue("@d", day);
        using var r = cmd.ExecuteReader();
        var list = new List<OrderSummary>();
        while (r.Read()) list.Add(new OrderSummary
        {
            Id           = r.GetInt32(0),
            Time         = DateTime.Parse(r.GetString(1)).ToString("HH:mm"),
            Table        = r.IsDBNull(2) ? "" : r.GetString(2),
            Clerk        = r.IsDBNull(3) ? "" : r.GetString(3),
            Method       = ((PaymentMethod)r.GetInt32(4)).ToString(),
            Total        = (decimal)r.GetDouble(5),
            OrderType    = r.IsDBNull(6) ? 0 : r.GetInt32(6),
            Status       = r.GetInt32(7),
            CustomerName = r.IsDBNull(8) ? "" : r.GetString(8),
            DriverName   = r.IsDBNull(9) ? "" : r.GetString(9),
            DriverId     = r.IsDBNull(10) ? null : r.GetInt32(10),
        });
        return list;
    }

    /// <summary>
    /// Changes only the driver columns, and null is stored as NULL. A null name is stored as "".
    /// The sync flags are not touched, so this change is not queued for upload.
    /// </summary>
    public void UpdateOrderDriver(int orderId, int? driverId, string driverName)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = "UPDATE Orders SET DriverId=@did, DriverName=@dn WHERE Id=@id";
        cmd.Parameters.AddWithValue("@did", driverId.HasValue ? (object)driverId.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@dn",  driverName ?? "");
        cmd.Parameters.AddWithValue("@id",  orderId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Clears the flag for the upload queue that GetPendingSyncOrders reads.
    /// </summary>
    public void MarkOrderSynced(int orderId)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = "UPDATE Orders SET SyncPending=0 WHERE Id=@id";
        cmd.Parameters.AddWithValue("@id", orderId);
        cmd.ExecuteNonQuery();
    }

    public List<Order> GetPendingSyncOrders()
    {
        // Collect IDs first — reading the full order will open other connections
        int[] ids;
        using (var conn = Open())
        {
            // Only completed orders (Status 1) are queued, in Id order. Each one is then loaded in
            // full, and an order deleted between the two steps is skipped.
            using var cmd = new SqliteCommand("SELECT Id FROM Orders WHERE SyncPending=1 AND Status=1 ORDER BY Id", conn);
            var idList = new List<int>();
            using (var r = cmd.ExecuteReader()) { while (r.Read()) idList.Add(r.GetInt32(0)); }
            ids = idList.ToArray();
        }
        var result = new List<Order>();
        foreach (var id in ids)
        {
            var o = GetFullOrder(id);
            if (o != null) result.Add(o);
        }
        return result;
    }

    // ── Cash Drawer Events ───────────────────────────────────────────────
    public void LogCashDrawerOpen(string openedBy)
    {
        using var conn = Open();
        // Stores the local time in "o" format. The count and list queries below select by its
        // first ten characters.
        conn.ExecuteNonQuery("INSERT INTO CashDrawerEvents (OpenedAt, OpenedBy) VALUES (@t, @by)",
            new SqliteParameter("@t", DateTime.Now.ToString("o")),
            new SqliteParameter("@by", openedBy));
    }

    public int GetCashDrawerCount(DateTime date, bool currentPeriodOnly = true)
    {
        using var conn = Open();
        var day = date.ToString("yyyy-MM-dd");
        var filter = currentPeriodOnly ? "AND ZReported=0" : "";
        // With currentPeriodOnly, events that MarkZReported or MarkCashDrawerEventsZReported have
        // flagged are left out.
        using var cmd = new SqliteCommand($"SELECT COUNT(*) FROM CashDrawerEvents WHERE substr(OpenedAt,1,10)=@d {filter}", conn);
        cmd.Parameters.AddWithValue("@d", day);
        return (int)(long)cmd.ExecuteScalar()!;
    }

    public List<(string staffName, string time)> GetCashDrawerEvents(DateTime date, bool currentPeriodOnly = true)
    {
        using var conn = Open();
        var day = date.ToString("yyyy-MM-dd");
        var filter = currentPeriodOnly ? "AND ZReported=0" : "";
        // The time comes back as the raw stored ISO text, ordered by time, so formatting it is
        // left to the caller.
        using var cmd = new SqliteCommand($"SELECT OpenedBy, OpenedAt FROM CashDrawerEvents WHERE substr(OpenedAt,1,10)=@d {filter} ORDER BY OpenedAt", conn);
        cmd.Parameters.AddWithValue("@d", day);
        using var r = cmd.ExecuteReader();
        var list = new List<(string, string)>();
        while (r.Read()) list.Add((r.GetString(0), r.GetString(1)));
        return list;
    }

    public void MarkCashDrawerEventsZReported(DateTime date)
    {
        using var conn = Open();
        conn.ExecuteNonQuery("UPDATE CashDrawerEvents SET ZReported=1 WHERE substr(OpenedAt,1,10)=@d",
            new SqliteParameter("@d", date.ToString("yyyy-MM-dd")));
    }

    // ── Staff Management ─────────────────────────────────────────────────
    public List<Staff> GetAllStaff()
    {
        using var conn = Open();
        // Admins come first, then the rest by name. Each flag is true only when it is stored as
        // exactly 1.
        using var cmd  = new SqliteCommand("SELECT Id,Name,Pin,IsAdmin,CanAccessReports,CanPrintZReport,CanDeleteOrders,CanAccessSettings,CanApplyDiscount,COALESCE(CanEditOrders,0) FROM Staff ORDER BY IsAdmin DESC, Name", conn);
        using var r = cmd.ExecuteReader();
        var list = new List<Staff>();
        while (r.Read()) list.Add(new Staff
        {
            Id                = r.GetInt32(0),  Name              = r.GetString(1),
            Pin               = r.GetString(2), IsAdmin           = r.GetInt32(3)==1,
            CanAccessReports  = r.GetInt32(4)==1, CanPrintZReport = r.GetInt32(5)==1,
            CanDeleteOrders   = r.GetInt32(6)==1, CanAccessSettings = r.GetInt32(7)==1,
            CanApplyDiscount  = r.GetInt32(8)==1,
            CanEditOrders     = r.GetInt32(9)==1,
        });
        return list;
    }

    public void SaveStaff(Staff s)
    {
        using var conn = Open();
        if (s.Id == 0)
        {
            // Parameters are bound by name, so the order in which they are passed does not matter.
            // The new Id is not copied back to the Staff object.
            conn.ExecuteNonQuery("""
                INSERT INTO Staff (Name,Pin,IsAdmin,CanAccessReports,CanPrintZReport,CanDeleteOrders,CanAccessSettings,CanApplyDiscount,CanEditOrders)
                VALUES (@n,@p,@ia,@ar,@pz,@do,@as,@ad,@eo)
            """, new SqliteParameter("@eo", s.CanEditOrders?1:0),
                 new SqliteParameter("@n", s.Name),              new SqliteParameter("@p", s.Pin),
                 new SqliteParameter("@ia", s.IsAdmin?1:0),      new SqliteParameter("@ar", s.CanAccessReports?1:0),
                 new SqliteParameter("@pz", s.CanPrintZReport?1:0), new SqliteParameter("@do", s.CanDeleteOrders?1:0),
                 new SqliteParameter("@as", s.CanAccessSettings?1:0), new SqliteParameter("@ad", s.CanApplyDiscount?1:0));
        }
        else
        {
            conn.ExecuteNonQuery("""
                UPDATE Staff SET Name=@n,Pin=@p,IsAdmin=@ia,CanAccessReports=@ar,CanPrintZReport=@pz,
                    CanDeleteOrders=@do,CanAccessSettings=@as,CanApplyDiscount=@ad,CanEditOrders=@eo WHERE Id=@id
            """, new SqliteParameter("@eo", s.CanEditOrders?1:0),
                 new SqliteParameter("@n", s.Name),              new SqliteParameter("@p", s.Pin),
                 new SqliteParameter("@ia", s.IsAdmin?1:0),      new SqliteParameter("@ar", s.CanAccessReports?1:0),
                 new SqliteParameter("@pz", s.CanPrintZReport?1:0), new SqliteParameter("@do", s.CanDeleteOrders?1:0),
                 new SqliteParameter("@as", s.CanAccessSettings?1:0), new SqliteParameter("@ad", s.CanApplyDiscount?1:0),
                 new SqliteParameter("@id", s.Id));
        }
    }

    public void DeleteStaff(int id)
    {
        using var conn = Open();
        // Orders keep ClerkName as text, so deleting a staff member does not change any order.
        conn.ExecuteNonQuery("DELETE FROM Staff WHERE Id=@id", new SqliteParameter("@id", id));
    }

    // ── Drivers ──────────────────────────────────────────────────────────
    public List<Driver> GetDrivers()
    {
        using var conn = Open();
        using var cmd  = new SqliteCommand("SELECT Id, Name, Phone FROM Drivers ORDER BY Name", conn);
        using var r    = cmd.ExecuteReader();
        var list = new List<Driver>();
        while (r.Read()) list.Add(new Driver { Id=r.GetInt32(0), Name=r.GetString(1), Phone=r.IsDBNull(2)?"":r.GetString(2) });
        return list;
    }

    public void SaveDriver(Driver d)
    {
        using var conn = Open();
        // Uses the Id-0 insert rule. The new Id is not written back. Deleting a driver below
        // leaves DriverName on past orders, so reports still show the name.
        if (d.Id == 0)
            conn.ExecuteNonQuery("INSERT INTO Drivers (Name, Phone) VALUES (@n, @p)",
                new SqliteParameter("@n", d.Name), new SqliteParameter("@p", d.Phone));
        else
            conn.ExecuteNonQuery("UPDATE Drivers SET Name=@n, Phone=@p WHERE Id=@id",
                new SqliteParameter("@n", d.Name), new SqliteParameter("@p", d.Phone),
                new SqliteParameter("@id", d.Id));
    }

    public void DeleteDriver(int id)
    {
        using var conn = Open();
        conn.ExecuteNonQuery("DELETE FROM Drivers WHERE Id=@id", new SqliteParameter("@id", id));
    }

    /// <summary>
    /// Writes the same columns as UpdateOrderDriver, but the name goes in as given, without the ""
    /// fallback for null.
    /// </summary>
    public void SetOrderDriver(int orderId, int? driverId, string driverName)
    {
        using var conn = Open();
        conn.ExecuteNonQuery("UPDATE Orders SET DriverId=@di, DriverName=@dn WHERE Id=@id",
            new SqliteParameter("@di", driverId.HasValue ? (object)driverId.Value : DBNull.Value),
            new SqliteParameter("@dn", driverName),
            new SqliteParameter("@id", orderId));
    }

    // ── Order deletion ───────────────────────────────────────────────────
    public void DeleteOrder(int id)
    {
        // Removes the lines first and then the order, in one transaction. No tombstone or sync
        // flag records the deletion.
        using var conn = Open();
        using var tx   = conn.BeginTransaction();
        using var delItems = conn.CreateCommand(); delItems.Transaction = tx;
        delItems.CommandText = "DELETE FROM OrderItems WHERE OrderId=@id"; delItems.Parameters.AddWithValue("@id", id);
        delItems.ExecuteNonQuery();
        using var delOrder = conn.CreateCommand(); delOrder.Transaction = tx;
        delOrder.CommandText = "DELETE FROM Orders WHERE Id=@id"; delOrder.Parameters.AddWithValue("@id", id);
        delOrder.ExecuteNonQuery();
        tx.Commit();
    }

    public void MarkOrderForResync(int orderId)
    {
        using var conn = Open();
        // Puts the order back into both upload queues, the one GetPendingSyncOrders reads and the
        // one GetPendingRestaurantSyncOrders reads.
        conn.ExecuteNonQuery("UPDATE Orders SET SyncPending=1, RestaurantSyncPending=1 WHERE Id=@id",
            new SqliteParameter("@id", orderId));
    }

    public int? FindTillOrder(string posOrderId, string orderedAt)
    {
        // A code that is not a number returns null before any lookup.
        if (!int.TryParse(posOrderId, out var id)) return null;
        var o = GetFullOrder(id);
        if (o == null) return null;
        // Guard against a stale {store}-{id} code pointing at a different order
        var local = o.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        // The web time is cut to its first 19 characters and its 'T' separator becomes a space. An
        // ISO value with fractions or an offset is then compared to the second with the local
        // "yyyy-MM-dd HH:mm:ss" text.
        var web = orderedAt.Length >= 19 ? orderedAt[..19].Replace('T', ' ') : orderedAt;
        return local == web ? id : null;
    }

    // ── Back-office corrections (PIN-gated edits made in the web back office) ──
    public static event System.Action? MenuEditedLocally;
    /// <summary>
    /// Unix seconds in UTC. LastLocalEditAt stamps and ApplyServerMenu's keepEditsSince must use
    /// this same unit to compare.
    /// </summary>
    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>Additive + resumable: missing sync columns and remote deletions (DeletedOnlineIds).</summary>
    private void MigrateSync(SqliteConnection conn)
    {
        // Back-office edit log: orders already re-synced before this column existed count as caught up
        if (AddColumnIfMissing(conn, "Orders", "RestaurantSyncPending", "INTEGER DEFAULT 1"))
            conn.ExecuteNonQuery("UPDATE Orders SET RestaurantSyncPending=0");
        // A stamp of 0 means the row was never edited here. It is never at or above a positive
        // keepEditsSince, so the server's version wins for such rows.
        AddColumnIfMissing(conn, "Categories", "LastLocalEditAt", "INTEGER DEFAULT 0");
        AddColumnIfMissing(conn, "MenuItems",  "LastLocalEditAt", "INTEGER DEFAULT 0");
        AddColumnIfMissing(conn, "OptionSets", "LastLocalEditAt", "INTEGER DEFAULT 0");

        // The composite primary key lets Tombstone and TombstoneAll use INSERT OR IGNORE, so the
        // same deleted row is recorded only once.
        conn.ExecuteNonQuery("""
            CREATE TABLE IF NOT EXISTS DeletedOnlineIds (
            TableName TEXT NOT NULL, OnlineId INTEGER NOT NULL, PRIMARY KEY (TableName, OnlineId))
        """);

        // Drop the hard-coded token that some builds shipped as the default: it landed in the
        // config as a real value and its Save path overwrote the fallback forever. A genuine
        // owner override won't match it and is left alone.
        conn.ExecuteNonQuery("DELETE FROM Settings WHERE Key='OnlineApiToken' AND Value='YOUR_LEGACY_DEFAULT_API_TOKEN'");
    }

    private static bool AddColumnIfMissing(SqliteConnection conn, string table, string column, string definition)
    {
        using (var check = new SqliteCommand("SELECT COUNT(*) FROM pragma_table_info('" + table + "') WHERE name=@c", conn))
        {
            check.Parameters.AddWithValue("@c", column);
            if ((long)check.ExecuteScalar()! > 0) return false;
        }
        conn.ExecuteNonQuery($"ALTER TABLE {table} ADD COLUMN {column} {definition}");
        return true;
    }

    /// <summary>Raised for every local (back-office) menu mutation so the sync pushes at once.</summary>
    private void MenuEdited(string? table = null, int id = 0)
    {
        // The row is stamped only when both a table and a positive Id are given. Its connection
        // closes before the event is raised, and the event's handlers run synchronously on the
        // calling thread.
        if (table != null && id > 0)
            using (var conn = Open())
                conn.ExecuteNonQuery("UPDATE " + table + " SET LastLocalEditAt=@t WHERE Id=@id",
                    new SqliteParameter("@t", Now), new SqliteParameter("@id", id));
        MenuEditedLocally?.Invoke();
    }

    private static void Tombstone(SqliteConnection conn, string table, string where, int id)
    {
        // Copies the OnlineId of every row that matches the where text, using @id, into the
        // tombstone list. Rows never linked to the server (OnlineId 0) are skipped. This must run
        // before the rows are deleted.
        conn.ExecuteNonQuery("INSERT OR IGNORE INTO DeletedOnlineIds (TableName, OnlineId) SELECT '" + table +
            "', OnlineId FROM " + table + " WHERE " + where + " AND OnlineId > 0", new SqliteParameter("@id", id));
    }

    private static void TombstoneAll(SqliteConnection conn, string table)
    {
        // Same as Tombstone, but for every linked row in the table, with no filter.
        conn.ExecuteNonQuery("INSERT OR IGNORE INTO DeletedOnlineIds (TableName, OnlineId) SELECT '" +
            table + "', OnlineId FROM " + table + " WHERE OnlineId > 0");
    }

    /// <summary>
    /// Reads from the same Settings table that GetSettings uses, so sync keys must not reuse a
    /// setting's name. A missing key returns "".
    /// </summary>
    public string GetSyncValue(string key)
    {
        using var conn = Open();
        using var cmd = new SqliteCommand("SELECT Value FROM Settings WHERE Key=@k", conn);
        cmd.Parameters.AddWithValue("@k", key);
        return cmd.ExecuteScalar() as string ?? "";
    }

    public void SetSyncValue(string key, string value)
    {
        using var conn = Open();
        // Upserts on Key, the same way SaveSettings writes its values.
        conn.ExecuteNonQuery("INSERT OR REPLACE INTO Settings (Key, Value) VALUES (@k, @v)",
            new SqliteParameter("@k", key), new SqliteParameter("@v", value));
    }

    public List<Order> GetPendingRestaurantSyncOrders()
    {
        var ids = new List<int>();
        using (var conn = Open())
        {
            // Online orders are pushed by this app and already exist on the server; the
            // order's own status changes are the tablet/staff app's concern. Park the flag
            // rather than echoing unchanged online orders back up during local edits.
            conn.ExecuteNonQuery("UPDATE Orders SET RestaurantSyncPending=0 WHERE RestaurantSyncPending=1 AND ClerkName='Online'");
            // Only completed orders are returned. Each is loaded through GetFullOrder on its own
            // connection after this one closes, and ids that no longer load are dropped.
            using var cmd = new SqliteCommand("SELECT Id FROM Orders WHERE RestaurantSyncPending=1 AND Status=1 ORDER BY Id", conn);
            using var r = cmd.ExecuteReader();
            while (r.Read()) ids.Add(r.GetInt32(0));
        }
        return ids.Select(GetFullOrder).Where(o => o != null).Select(o => o!).ToList();
    }

    /// <summary>Apply a web back-office edit to a till-origin order's
    /// lines, totals and payment method. The caller locks the prices and enforces the cash floor.</summary>
    public void ApplyBackOfficeEdit(int id, List<System.Text.Json.JsonElement> items,
                                    decimal delivery, decimal total, string payment)
    {
        var order = GetFullOrder(id);
        if (order == null) return;
        var unmatched = order.Items.ToList();
        var updated = new List<OrderItem>();
        foreach (var e in items)
        {
            // Quantity is at least 1, so a zero or missing quantity counts as 1 and line_total /
            // qty never divides by zero.
            var qty = Math.Max(1, Int(e, "quantity", 1));
            var line = Dec(e, "line_total", 0);
            // When unit_price is missing, the unit price is the line total divided by quantity:
            // line_total 9.00 with quantity 2 gives 4.50 and no option charge.
            var unit = e.TryGetProperty("unit_price", out _) ? Dec(e, "unit_price", 0) : line / qty;
            var opts = e.TryGetProperty("options", out var oe) && oe.ValueKind == System.Text.Json.JsonValueKind.Array
                ? oe.EnumerateArray().Select(x => x.ToString()).ToList() : new List<string>();
            var name = Str(e, "name");
            var mid = Int(e, "menu_item_id", -1);
            // Match by identity — the menu may have been renamed until the next tablet sync
            var src = unmatched.FirstOrDefault(i => i.MenuItemId == mid && i.Name == name && i.Options.SequenceEqual(opts))
                      ?? unmatched.FirstOrDefault(i => i.Name == name);
            if (src != null) unmatched.Remove(src);
            updated.Add(new OrderItem
            {
                MenuItemId = src?.MenuItemId ?? Math.Max(0, mid), Name = name, Notes = src?.Notes,
                Options = src?.Options ?? opts, Quantity = qty,
                UnitPrice = unit, OptionsCharge = Math.Max(0, Math.Round(line / qty - unit, 2)),
            });
        }
        // "cash" maps to Cash, and "card" or "sumup" map to Card, in any case. Any other value
        // becomes None, and AmountPaid is then stored as 0.
        var method = payment.ToLowerInvariant() switch
        {
            "cash" => PaymentMethod.Cash, "card" or "sumup" => PaymentMethod.Card, _ => PaymentMethod.None
        };
        var subtotal = updated.Sum(i => i.LineTotal);
        // Always leave a discount that nets out the forced total, whatever the original action
        // line claimed — otherwise a subtotal change strands the break-down away from Total.
        var discount = Math.Max(0, Math.Round(subtotal + delivery - total, 2));
        using var conn = Open();
        using var tx = conn.BeginTransaction();
        // Clears SyncPending and sets RestaurantSyncPending, so this change goes only to the queue
        // that GetPendingRestaurantSyncOrders reads.
        conn.ExecuteNonQuery(tx,
            "UPDATE Orders SET DeliveryCharge=@d, DiscountAmount=@disc, AmountPaid=@ap, PaymentMethod=@pm,\n" +
            "                               SyncPending=0, RestaurantSyncPending=1 WHERE Id=@id",
            new SqliteParameter("@d", (double)delivery), new SqliteParameter("@disc", (double)discount),
            new SqliteParameter("@ap", method == PaymentMethod.None ? 0d : (double)total),
            new SqliteParameter("@pm", (int)method), new SqliteParameter("@id", id));
        // The header update, line delete and line inserts commit together, so the lines can never
        // disagree with the new totals.
        conn.ExecuteNonQuery(tx, "DELETE FROM OrderItems WHERE OrderId=@id", new SqliteParameter("@id", id));
        foreach (var i in updated)
            conn.ExecuteNonQuery(tx, "INSERT INTO OrderItems (OrderId, MenuItemId, Name, UnitPrice, Quantity, Notes, Options, OptionsCharge)\n" +
                                 "                                   VALUES (@oid,@mid,@n,@up,@q,@notes,@opts,@oc)",
                new SqliteParameter("@oid", id), new SqliteParameter("@mid", i.MenuItemId),
                new SqliteParameter("@n", i.Name), new SqliteParameter("@up", (double)i.UnitPrice),
                new SqliteParameter("@q", i.Quantity),
                new SqliteParameter("@notes", (object?)i.Notes ?? DBNull.Value),
                new SqliteParameter("@opts", string.Join(",", i.Options)),
                new SqliteParameter("@oc", (double)i.OptionsCharge));
        tx.Commit();
    }

    public List<int> GetOrderIdsByDate(DateTime date, bool deliveriesOnly = false)
    {
        using var conn = Open();
        // Orders of every status are returned, newest first. deliveriesOnly narrows them to
        // OrderType 2.
        using var cmd = new SqliteCommand("SELECT Id FROM Orders WHERE substr(CreatedAt,1,10)=@d" +
            (deliveriesOnly ? " AND OrderType=2" : "") + " ORDER BY CreatedAt DESC", conn);
        cmd.Parameters.AddWithValue("@d", date.ToString("yyyy-MM-dd"));
        var list = new List<int>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(r.GetInt32(0));
        return list;
    }

    /// <summary>
    /// Changes only the payment column. Sync flags are not touched, so this change is not queued
    /// for upload.
    /// </summary>
    public void UpdateOrderPaymentMethod(int id, PaymentMethod m)
    {
        using var conn = Open();
        conn.ExecuteNonQuery("UPDATE Orders SET PaymentMethod=@m WHERE Id=@id",
            new SqliteParameter("@m", (int)m), new SqliteParameter("@id", id));
    }

    public void UpdateOrderAmountPaid(int id, decimal amount)
    {
        using var conn = Open();
        conn.ExecuteNonQuery("UPDATE Orders SET AmountPaid=@a WHERE Id=@id",
            new SqliteParameter("@a", (double)amount), new SqliteParameter("@id", id));
    }

    /// <summary>
    /// A string property returns its text, any other kind returns its raw JSON text, and a missing
    /// property returns "".
    /// </summary>
    private static string Str(System.Text.Json.JsonElement e, string k) =>
        e.TryGetProperty(k, out var v)
            ? (v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString() ?? "" : v.ToString())
            : "";

    /// <summary>
    /// Accepts a JSON number that fits in an int, or a string holding one. Anything else, or a
    /// missing property, returns the default.
    /// </summary>
    private static int Int(System.Text.Json.JsonElement e, string k, int def) =>
        e.TryGetProperty(k, out var v) && (v.ValueKind == System.Text.Json.JsonValueKind.Number
            ? v.TryGetInt32(out var n) : int.TryParse(v.GetString(), out n)) ? n : def;

    /// <summary>
    /// Same rules as Int, for decimals. Strings are parsed with the invariant culture, so "4.50"
    /// reads the same under every UI culture.
    /// </summary>
    private static decimal Dec(System.Text.Json.JsonElement e, string k, decimal def) =>
        e.TryGetProperty(k, out var v) && (v.ValueKind == System.Text.Json.JsonValueKind.Number
            ? v.TryGetDecimal(out var n) : decimal.TryParse(v.GetString(), System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out n)) ? n : def;

    public void MarkOrderRestaurantSynced(int orderId)
    {
        using var conn = Open();
        conn.ExecuteNonQuery("UPDATE Orders SET RestaurantSyncPending=0 WHERE Id=@id",
            new SqliteParameter("@id", orderId));
    }

    public bool HasUnsyncedMenuEntries()
    {
        using var conn = Open();
        // True when any category, item or set has no OnlineId yet, or when any tombstone is
        // waiting to be reported.
        return conn.ExecuteScalar<long>(
            "SELECT (SELECT COUNT(*) FROM Categories WHERE OnlineId = 0)\n" +
            "            + (SELECT COUNT(*) FROM MenuItems WHERE OnlineId = 0) + (SELECT COUNT(*) FROM OptionSets WHERE OnlineId = 0)\n" +
            "            + (SELECT COUNT(*) FROM DeletedOnlineIds)") > 0;
    }

    /// <summary>
    /// Builds the full local menu as a "snapshot" payload. Every row gets a temporary id made from
    /// a letter and its local Id, for example category 7 becomes "c7", along with its OnlineId,
    /// where 0 means new. Items point to their category, and sets to their items, by these
    /// temporary ids.
    /// </summary>
    public Dictionary<string, object?> MenuSnapshotBody()
    {
        using var conn = Open();
        var cats = new List<object?>();
        var items = new List<object?>();
        var sets = new List<object?>();
        using (var cmd = new SqliteCommand("SELECT Id, OnlineId, Name, Color, SortOrder FROM Categories ORDER BY RowGroup, SortOrder, Id", conn))
        using (var r = cmd.ExecuteReader())
            while (r.Read()) cats.Add(new { tempId = "c" + r.GetInt32(0), id = r.GetInt32(1), name = r.GetString(2), color = r.GetString(3), sort_order = r.GetInt32(4) });
        using (var cmd = new SqliteCommand("SELECT Id, OnlineId, Name, Price, CategoryId, Color, IsAvailable, SortOrder FROM MenuItems ORDER BY CategoryId, SortOrder, Id", conn))
        using (var r = cmd.ExecuteReader())
            while (r.Read()) items.Add(new { tempId = "i" + r.GetInt32(0), id = r.GetInt32(1), name = r.GetString(2), price = r.GetDouble(3),
                categoryTempId = "c" + r.GetInt32(4), color = r.GetString(5), available = r.GetInt32(6) == 1, sort_order = r.GetInt32(7) });
        // Sets are read into a list first, so their reader closes before the choice and link
        // queries run on this connection.
        var rawSets = new List<(int Id, int OnlineId, string Name, string Color)>();
        using (var cmd = new SqliteCommand("SELECT Id, OnlineId, Name, COALESCE(Color,'#2A2A4A') FROM OptionSets ORDER BY Name, Id", conn))
        using (var r = cmd.ExecuteReader())
            while (r.Read()) rawSets.Add((r.GetInt32(0), r.GetInt32(1), r.GetString(2), r.GetString(3)));
        foreach (var s in rawSets)
        {
            var choices = new List<object?>();
            var itemIds = new List<string>();
            using (var cmd = new SqliteCommand("SELECT Name, ExtraCharge FROM OptionSetItems WHERE OptionSetId=@id ORDER BY SortOrder, Id", conn))
            {
                cmd.Parameters.AddWithValue("@id", s.Id);
                using var r = cmd.ExecuteReader();
                while (r.Read()) choices.Add(new { name = r.GetString(0), extra_charge = r.GetDouble(1) });
            }
            using (var cmd = new SqliteCommand("SELECT MenuItemId FROM MenuItemOptionSets WHERE OptionSetId=@id", conn))
            {
                cmd.Parameters.AddWithValue("@id", s.Id);
                using var r = cmd.ExecuteReader();
                while (r.Read()) itemIds.Add("i" + r.GetInt32(0));
            }
            // Every set is sent with multiple = true, and its choices are in SortOrder order.
            sets.Add(new { tempId = "s" + s.Id, id = s.OnlineId, name = s.Name, color = s.Color, multiple = true, choices, itemTempIds = itemIds });
        }
        return new Dictionary<string, object?> { ["action"] = "snapshot", ["categories"] = cats, ["items"] = items, ["option_sets"] = sets };
    }

    /// <summary>
    /// Takes the server's reply keyed "categories", "items" and "option_sets", where each entry
    /// maps a temporary id back to an online id. "i12" with online id 40 sets OnlineId 40 on local
    /// MenuItems row 12. Entries with the wrong letter or a non-number are skipped.
    /// </summary>
    public void ApplyMenuOnlineIds(Dictionary<string, Dictionary<string, int>> ids)
    {
        using var conn = Open();
        foreach (var (table, pfx, key) in new[] { ("Categories", "c", "categories"), ("MenuItems", "i", "items"), ("OptionSets", "s", "option_sets") })
        {
            if (!ids.TryGetValue(key, out var m)) continue;
            foreach (var (tempId, onlineId) in m)
            {
                if (!tempId.StartsWith(pfx)) continue;
                if (int.TryParse(tempId[1..], out var localId))
                    conn.ExecuteNonQuery("UPDATE " + table + " SET OnlineId=@o WHERE Id=@id",
                        new SqliteParameter("@o", onlineId), new SqliteParameter("@id", localId));
            }
        }
        // Clears every tombstone, so HasUnsyncedMenuEntries stops counting deletions recorded
        // before this call.
        conn.ExecuteNonQuery("DELETE FROM DeletedOnlineIds");
    }

    public void AdoptServerMenuByName(TouchPOS.Services.ServerMenu m)
    {
        using var conn = Open();
        // Re-authenticate: a returning site that still holds OnlineIds from a previous account
        // must not let the skip-existing sync leave its menu frozen. Start from a blank slate and
        // let ApplyServerMenu insert the full current menu.
        conn.ExecuteNonQuery("UPDATE Categories SET OnlineId = 0");
        conn.ExecuteNonQuery("UPDATE MenuItems SET OnlineId = 0");
        conn.ExecuteNonQuery("UPDATE OptionSets SET OnlineId = 0");
        conn.ExecuteNonQuery("DELETE FROM DeletedOnlineIds");
        // Each server row claims the lowest-Id local row with exactly the same name that is still
        // unlinked. With two local "Chips" and one on the server, only the lower Id is linked and
        // the other keeps OnlineId 0.
        void Match(string table, int onlineId, string name) =>
            conn.ExecuteNonQuery("UPDATE " + table + " SET OnlineId=@o WHERE Id = (SELECT Id FROM " + table +
                                 " WHERE OnlineId = 0 AND Name = @n ORDER BY Id LIMIT 1)",
                new SqliteParameter("@o", onlineId), new SqliteParameter("@n", name));
        foreach (var c in m.Categories) Match("Categories", c.Id, c.Name);
        foreach (var i in m.Items) Match("MenuItems", i.Id, i.Name);
        foreach (var s in m.Sets) Match("OptionSets", s.Id, s.Name);
    }

    /// <summary>Replace local menu data with the server's view (never with our own counts).
    /// Rows edited locally after <paramref name="keepEditsSince"/> are kept as they are —
    /// OnlineId ties intact so the sync echo confirms rather than duplicates them.</summary>
    public void ApplyServerMenu(TouchPOS.Services.ServerMenu m, long? keepEditsSince = null)
    {
        using var conn = Open();
        using var tx = conn.BeginTransaction();

        // Every command built here joins the one transaction, so the whole pull commits or rolls
        // back as one.
        SqliteCommand Cmd(string sql, params (string, object)[] ps)
        {
            var c = conn.CreateCommand();
            c.Transaction = tx;
            c.CommandText = sql;
            foreach (var (k, v) in ps) c.Parameters.AddWithValue(k, v);
            return c;
        }
        void Exec(string sql, params (string, object)[] ps) { using var c = Cmd(sql, ps); c.ExecuteNonQuery(); }
        // Reads last_insert_rowid on this connection inside the transaction, right after the
        // insert it belongs to.
        long LastId() { using var c = Cmd("SELECT last_insert_rowid()"); return (long)c.ExecuteScalar()!; }
        Dictionary<int, int> IdMap(string table)
        {
            var map = new Dictionary<int, int>();
            using var c = Cmd("SELECT Id, OnlineId FROM " + table + " WHERE OnlineId > 0");
            using var r = c.ExecuteReader();
            while (r.Read()) map[r.GetInt32(1)] = r.GetInt32(0);
            return map;
        }
        // Online ids that were deleted here are neither updated nor inserted again, so a pull does
        // not undo a local delete that has not been pushed yet.
        bool Deleted(string table, int onlineId)
        {
            using var c = Cmd("SELECT COUNT(*) FROM DeletedOnlineIds WHERE TableName=@t AND OnlineId=@o",
                ("@t", table), ("@o", onlineId));
            return (long)c.ExecuteScalar()! > 0;
        }
        // With no threshold nothing is kept. Otherwise a row whose stamp is at or after
        // keepEditsSince keeps its local values: a stamp of T + 5 against a threshold of T is
        // kept, while a stamp of 0 is replaced.
        bool ShouldKeepEdit(string table, int id)
        {
            if (keepEditsSince == null) return false;
            using var c = Cmd("SELECT COALESCE(LastLocalEditAt,0) FROM " + table + " WHERE Id=@id", ("@id", id));
            // A row that no longer exists returns null from ExecuteScalar, which becomes 0, so it
            // is not kept.
            return Convert.ToInt64(c.ExecuteScalar() ?? 0L) >= keepEditsSince.Value;
        }

        // ── Categories ──
        var catMap = IdMap("Categories");
        foreach (var c in m.Categories.Where(c => !Deleted("Categories", c.Id)))
        {
            // A linked category is updated unless it was edited locally. An unknown one is
            // inserted and added to catMap, so items below can find it.
            if (catMap.TryGetValue(c.Id, out var localId))
            {
                if (!ShouldKeepEdit("Categories", localId))
                    Exec("UPDATE Categories SET Name=@n, Color=@c, SortOrder=@s WHERE Id=@id",
                        ("@n", c.Name), ("@c", c.Color), ("@s", c.SortOrder), ("@id", localId));
            }
            else
            {
                Exec("INSERT INTO Categories (Name, Color, SortOrder, OnlineId) VALUES (@n,@c,@s,@o)",
                    ("@n", c.Name), ("@c", c.Color), ("@s", c.SortOrder), ("@o", c.Id));
                catMap[c.Id] = (int)LastId();
            }
        }
        var serverCats = m.Categories.Select(c => c.Id).ToHashSet();
        // Linked local categories the server no longer lists are deleted. With local links for
        // online ids 3, 5 and 8 and a server list of 3 and 5, the row for 8 goes unless it was
        // edited after the threshold.
        foreach (var (onlineId, localId) in catMap.ToList().Where(p => !serverCats.Contains(p.Key)))
            if (!ShouldKeepEdit("Categories", localId))
                Exec("DELETE FROM Categories WHERE Id=@id", ("@id", localId));

        // ── Items ──
        var itemMap = IdMap("MenuItems");
        foreach (var i in m.Items.Where(i => !Deleted("MenuItems", i.Id)))
        {
            // An item whose category cannot be resolved is stored with CategoryId 0.
            var catLocal = catMap.TryGetValue(i.CategoryId, out var cl) ? cl : 0;
            if (itemMap.TryGetValue(i.Id, out var localId))
            {
                if (!ShouldKeepEdit("MenuItems", localId))
                    Exec("UPDATE MenuItems SET Name=@n, Price=@p, CategoryId=@c, Color=@col, IsAvailable=@a, SortOrder=@s WHERE Id=@id",
                        ("@n", i.Name), ("@p", (double)i.Price), ("@c", catLocal), ("@col", i.Color),
                        ("@a", i.Available ? 1 : 0), ("@s", i.SortOrder), ("@id", localId));
            }
            else
            {
                Exec("INSERT INTO MenuItems (Name, Price, CategoryId, Color, IsAvailable, SortOrder, OnlineId) VALUES (@n,@p,@c,@col,@a,@s,@o)",
                    ("@n", i.Name), ("@p", (double)i.Price), ("@c", catLocal), ("@col", i.Color),
                    ("@a", i.Available ? 1 : 0), ("@s", i.SortOrder), ("@o", i.Id));
                itemMap[i.Id] = (int)LastId();
            }
        }
        var serverItems = m.Items.Select(i => i.Id).ToHashSet();
        // A linked item the server dropped is removed along with its option links and ItemOptions
        // rows, unless it was edited locally.
        foreach (var (onlineId, localId) in itemMap.ToList().Where(p => !serverItems.Contains(p.Key)))
            if (!ShouldKeepEdit("MenuItems", localId))
            {
                Exec("DELETE FROM MenuItemOptionSets WHERE MenuItemId=@id", ("@id", localId));
                Exec("DELETE FROM ItemOptions WHERE MenuItemId=@id", ("@id", localId));
                Exec("DELETE FROM MenuItems WHERE Id=@id", ("@id", localId));
            }

        // ── Option sets ──
        var setMap = IdMap("OptionSets");
        foreach (var s in m.Sets.Where(s => !Deleted("OptionSets", s.Id)))
        {
            int setLocal;
            if (setMap.TryGetValue(s.Id, out var existing))
            {
                setLocal = existing;
                // A set edited locally is skipped entirely: its name, choices and links all stay
                // as they are locally.
                if (ShouldKeepEdit("OptionSets", setLocal)) continue;
                Exec("UPDATE OptionSets SET Name=@n, Color=@c WHERE Id=@id",
                    ("@n", s.Name), ("@c", s.Color), ("@id", setLocal));
            }
            else
            {
                Exec("INSERT INTO OptionSets (Name, Color, OnlineId) VALUES (@n,@c,@o)", ("@n", s.Name), ("@c", s.Color), ("@o", s.Id));
                setLocal = (int)LastId();
                setMap[s.Id] = setLocal;
            }
            // Choices are replaced in full and numbered 0 upwards in server order, so a choice
            // removed on the server disappears here.
            Exec("DELETE FROM OptionSetItems WHERE OptionSetId=@id", ("@id", setLocal));
            var ocSort = 0;
            foreach (var ch in s.Choices)
                Exec("INSERT INTO OptionSetItems (OptionSetId, Name, ExtraCharge, SortOrder) VALUES (@s,@n,@c,@o)",
                    ("@s", setLocal), ("@n", ch.Name), ("@c", (double)ch.ExtraCharge), ("@o", ocSort++));
            var existingLinks = new List<int>();
            using (var lc = Cmd("SELECT MenuItemId FROM MenuItemOptionSets WHERE OptionSetId=@id", ("@id", setLocal)))
            using (var lr = lc.ExecuteReader())
                while (lr.Read()) existingLinks.Add(lr.GetInt32(0));
            // Links to items edited locally are kept. All other links for this set are removed and
            // then rebuilt from the server's item list.
            foreach (var localItemId in existingLinks.Where(x => !ShouldKeepEdit("MenuItems", x)))
                Exec("DELETE FROM MenuItemOptionSets WHERE OptionSetId=@s AND MenuItemId=@i", ("@s", setLocal), ("@i", localItemId));
            foreach (var onlineItemId in s.ItemIds)
                if (itemMap.TryGetValue(onlineItemId, out var localItemId) && !ShouldKeepEdit("MenuItems", localItemId))
                    Exec("INSERT OR IGNORE INTO MenuItemOptionSets (MenuItemId, OptionSetId) VALUES (@i,@s)", ("@i", localItemId), ("@s", setLocal));
        }
        var serverSets = m.Sets.Select(s => s.Id).ToHashSet();
        // Linked sets the server no longer lists are removed with their choices and links, unless
        // they were edited locally.
        foreach (var (onlineId, localId) in setMap.ToList().Where(p => !serverSets.Contains(p.Key)))
            if (!ShouldKeepEdit("OptionSets", localId))
            {
                Exec("DELETE FROM OptionSetItems WHERE OptionSetId=@id", ("@id", localId));
                Exec("DELETE FROM MenuItemOptionSets WHERE OptionSetId=@id", ("@id", localId));
                Exec("DELETE FROM OptionSets WHERE Id=@id", ("@id", localId));
            }

        // Nothing above becomes visible to other connections until this commit. An exception
        // before it rolls back the whole pull.
        tx.Commit();
    }
}
