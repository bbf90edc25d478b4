/*
 * Checks the service's lifecycle. Starting it creates the order tables and runs the invoice, order
 * and master loops, and a missing or incomplete SyncDetail.txt does not stop them. Stopping it
 * ends its process, and missing settings or an unreachable database server are logged. Tests wait
 * for markers in the service's log files, and use a fixed sleep only to show that something did
 * not happen.
 */
using Xunit;

namespace ServiceTests;

public class StartStopTests
{
    [Fact]
    public void StartCreatesItsTablesAndRunsTheThreeLoops()
    {
        var db = new TestDatabase();
        Platform.Reset();
        // Each loop writes its start marker to its own log file.
        using var service = new ServiceRun(db.Name).Start();
        service.WaitFor("WhatsAppInv.txt", "Invoice Sync Started");
        service.WaitFor("WhatsAppOrder.txt", "Order Down Started");
        service.WaitFor("WhatsAppMaster.txt", "Master Sync Started");
        // Counting both tables proves they were created at start, even with no orders.
        Assert.Equal(0, db.Count("whatsAppOrderCount"));
        Assert.Equal(0, db.Count("whatsAppOrder"));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("fileserver")]
    public void WithoutACompleteSyncDetailFileTheThreeLoopsStillRun(string? syncDetail)
    {
        var db = new TestDatabase();
        Platform.Reset();
        using var service = new ServiceRun(db.Name);
        var file = Path.Combine(service.Folder, "SyncDetail.txt");
        // A null parameter removes the file, and a single word leaves it incomplete.
        if (syncDetail == null) File.Delete(file); else File.WriteAllText(file, syncDetail);
        service.Start();
        service.WaitFor("WhatsAppInv.txt", "Invoice Sync End");
        service.WaitFor("WhatsAppOrder.txt", "Order Down End");
        service.WaitFor("WhatsAppMaster.txt", "Master Sync End");
        // No ErrLog file with Error in its name means the incomplete detail file caused no logged
        // failure.
        Assert.Empty(Directory.GetFiles(Path.Combine(service.Folder, "ErrLog"), "*Error*"));
    }

    [Fact]
    public void StoppingTheServiceEndsItsProcess()
    {
        var db = new TestDatabase();
        Platform.Reset();
        using var service = new ServiceRun(db.Name).Start();
        service.WaitFor("WhatsAppMaster.txt", "Master Sync Started");
        int pid = service.ProcessId;
        service.Stop();
        // The process counts as ended if its /proc entry is gone or no longer runs mono-service,
        // which also covers its PID being reused.
        Assert.False(File.Exists("/proc/" + pid + "/cmdline") && File.ReadAllText("/proc/" + pid + "/cmdline").Contains("mono-service"));
    }

    [Fact]
    public void WithoutWhatsAppSettingsNoLoopStarts()
    {
        var db = new TestDatabase(withSettings: false);
        using var service = new ServiceRun(db.Name).Start();
        service.WaitFor("WhatsAppControl.txt", "WhatsApp Settings Not Found.");
        // The fixed wait gives the loops time to start if they were going to. The service must
        // still be running, yet none of the three loop logs may exist.
        Thread.Sleep(3000);
        Assert.True(service.Running);
        Assert.False(File.Exists(service.Log("WhatsAppInv.txt")));
        Assert.False(File.Exists(service.Log("WhatsAppOrder.txt")));
        Assert.False(File.Exists(service.Log("WhatsAppMaster.txt")));
    }

    [Fact]
    public void WithoutADatabaseServerItLogsAndEnds()
    {
        StandIns.EnsureStarted();
        // Port 1 on loopback offers no database server. The service must log the connection
        // failure and exit within 30 seconds.
        using var service = new ServiceRun("whatsapp", server: "127.0.0.1,1").Start();
        service.WaitFor("ErrLogFile.txt", "Database Connection not found !");
        ServiceRun.Until(() => !service.Running, "the service to end", 30);
    }
}
