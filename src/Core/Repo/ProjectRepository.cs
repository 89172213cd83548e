/*
 * Stores estimating projects in a local SQLite file: project headers, numbered revisions, scope
 * line items per revision, and one pricing JSON blob per revision. Initialize must run first. It
 * saves the file path that every other method passes to Open, and it builds or upgrades the
 * schema. Each public method opens and disposes its own connection, so no transaction spans
 * several calls. Creating a project also creates its first revision. Export walks the revisions to
 * gather items and pricing into a package, and import replays a package through the same create,
 * upsert and save methods to build a new local project.
 */
using Microsoft.Data.Sqlite;
using JalroRex.Core.Models;

namespace JalroRex.Core.Repo;

public sealed class ProjectRepository
{
    /// <summary>
    /// Stays empty until Initialize sets it, and Open refuses to connect while it is empty or
    /// whitespace.
    /// </summary>
    private string _dbPath = "";


    /// <summary>
    /// Must be called before any other member. It records the path and then creates any missing
    /// tables and columns, and it may be called again with another path.
    /// </summary>
    public void Initialize(string dbPath)
    {
        _dbPath = dbPath;
        EnsureSchema();
    }

    /// <summary>
    /// CREATE TABLE IF NOT EXISTS leaves existing tables as they are. A database made before some
    /// columns existed therefore keeps its old layout, and the ALTER statements below add those
    /// columns afterwards.
    /// </summary>
    private void EnsureSchema()
    {
        using var con = Open();
        using var cmd = con.CreateCommand();

        // The pricing table uses revision_id as its primary key, so each revision holds at most
        // one pricing row. SavePricing's ON CONFLICT upsert depends on that key.
        cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS projects (
  project_id INTEGER PRIMARY KEY AUTOINCREMENT,
  remote_bid_id TEXT,
  job_name TEXT NOT NULL,
  job_number TEXT,
  estimator TEXT,
  customer_company TEXT,
  customer_contact TEXT,
  customer_phone TEXT,
  customer_email TEXT,
  site_address TEXT,
  site_city TEXT,
  site_state TEXT,
  site_zip TEXT,
  site_name TEXT,
  site_contact_name TEXT,
  site_contact_phone TEXT,
  assumptions_notes TEXT,
  custom_category_name TEXT,
  created_utc TEXT NOT NULL,
  updated_utc TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS revisions (
  revision_id INTEGER PRIMARY KEY AUTOINCREMENT,
  project_id INTEGER NOT NULL,
  revision_number INTEGER NOT NULL,
  revision_name TEXT NOT NULL,
  created_utc TEXT NOT NULL,
  FOREIGN KEY(project_id) REFERENCES projects(project_id)
);

CREATE TABLE IF NOT EXISTS scope_items (
  item_id INTEGER PRIMARY KEY AUTOINCREMENT,
  revision_id INTEGER NOT NULL,
  category INTEGER NOT NULL,
  description TEXT NOT NULL,
  qty REAL NOT NULL,
  unit TEXT,
  base_material_cost REAL NOT NULL,
  markup_percent REAL NOT NULL,
  labor_task TEXT,
  labor_hours REAL NOT NULL,
  labor_rate REAL NOT NULL,
  is_misc_material INTEGER NOT NULL,
  FOREIGN KEY(revision_id) REFERENCES revisions(revision_id)
);

CREATE TABLE IF NOT EXISTS pricing (
  revision_id INTEGER PRIMARY KEY,
  pricing_json TEXT NOT NULL,
  FOREIGN KEY(revision_id) REFERENCES revisions(revision_id)
);
";
        cmd.ExecuteNonQuery();

        // On a new database these columns already exist from the CREATE above, so each ALTER fails
        // and TryExec discards the error. On an older database the ALTER adds the column.
        TryExec(con, "ALTER TABLE projects ADD COLUMN site_name TEXT;");
        TryExec(con, "ALTER TABLE projects ADD COLUMN site_contact_name TEXT;");
        TryExec(con, "ALTER TABLE projects ADD COLUMN site_contact_phone TEXT;");
        TryExec(con, "ALTER TABLE projects ADD COLUMN remote_bid_id TEXT;");
    }

    /// <summary>
    /// Runs one statement and discards any exception it throws, whatever the cause. Callers
    /// therefore cannot tell whether the statement took effect.
    /// </summary>
    private static void TryExec(SqliteConnection con, string sql)
    {
        try 
        {
            using var c = con.CreateCommand();
            c.CommandText = sql;
            c.ExecuteNonQuery();
        }
        catch { }
    }

    /// <summary>
    /// Returns an already opened connection that the caller owns and must dispose. The data source
    /// is the raw path saved by Initialize.
    /// </summary>
    private SqliteConnection Open()
    {
        if (string.IsNullOrWhiteSpace(_dbPath))
            throw new InvalidOperationException("ProjectRepository not initialized.");

        var cs = $"Data Source={_dbPath}";
        var con = new SqliteConnection(cs);
        con.Open();
        return con;
    }

    // ---------------- Projects ----------------

    public IReadOnlyList<ProjectHeader> GetProjects()
    {
        // Times are stored as round-trip "O" strings of UtcNow, which all share the same +00:00
        // offset. Sorting those strings in descending text order therefore lists the most recently
        // updated project first.
        using var con = Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT project_id, remote_bid_id, job_name, job_number, estimator, customer_company, customer_contact, customer_phone, customer_email, site_address, site_city, site_state, site_zip, site_name, site_contact_name, site_contact_phone, assumptions_notes, custom_category_name, created_utc, updated_utc FROM projects ORDER BY updated_utc DESC;";
        var list = new List<ProjectHeader>();
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            // Nullable text columns come back as empty strings rather than null, except
            // custom_category_name, which falls back to "Custom". CreatedUtc and UpdatedUtc are
            // parsed with DateTimeOffset.Parse, so a malformed stored time throws here.
            list.Add(new ProjectHeader
            {
                ProjectId = rd.GetInt64(0),
                RemoteBidId = rd.IsDBNull(1) ? "" : rd.GetString(1),
                JobName = rd.GetString(2),
                JobNumber = rd.IsDBNull(3) ? "" : rd.GetString(3),
                Estimator = rd.IsDBNull(4) ? "" : rd.GetString(4),
                CustomerCompany = rd.IsDBNull(5) ? "" : rd.GetString(5),
                CustomerContact = rd.IsDBNull(6) ? "" : rd.GetString(6),
                CustomerPhone = rd.IsDBNull(7) ? "" : rd.GetString(7),
                CustomerEmail = rd.IsDBNull(8) ? "" : rd.GetString(8),
                SiteAddress = rd.IsDBNull(9) ? "" : rd.GetString(9),
                SiteCity = rd.IsDBNull(10) ? "" : rd.GetString(10),
                SiteState = rd.IsDBNull(11) ? "" : rd.GetString(11),
                SiteZip = rd.IsDBNull(12) ? "" : rd.GetString(12),
                SiteName = rd.IsDBNull(13) ? "" : rd.GetString(13),
                SiteContactName = rd.IsDBNull(14) ? "" : rd.GetString(14),
                SiteContactPhone = rd.IsDBNull(15) ? "" : rd.GetString(15),
                AssumptionsNotes = rd.IsDBNull(16) ? "" : rd.GetString(16),
                CustomCategoryName = rd.IsDBNull(17) ? "Custom" : rd.GetString(17),
                CreatedUtc = DateTimeOffset.Parse(rd.GetString(18)),
                UpdatedUtc = DateTimeOffset.Parse(rd.GetString(19))
            });
        }
        return list;
    }

    public ProjectHeader CreateProject(ProjectHeader p)
    {
        // Mutates and returns the same object the caller passed in. It stamps both times, assigns
        // the new id, and then adds a first revision named "Rev 1" with no items or pricing.
        using var con = Open();
        using var cmd = con.CreateCommand();

        p.CreatedUtc = DateTimeOffset.UtcNow;
        p.UpdatedUtc = DateTimeOffset.UtcNow;

        // remote_bid_id is not part of this insert, so a new row starts with it null.
        // ImportBidPackage sets it afterwards through SetRemoteBidId.
        cmd.CommandText = @"
INSERT INTO projects(job_name, job_number, estimator, customer_company, customer_contact, customer_phone, customer_email,
  site_address, site_city, site_state, site_zip, site_name, site_contact_name, site_contact_phone,
  assumptions_notes, custom_category_name, created_utc, updated_utc)
VALUES($job_name,$job_number,$estimator,$customer_company,$customer_contact,$customer_phone,$customer_email,
  $site_address,$site_city,$site_state,$site_zip,$site_name,$site_contact_name,$site_contact_phone,
  $assumptions_notes,$custom_category_name,$created_utc,$updated_utc);
SELECT last_insert_rowid();";

        cmd.Parameters.AddWithValue("$job_name", p.JobName);
        cmd.Parameters.AddWithValue("$job_number", p.JobNumber);
        cmd.Parameters.AddWithValue("$estimator", p.Estimator);
        cmd.Parameters.AddWithValue("$customer_company", p.CustomerCompany);
        cmd.Parameters.AddWithValue("$customer_contact", p.CustomerContact);
        cmd.Parameters.AddWithValue("$customer_phone", p.CustomerPhone);
        cmd.Parameters.AddWithValue("$customer_email", p.CustomerEmail);
        cmd.Parameters.AddWithValue("$site_address", p.SiteAddress);
        cmd.Parameters.AddWithValue("$site_city", p.SiteCity);
        cmd.Parameters.AddWithValue("$site_state", p.SiteState);
        cmd.Parameters.AddWithValue("$site_zip", p.SiteZip);
        cmd.Parameters.AddWithValue("$site_name", p.SiteName);
        cmd.Parameters.AddWithValue("$site_contact_name", p.SiteContactName);
        cmd.Parameters.AddWithValue("$site_contact_phone", p.SiteContactPhone);
        cmd.Parameters.AddWithValue("$assumptions_notes", p.AssumptionsNotes);
        cmd.Parameters.AddWithValue("$custom_category_name", p.CustomCategoryName);
        cmd.Parameters.AddWithValue("$created_utc", p.CreatedUtc.ToString("O"));
        cmd.Parameters.AddWithValue("$updated_utc", p.UpdatedUtc.ToString("O"));

        // The INSERT returns no rows, so ExecuteScalar yields the value of the trailing SELECT
        // last_insert_rowid(). That value is SQLite's 64-bit integer id for the new row.
        p.ProjectId = (long)(cmd.ExecuteScalar() ?? 0L);

        // Opens a second connection while this one is still open. The insert above has already
        // executed, so the new project id is valid for the revision row.
        CreateRevisionFrom(p.ProjectId, null, "Rev 1");
        return p;
    }

    public void UpdateProject(ProjectHeader p)
    {
        // Rewrites every editable header column and bumps updated_utc. remote_bid_id and
        // created_utc are left unchanged. If the id matches no row, nothing is updated and no
        // error is raised.
        using var con = Open();
        using var cmd = con.CreateCommand();

        p.UpdatedUtc = DateTimeOffset.UtcNow;

        cmd.CommandText = @"
UPDATE projects SET
  job_name=$job_name,
  job_number=$job_number,
  estimator=$estimator,
  customer_company=$customer_company,
  customer_contact=$customer_contact,
  customer_phone=$customer_phone,
  customer_email=$customer_email,
  site_address=$site_address,
  site_city=$site_city,
  site_state=$site_state,
  site_zip=$site_zip,
  site_name=$site_name,
  site_contact_name=$site_contact_name,
  site_contact_phone=$site_contact_phone,
  assumptions_notes=$assumptions_notes,
  custom_category_name=$custom_category_name,
  updated_utc=$updated_utc
WHERE project_id=$project_id;";

        cmd.Parameters.AddWithValue("$project_id", p.ProjectId);
        cmd.Parameters.AddWithValue("$job_name", p.JobName);
        cmd.Parameters.AddWithValue("$job_number", p.JobNumber);
        cmd.Parameters.AddWithValue("$estimator", p.Estimator);
        cmd.Parameters.AddWithValue("$customer_company", p.CustomerCompany);
        cmd.Parameters.AddWithValue("$customer_contact", p.CustomerContact);
        cmd.Parameters.AddWithValue("$customer_phone", p.CustomerPhone);
        cmd.Parameters.AddWithValue("$customer_email", p.CustomerEmail);
        cmd.Parameters.AddWithValue("$site_address", p.SiteAddress);
        cmd.Parameters.AddWithValue("$site_city", p.SiteCity);
        cmd.Parameters.AddWithValue("$site_state", p.SiteState);
        cmd.Parameters.AddWithValue("$site_zip", p.SiteZip);
        cmd.Parameters.AddWithValue("$site_name", p.SiteName);
        cmd.Parameters.AddWithValue("$site_contact_name", p.SiteContactName);
        cmd.Parameters.AddWithValue("$site_contact_phone", p.SiteContactPhone);
        cmd.Parameters.AddWithValue("$assumptions_notes", p.AssumptionsNotes);
        cmd.Parameters.AddWithValue("$custom_category_name", p.CustomCategoryName);
        cmd.Parameters.AddWithValue("$updated_utc", p.UpdatedUtc.ToString("O"));

        cmd.ExecuteNonQuery();
    }

    public void SetRemoteBidId(long projectId, string remoteBidId)
    {
        // Also bumps updated_utc, which moves the project to the top of GetProjects. A null id is
        // stored as an empty string.
        using var con = Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "UPDATE projects SET remote_bid_id=$remote, updated_utc=$utc WHERE project_id=$id;";
        cmd.Parameters.AddWithValue("$remote", remoteBidId ?? "");
        cmd.Parameters.AddWithValue("$utc", DateTimeOffset.UtcNow.ToString("O"));
        cmd.Parameters.AddWithValue("$id", projectId);
        cmd.ExecuteNonQuery();
    }

    public BidPackage ExportBidPackage(ProjectHeader project, AppSettings defaults)
    {
        // Builds the package from what is stored. The caller's ProjectHeader instance is placed in
        // it as is, and BidId is copied from its RemoteBidId.
        var pkg = new BidPackage
        {
            BidId = project.RemoteBidId,
            Project = project,
            ExportedUtc = DateTimeOffset.UtcNow
        };

        // GetRevisions returns the highest number first, so the list is re-sorted here to put
        // revisions in ascending order in the package.
        var revisions = GetRevisions(project.ProjectId).OrderBy(r => r.RevisionNumber);
        foreach (var rev in revisions)
        {
            pkg.Revisions.Add(new BidRevisionPackage
            {
                Revision = rev,
                ScopeItems = GetScopeItems(rev.RevisionId).ToList(),
                Pricing = GetPricing(rev.RevisionId, defaults)
            });
        }

        return pkg;
    }

    /// <summary>Creates a NEW local project from a bid package. Always a fresh local copy.</summary>
    public (ProjectHeader project, RevisionHeader revision) ImportBidPackage(BidPackage package)
    {
        // Only format version 1 is accepted. A package without a project is rejected before
        // anything is written.
        if (package.FormatVersion != 1 || package.Project == null)
            throw new InvalidOperationException("Unsupported or invalid bid package.");

        var p = package.Project;
        // The package's own project object is reused and mutated. CreateProject sets the real id
        // and both times, which overwrites whatever the package carried.
        p.ProjectId = 0;
        p.RemoteBidId = package.BidId ?? "";
        p.JobName = string.IsNullOrWhiteSpace(p.JobName) ? "Imported Bid" : p.JobName;

        var created = CreateProject(p);
        // Needed because CreateProject's insert does not write remote_bid_id.
        SetRemoteBidId(created.ProjectId, p.RemoteBidId);

        // CreateProject has just added exactly one revision, "Rev 1", to this new project. Single
        // returns that revision and throws if the count is anything else.
        var firstRev = GetRevisions(created.ProjectId).Single();
        RevisionHeader currentRev = firstRev;
        // Revisions are replayed in ascending number. The first reuses "Rev 1" and each later one
        // gets a newly created empty revision. If the package has no revisions, the project keeps
        // only an empty "Rev 1", gets no pricing row, and that revision is returned.
        var ordered = package.Revisions.OrderBy(r => r.Revision.RevisionNumber).ToList();
        for (int i = 0; i < ordered.Count; i++)
        {
            var rp = ordered[i];
            var targetRev = i == 0 ? firstRev : CreateRevisionFrom(created.ProjectId, null, rp.Revision.RevisionName);

            // Overwrites the number, name and creation time that CreateRevisionFrom assigned with
            // the package's values. For example, a package holding revisions 2 and 5 ends up with
            // local revisions numbered 2 and 5, not 1 and 2.
            using (var con = Open())
            using (var renameCmd = con.CreateCommand())
            {
                renameCmd.CommandText =
                    "UPDATE revisions SET revision_number=$num, revision_name=$name, created_utc=$utc WHERE revision_id=$id;";
                renameCmd.Parameters.AddWithValue("$num", rp.Revision.RevisionNumber);
                renameCmd.Parameters.AddWithValue("$name", rp.Revision.RevisionName);
                renameCmd.Parameters.AddWithValue("$utc", rp.Revision.CreatedUtc.ToString("O"));
                renameCmd.Parameters.AddWithValue("$id", targetRev.RevisionId);
                renameCmd.ExecuteNonQuery();
            }
            // The returned header carries what was just written.
            targetRev.RevisionNumber = rp.Revision.RevisionNumber;
            targetRev.RevisionName = rp.Revision.RevisionName;
            targetRev.CreatedUtc = rp.Revision.CreatedUtc;

            // A null item list is treated as empty.
            foreach (var it in rp.ScopeItems ?? new List<ScopeItem>())
            {
                // Resetting the id to 0 sends UpsertScopeItem down its insert branch, so each item
                // gets a new local row under the target revision instead of updating an id from
                // the package.
                it.ItemId = 0;
                it.RevisionId = targetRev.RevisionId;
                UpsertScopeItem(it);
            }

            // A missing pricing object is saved as a default-constructed RevisionPricing, so every
            // imported revision ends with a pricing row.
            SavePricing(targetRev.RevisionId, rp.Pricing ?? new RevisionPricing());
            // After the loop this holds the highest-numbered imported revision, which is what the
            // method returns.
            currentRev = targetRev;
        }

        created.RemoteBidId = p.RemoteBidId;
        return (created, currentRev);
    }

    // ---------------- Revisions ----------------

    public IReadOnlyList<RevisionHeader> GetRevisions(long projectId)
    {
        using var con = Open();
        using var cmd = con.CreateCommand();
        // Ordered highest revision number first. Callers that need ascending order re-sort the
        // result.
        cmd.CommandText = "SELECT revision_id, project_id, revision_number, revision_name, created_utc FROM revisions WHERE project_id=$pid ORDER BY revision_number DESC;";
        cmd.Parameters.AddWithValue("$pid", projectId);

        var list = new List<RevisionHeader>();
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            list.Add(new RevisionHeader
            {
                RevisionId = rd.GetInt64(0),
                ProjectId = rd.GetInt64(1),
                RevisionNumber = rd.GetInt32(2),
                RevisionName = rd.GetString(3),
                CreatedUtc = DateTimeOffset.Parse(rd.GetString(4))
            });
        }
        return list;
    }

    /// <summary>Creates a new revision. If fromRevisionId is null, creates an empty revision (uses pricing defaults elsewhere).</summary>
    public RevisionHeader CreateRevisionFrom(long projectId, long? fromRevisionId)
    {
        // The name is the current UTC time formatted as yyyyMMdd-HHmmss. Two revisions created in
        // the same second therefore get the same name.
        string newName = $"Rev {DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}";
        return CreateRevisionFrom(projectId, fromRevisionId, newName);
    }

    /// <summary>Creates a new revision with an explicit revision name. If fromRevisionId is null, creates an empty revision (uses pricing defaults elsewhere).</summary>
    public RevisionHeader CreateRevisionFrom(long projectId, long? fromRevisionId, string newName)
    {
        // One connection serves all steps, but the steps are separate statements with no
        // transaction around them.
        using var con = Open();

        int nextNum;
        using (var cmd = con.CreateCommand())
        {
            // Gives one more than the project's highest number. With revisions 1 and 2 it yields
            // 3, and with none IFNULL turns the NULL maximum into 0, yielding 1.
            cmd.CommandText = "SELECT IFNULL(MAX(revision_number),0)+1 FROM revisions WHERE project_id=$pid;";
            cmd.Parameters.AddWithValue("$pid", projectId);
            nextNum = Convert.ToInt32(cmd.ExecuteScalar() ?? 1);
        }

        long newId;
        using (var cmd = con.CreateCommand())
        {
            cmd.CommandText = @"
INSERT INTO revisions(project_id, revision_number, revision_name, created_utc)
VALUES($pid,$num,$name,$utc);
SELECT last_insert_rowid();";
            cmd.Parameters.AddWithValue("$pid", projectId);
            cmd.Parameters.AddWithValue("$num", nextNum);
            cmd.Parameters.AddWithValue("$name", newName);
            cmd.Parameters.AddWithValue("$utc", DateTimeOffset.UtcNow.ToString("O"));
            newId = (long)(cmd.ExecuteScalar() ?? 0L);
        }

        // clone scope items
        if (fromRevisionId.HasValue)
        {
            // Copies every item of the source revision as new rows under the new id, letting
            // AUTOINCREMENT assign fresh item ids. The source revision is not checked to belong to
            // the same project.
            using (var cmd = con.CreateCommand())
            {
                cmd.CommandText = @"
INSERT INTO scope_items(revision_id, category, description, qty, unit, base_material_cost, markup_percent, labor_task, labor_hours, labor_rate, is_misc_material)
SELECT $newRev, category, description, qty, unit, base_material_cost, markup_percent, labor_task, labor_hours, labor_rate, is_misc_material
FROM scope_items WHERE revision_id=$fromRev;";
                cmd.Parameters.AddWithValue("$newRev", newId);
                cmd.Parameters.AddWithValue("$fromRev", fromRevisionId.Value);
                cmd.ExecuteNonQuery();
            }

            // clone pricing
            using (var cmd = con.CreateCommand())
            {
                // The pricing JSON is copied verbatim. If the source has no pricing row, the new
                // revision gets none, and GetPricing later builds one from defaults.
                cmd.CommandText = "SELECT pricing_json FROM pricing WHERE revision_id=$rid LIMIT 1;";
                cmd.Parameters.AddWithValue("$rid", fromRevisionId.Value);
                var json = cmd.ExecuteScalar() as string;
                if (!string.IsNullOrWhiteSpace(json))
                {
                    using var c2 = con.CreateCommand();
                    // A plain INSERT is enough because newId was created just above and has no
                    // pricing row yet.
                    c2.CommandText = "INSERT INTO pricing(revision_id, pricing_json) VALUES($rid,$json);";
                    c2.Parameters.AddWithValue("$rid", newId);
                    c2.Parameters.AddWithValue("$json", json);
                    c2.ExecuteNonQuery();
                }
            }
        }

        // CreatedUtc is taken again here, so it can differ slightly from the time stored in the
        // row.
        return new RevisionHeader
        {
            RevisionId = newId,
            ProjectId = projectId,
            RevisionNumber = nextNum,
            RevisionName = newName,
            CreatedUtc = DateTimeOffset.UtcNow
        };
    }

    // ---------------- Scope Items ----------------

    public IReadOnlyList<ScopeItem> GetScopeItems(long revisionId)
    {
        // Rows come back in item_id order, which is the order they were inserted.
        using var con = Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"SELECT item_id, revision_id, category, description, qty, unit, base_material_cost, markup_percent, labor_task, labor_hours, labor_rate, is_misc_material FROM scope_items WHERE revision_id=$rid ORDER BY item_id;";
        cmd.Parameters.AddWithValue("$rid", revisionId);

        var list = new List<ScopeItem>();
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            // REAL columns are read as double and cast to decimal, so the values carry double
            // precision rather than exact decimal precision. is_misc_material counts as true only
            // when it holds exactly 1.
            list.Add(new ScopeItem
            {
                ItemId = rd.GetInt64(0),
                RevisionId = rd.GetInt64(1),
                Category = (SystemCategory)rd.GetInt32(2),
                Description = rd.GetString(3),
                Quantity = (decimal)rd.GetDouble(4),
                Unit = rd.IsDBNull(5) ? "" : rd.GetString(5),
                BaseMaterialCost = (decimal)rd.GetDouble(6),
                MarkupPercent = (decimal)rd.GetDouble(7),
                LaborTask = rd.IsDBNull(8) ? "" : rd.GetString(8),
                LaborHours = (decimal)rd.GetDouble(9),
                LaborRate = (decimal)rd.GetDouble(10),
                IsMiscMaterial = rd.GetInt32(11) == 1
            });
        }
        return list;
    }

    /// <summary>
    /// Decides between insert and update by ItemId and writes the resulting id back into the same
    /// object.
    /// </summary>
    public void UpsertScopeItem(ScopeItem it)
    {
        using var con = Open();
        using var cmd = con.CreateCommand();

        // Any id of zero or below is treated as a new item.
        if (it.ItemId <= 0)
        {
            cmd.CommandText = @"
INSERT INTO scope_items(revision_id, category, description, qty, unit, base_material_cost, markup_percent, labor_task, labor_hours, labor_rate, is_misc_material)
VALUES($rid,$cat,$desc,$qty,$unit,$bmc,$mk,$task,$hrs,$rate,$misc);
SELECT last_insert_rowid();";
        }
        else
        {
            // revision_id is not in this SET list, so an update never moves an item to another
            // revision. The $rid parameter added below is used only by the insert.
            cmd.CommandText = @"
UPDATE scope_items SET
  category=$cat,
  description=$desc,
  qty=$qty,
  unit=$unit,
  base_material_cost=$bmc,
  markup_percent=$mk,
  labor_task=$task,
  labor_hours=$hrs,
  labor_rate=$rate,
  is_misc_material=$misc
WHERE item_id=$id;
SELECT $id;";
            // SELECT $id returns the id unchanged, so both branches yield an id from
            // ExecuteScalar. If no row matches, the update changes nothing and the id is still
            // returned.
            cmd.Parameters.AddWithValue("$id", it.ItemId);
        }

        cmd.Parameters.AddWithValue("$rid", it.RevisionId);
        cmd.Parameters.AddWithValue("$cat", (int)it.Category);
        cmd.Parameters.AddWithValue("$desc", it.Description);
        // Decimals are stored as double. For example, 0.1m is saved as the nearest double, and
        // GetScopeItems reads back whatever that double converts to.
        cmd.Parameters.AddWithValue("$qty", (double)it.Quantity);
        cmd.Parameters.AddWithValue("$unit", it.Unit);
        cmd.Parameters.AddWithValue("$bmc", (double)it.BaseMaterialCost);
        cmd.Parameters.AddWithValue("$mk", (double)it.MarkupPercent);
        cmd.Parameters.AddWithValue("$task", it.LaborTask);
        cmd.Parameters.AddWithValue("$hrs", (double)it.LaborHours);
        cmd.Parameters.AddWithValue("$rate", (double)it.LaborRate);
        cmd.Parameters.AddWithValue("$misc", it.IsMiscMaterial ? 1 : 0);

        // In the insert branch this becomes the new row id. In the update branch it is the same id
        // echoed back.
        it.ItemId = (long)(cmd.ExecuteScalar() ?? it.ItemId);
    }

    public void DeleteScopeItem(long itemId)
    {
        // Deleting an id that does not exist affects no rows and raises no error.
        using var con = Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "DELETE FROM scope_items WHERE item_id=$id;";
        cmd.Parameters.AddWithValue("$id", itemId);
        cmd.ExecuteNonQuery();
    }

    // ---------------- Pricing ----------------

    public RevisionPricing GetPricing(long revisionId, AppSettings defaults)
    {
        // Pricing can come from three places. A missing or blank row yields pricing built from the
        // app defaults. Stored JSON is deserialized and its gaps are filled. JSON that fails to
        // parse yields a bare RevisionPricing.
        using var con = Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT pricing_json FROM pricing WHERE revision_id=$rid LIMIT 1;";
        cmd.Parameters.AddWithValue("$rid", revisionId);

        var json = cmd.ExecuteScalar() as string;
        if (string.IsNullOrWhiteSpace(json))
        {
            // For example, with defaults of 10% overhead, 15% profit and 0% payout, every category
            // block starts as 10/15/0 after SeedCategoryOpsFromDefault.
            var p = new RevisionPricing
            {
                Tax = { TaxRatePercent = defaults.DefaultTaxRatePercent },
                DefaultOp =
                {
                    OverheadPercent = defaults.DefaultOverheadPercent,
                    ProfitPercent = defaults.DefaultProfitPercent,
                    TechnicianPayoutPercent = defaults.DefaultTechPayoutPercent
                }
            };
            SeedCategoryOpsFromDefault(p);
            return p;
        }

        try
        {
            // A JSON literal null deserializes to null and is replaced with a new instance.
            var p = System.Text.Json.JsonSerializer.Deserialize<RevisionPricing>(json) ?? new RevisionPricing();
            // DefaultOp must be non-null before seeding, because seeding copies its three
            // percentages into the category blocks.
            p.DefaultOp ??= new CategoryOverheadProfit { Category = SystemCategory.General };

            // BACKWARD COMPAT:
            // Old records may have per-category Op's set to 0.
            // Where a category is all-zero, seed it from Default.
            SeedCategoryOpsFromDefault(p, onlyIfZero: true);

            // Filled in after seeding so that callers can read Adders and Tax without null checks.
            p.Adders ??= new AddersSettings();
            p.Tax ??= new TaxSettings();
            return p;
        }
        catch
        {
            // Any failure inside the try block returns a RevisionPricing with no app defaults
            // applied. Stored pricing that cannot be read therefore is not replaced with
            // configured rates.
            return new RevisionPricing();
        }
    }

    /// <summary>
    /// Ensures all eight category blocks exist and match the category they belong to. With
    /// onlyIfZero false every block is overwritten with DefaultOp's percentages. With onlyIfZero
    /// true only blocks whose three percentages are all zero take them, so a block at 12/0/0 stays
    /// as it is while 0/0/0 becomes the default.
    /// </summary>
    private static void SeedCategoryOpsFromDefault(RevisionPricing p, bool onlyIfZero = false)
    {
        void Seed(CategoryOverheadProfit target, SystemCategory cat)
        {
            // Category is set even when the percentages are left alone, so every block is labelled
            // with its own category.
            target.Category = cat;
            if (!onlyIfZero || (target.OverheadPercent == 0 && target.ProfitPercent == 0 && target.TechnicianPayoutPercent == 0))
            {
                target.OverheadPercent = p.DefaultOp.OverheadPercent;
                target.ProfitPercent = p.DefaultOp.ProfitPercent;
                target.TechnicianPayoutPercent = p.DefaultOp.TechnicianPayoutPercent;
            }
        }

        // Blocks missing from older JSON are created as new objects first. A new block has zero
        // percentages here, so it is then seeded from the default.
        p.OpCctv ??= new CategoryOverheadProfit();
        p.OpAccess ??= new CategoryOverheadProfit();
        p.OpIntrusion ??= new CategoryOverheadProfit();
        p.OpFireAlarm ??= new CategoryOverheadProfit();
        p.OpData ??= new CategoryOverheadProfit();
        p.OpAudio ??= new CategoryOverheadProfit();
        p.OpCustom ??= new CategoryOverheadProfit();
        p.OpGeneral ??= new CategoryOverheadProfit();

        Seed(p.OpCctv, SystemCategory.CCTV);
        Seed(p.OpAccess, SystemCategory.Access);
        Seed(p.OpIntrusion, SystemCategory.Intrusion);
        Seed(p.OpFireAlarm, SystemCategory.FireAlarm);
        Seed(p.OpData, SystemCategory.Data);
        Seed(p.OpAudio, SystemCategory.Audio);
        Seed(p.OpCustom, SystemCategory.Custom);
        Seed(p.OpGeneral, SystemCategory.General);
    }

    public void SavePricing(long revisionId, RevisionPricing pricing)
    {
        // The whole object is serialized with System.Text.Json's default options, which GetPricing
        // matches when deserializing.
        var json = System.Text.Json.JsonSerializer.Serialize(pricing);

        using var con = Open();
        using var cmd = con.CreateCommand();
        // Inserts the first pricing row for a revision, or replaces the JSON in place when the
        // revision_id key already exists.
        cmd.CommandText = @"
INSERT INTO pricing(revision_id, pricing_json) VALUES($rid,$json)
ON CONFLICT(revision_id) DO UPDATE SET pricing_json=excluded.pricing_json;";
        cmd.Parameters.AddWithValue("$rid", revisionId);
        cmd.Parameters.AddWithValue("$json", json);
        cmd.ExecuteNonQuery();
    }
}
