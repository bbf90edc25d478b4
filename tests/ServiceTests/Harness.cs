using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ServiceTests;

/// <summary>The repository, the built service and the stand-ins that stubs/start.sh brings up.</summary>
static class StandIns
{
    /// <summary>
    /// Found by walking up from the test binary's folder to the one holding DalvaTix.sln; if no
    /// ancestor holds it, Parent becomes null at the filesystem root and the loop throws
    /// NullReferenceException.
    /// </summary>
    public static readonly string Root = FindRoot();
    public static readonly string ServiceBuild = Path.Combine(Root, "src", "bin", "Debug", "net48");
    public static readonly string PlatformData = Path.Combine(Root, ".data", "platform");
    /// <summary>
    /// Lazy runs Start at most once per process, so every test shares one bring-up; if Start
    /// throws, Lazy caches the exception and each later EnsureStarted rethrows it.
    /// </summary>
    static readonly Lazy<bool> started = new(Start);

    static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "DalvaTix.sln"))) dir = dir.Parent!;
        return dir.FullName;
    }

    static bool Start()
    {
        var start = Process.Start(new ProcessStartInfo("bash", Path.Combine(Root, "stubs", "start.sh")) { RedirectStandardOutput = true })!;
        // Output is read to the end before WaitForExit so that the script cannot block on a full
        // output pipe.
        start.StandardOutput.ReadToEnd();
        start.WaitForExit();
        if (start.ExitCode != 0) throw new InvalidOperationException("stubs/start.sh failed");
        return true;
    }

    public static void EnsureStarted() => _ = started.Value;

    public static string[] Setting(string file) => File.ReadAllLines(Path.Combine(Root, "src", file));
}

/// <summary>A database of its own for one test, made and filled through the SQL Server stand-in.</summary>
public sealed class TestDatabase
{
    /// <summary>
    /// "t_" plus 12 hex digits of a GUID; it is used unquoted in CREATE DATABASE and as the
    /// catalog, so it must stay a plain identifier.
    /// </summary>
    public readonly string Name = "t_" + Guid.NewGuid().ToString("N")[..12];

    public TestDatabase(bool withSettings = true)
    {
        StandIns.EnsureStarted();
        // The database is created over a connection to master, since the new catalog cannot be
        // opened before it exists; the scripts then run against the new one.
        using (var master = Open("master")) Run(master, "CREATE DATABASE " + Name);
        Script("schema.sql");
        if (withSettings) Script("settings.sql");
    }

    public static string ConnectionString(string database)
    {
        var server = StandIns.Setting("ServerName.txt")[0];
        var login = StandIns.Setting("ServerDetail.txt");
        // Pooling=false makes each Open a new physical connection that is really closed on
        // Dispose, so no pooled connection stays attached to a test database.
        return "Data Source=" + server + ";Initial Catalog=" + database + ";User ID=" + login[0] + ";Password=" + login[1] + ";Pooling=false";
    }

    static SqlConnection Open(string database)
    {
        var connection = new SqlConnection(ConnectionString(database));
        connection.Open();
        return connection;
    }

    static void Run(SqlConnection connection, string sql)
    {
        using var command = new SqlCommand(sql, connection);
        command.ExecuteNonQuery();
    }

    void Script(string file)
    {
        var text = File.ReadAllText(Path.Combine(StandIns.Root, "db", file));
        // Splits on lines holding only GO, because SqlCommand does not accept GO, which only batch
        // tools treat as a separator; Multiline makes ^ and $ match per line, the match is
        // case-sensitive, and empty batches are dropped.
        foreach (var batch in Regex.Split(text, @"^\s*GO\s*$", RegexOptions.Multiline).Where(b => b.Trim() != "")) Exec(batch);
    }

    public void Exec(string sql)
    {
        // Each Exec and Rows call opens its own connection, so session state such as temp tables
        // or SET options does not carry from one call to the next.
        using var connection = Open(Name);
        Run(connection, sql);
    }

    public DataTable Rows(string sql)
    {
        using var connection = Open(Name);
        var table = new DataTable();
        new SqlDataAdapter(sql, connection).Fill(table);
        return table;
    }

    /// <summary>
    /// Takes the first cell of the first row; a query that returns no rows throws instead of giving
    /// null.
    /// </summary>
    public object Scalar(string sql) => Rows(sql).Rows[0][0];

    /// <summary>
    /// The argument is a table name plus an optional where clause, e.g. "ItemAPISync where QtyWHAPP
    /// is not null".
    /// </summary>
    public int Count(string sql) => Convert.ToInt32(Scalar("select count(*) from " + sql));
}

/// <summary>What the ordering platform stand-in holds in its data folder.</summary>
static class Platform
{
    public static void Reset(string ordersJson = "[]")
    {
        Directory.CreateDirectory(StandIns.PlatformData);
        // Every .json file is removed so that posts stored for an earlier test do not survive;
        // tests that expect Read to return null rely on this.
        foreach (var file in Directory.GetFiles(StandIns.PlatformData, "*.json")) File.Delete(file);
        File.WriteAllText(Path.Combine(StandIns.PlatformData, "orders.json"), ordersJson);
    }

    public static JsonNode? Read(string file)
    {
        var path = Path.Combine(StandIns.PlatformData, file);
        // A missing file gives null, which the tests take to mean that nothing of that kind was
        // stored.
        return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) : null;
    }

    /// <summary>
    /// Single throws if no order, or more than one order, has that number.
    /// </summary>
    public static JsonObject Order(string number) =>
        Read("orders.json")!.AsArray().OfType<JsonObject>().Single(o => o["purchaseorder_number"]!.ToString() == number);
}

/// <summary>The built service in a folder of its own, started and stopped with mono-service.</summary>
public sealed class ServiceRun : IDisposable
{
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "whatsapp-" + Guid.NewGuid().ToString("N")[..12]);
    string Lock => Path.Combine(Folder, "service.lock");
    public string Log(string file) => Path.Combine(Folder, "ErrLog", file);

    public ServiceRun(string database, string? server = null)
    {
        Directory.CreateDirectory(Folder);
        // Copies only the top-level files of the build; subfolders are not copied.
        foreach (var file in Directory.GetFiles(StandIns.ServiceBuild)) File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
        // The copy's ServerName.txt gets two lines: the server (the given one, or the shared
        // setting) and then the test database's name.
        File.WriteAllLines(Path.Combine(Folder, "ServerName.txt"), new[] { server ?? StandIns.Setting("ServerName.txt")[0], database });
    }

    public ServiceRun Start()
    {
        // -l: names the lock file that receives the host's process id, and -n: gives the service
        // name. The launcher is waited for first, and the lock file is then polled.
        var start = new ProcessStartInfo("mono-service", "-l:" + Lock + " -n:Service1 WhatsAppService.exe") { WorkingDirectory = Folder };
        // MONO_IOMAP=all makes Mono match file paths regardless of case and backslashes.
        start.Environment["MONO_IOMAP"] = "all";
        Process.Start(start)!.WaitForExit();
        // The file is also checked for non-empty content, because it can exist before the process
        // id has been written into it.
        Until(() => File.Exists(Lock) && File.ReadAllText(Lock).Trim() != "", "the service to start");
        return this;
    }

    /// <summary>
    /// Throws if the lock file is missing or does not hold a number.
    /// </summary>
    public int ProcessId => int.Parse(File.ReadAllText(Lock).Trim());

    public bool Running => Alive(ProcessId);

    /// <summary>A process that has ended may linger as a zombie until it is reaped.</summary>
    static bool Alive(int pid)
    {
        // A process in state Z has exited but has not been reaped, so it counts as not alive; a
        // missing /proc entry raises an IOException and also gives false.
        try { return !File.ReadAllText("/proc/" + pid + "/status").Contains("State:\tZ"); }
        catch (IOException) { return false; }
    }

    public string Text(string file) => File.Exists(Log(file)) ? File.ReadAllText(Log(file)) : "";

    /// <summary>Waits until a log file holds the text.</summary>
    public void WaitFor(string file, string text, int seconds = 60) => Until(() => Text(file).Contains(text), text + " in " + file, seconds);

    /// <summary>Runs the service in a new folder until a log file holds the text, then stops it.</summary>
    public static void Once(string database, string file, string text)
    {
        // The using statement makes Dispose, and so Stop, run even when WaitFor times out.
        using var service = new ServiceRun(database).Start();
        service.WaitFor(file, text);
    }

    public static void Until(Func<bool> condition, string what, int seconds = 60)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        // Checks every 200 ms. A condition that is already true returns at once; on timeout the
        // message reads, e.g., "Waited 60 s for Invoice Sync End in WhatsAppInv.txt".
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Waited " + seconds + " s for " + what);
            Thread.Sleep(200);
        }
    }

    /// <summary>Stops the service as its host does (SIGTERM to the process in the lock file).
    /// mono-service loses a signal that comes before it waits for one, so it is sent each second.</summary>
    public void Stop()
    {
        // With no lock file there is nothing to stop; because a successful Stop deletes the lock,
        // a second Stop or Dispose does nothing.
        if (!File.Exists(Lock)) return;
        int pid = ProcessId;
        // Each attempt sends kill (SIGTERM by default), waits one second and checks again, for up
        // to 20 s; on TimeoutException the lock file is left in place.
        Until(() =>
        {
            Process.Start("kill", pid.ToString())!.WaitForExit();
            Thread.Sleep(1000);
            return !Alive(pid);
        }, "the service to end", 20);
        File.Delete(Lock);
    }

    public void Dispose() => Stop();
}
