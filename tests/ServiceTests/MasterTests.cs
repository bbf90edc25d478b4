/*
 * Tests of the master sync cycle, which posts buyers, products, stocks, schemes, order statuses
 * and deliveries. MasterRun, used as a class fixture, seeds one database, resets the platform,
 * starts the service, waits for "Master Sync End" in WhatsAppMaster.txt, and keeps the service
 * running until every MasterTests test has run; those tests only read what the platform stored and
 * the marks written back. MasterRuleTests each build their own database through Seeded, or their
 * own MasterRun, to vary one condition: a rejected key, schemes taken from the item master, no
 * INVTK module, or a second run after a quantity change.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace ServiceTests;

/// <summary>One master cycle over buyers, items, schemes, bill tracking and dispatches.</summary>
public sealed class MasterRun : IDisposable
{
    public readonly TestDatabase Db;
    public readonly ServiceRun Service;

    /// <summary>
    /// xUnit builds a class fixture through this public parameterless constructor; "platform-key"
    /// is the key under which the platform accepts posts in these tests, while "wrong-key" gets
    /// 401.
    /// </summary>
    public MasterRun() : this("platform-key") { }

    internal MasterRun(string platformKey)
    {
        Db = Seeded(platformKey);
        // orders.json starts with order PO-7 for B001 at status "Processed", which bill tracking
        // should change to "Packed".
        Platform.Reset("[{\"purchaseorder_number\":\"PO-7\",\"purchaseorder_buyercode\":\"B001\",\"status\":\"Processed\",\"erpreceived\":\"1\",\"details\":[]}]");
        Service = new ServiceRun(Db.Name).Start();
        // The constructor returns only after one full cycle, so every test sees that cycle's
        // results.
        Service.WaitFor("WhatsAppMaster.txt", "Master Sync End");
    }

    public static TestDatabase Seeded(string platformKey)
    {
        var db = new TestDatabase();
        // B002 is seeded already marked '#WHAPP' and B003 is made inactive below, so B001 is the
        // only new active buyer. Item 104 is made inactive, and only 101 and 102 start in
        // ItemAPISync. fifo gives 101 the scheme 10+2 and MRP 25.50, and 102 none. PorderCount
        // ties PO-7 to invoice 1, whose bill tracking step 1 (Packed) is unsynced. Dispatch 300 is
        // finalised and 301 is not. RegCode 0101 becomes the firm code, and platformKey becomes
        // the FILLRACKSWHATSAPP AuthToken.
        db.Exec(Seed.Masters + Seed.Buyer(1, "B001") + Seed.Buyer(2, "B002", "'#WHAPP'") + Seed.Buyer(3, "B003")
                + Seed.Item(101, 40, 25.50m, 20) + Seed.Item(102, 12, 80, 70) + Seed.Item(103, 5, 10, 8) + Seed.Item(104, 9, 10, 8) + @"
UPDATE acm SET status = '*' WHERE code = 3
UPDATE item SET status = '*' WHERE code = 104
INSERT INTO ItemAPISync (itemc) VALUES (101)
INSERT INTO ItemAPISync (itemc) VALUES (102)
INSERT INTO fifo (psrlno, itemc, BQty, HoldQty, hold, ScmWR, scm1, scm2, ascm1, ascm2, bscm1, bscm2, pscm1, pscm2, ScmOnQP, scmper, srate, mrp, Cost, CostWFQ, Prate, Periodicscm)
  VALUES (1, 101, 40, 0, '', '', 10, 2, 0, 0, 0, 0, 0, 0, 'Q', 0, 20, 25.50, 14, 13, 15, 'N')
INSERT INTO fifo (psrlno, itemc, BQty, HoldQty, hold, ScmWR, scm1, scm2, ascm1, ascm2, bscm1, bscm2, pscm1, pscm2, ScmOnQP, scmper, srate, mrp, Cost, CostWFQ, Prate, Periodicscm)
  VALUES (2, 102, 12, 0, '', '', 0, 0, 0, 0, 0, 0, 0, 0, 'Q', 0, 70, 80, 60, 60, 60, 'N')
INSERT INTO PorderCount (OrdNo, Odt, CustOrdNo, acno, Sman, DownloadDate, Tag, OrdType, Narr1, PurVno, PurVtype, PurVdt)
  VALUES (7, '09-Dec-2026', 'PO-7', 1, 5, '09-Dec-2026', 'N', 'WHATSAPP', '', 1, 'SB', '10-Dec-2026')
INSERT INTO BillTrackMst (srl, name) VALUES (1, 'Packed')
INSERT INTO BillTrackDet (Vno, Vdt, Vtype, srl, status, synctag) VALUES (1, '10-Dec-2026', 'SB', 1, 'Y', NULL)
INSERT INTO DispatchStmt (TagNo, tagdt, vno, vdt, Vtype, acno, SMan, DeliveryRemarks, Finalised, syncMark)
  VALUES (300, '10-Dec-2026', 1, '10-Dec-2026', 'SB', 1, 7, 'Leave at gate', 'Y', NULL)
INSERT INTO DispatchStmt (TagNo, tagdt, vno, vdt, Vtype, acno, SMan, DeliveryRemarks, Finalised, syncMark)
  VALUES (301, '10-Dec-2026', 2, '10-Dec-2026', 'SB', 1, 7, '', 'N', NULL)
UPDATE control SET RegCode = '0101'
UPDATE TPSettings SET AuthToken = '" + platformKey + "' WHERE TPName = 'FILLRACKSWHATSAPP'");
        return db;
    }

    public void Dispose() => Service.Dispose();
}

/// <summary>
/// One MasterRun serves every test in this class; it is created before the first test and disposed
/// after the last, so these tests must leave the database and platform files unchanged.
/// </summary>
public class MasterTests : IClassFixture<MasterRun>
{
    readonly MasterRun run;

    public MasterTests(MasterRun run) { this.run = run; }

    /// <summary>
    /// Throws if the platform stored no such file.
    /// </summary>
    static JsonObject Sent(string file) => Platform.Read(file)!.AsObject();

    [Fact]
    public void NewActiveBuyersAreSentAndMarked()
    {
        var buyers = Sent("buyers.json");
        // Only B001 is sent: B002 was already marked and B003 is inactive.
        Assert.Equal(new[] { "B001" }, buyers.Select(b => b.Key));
        var buyer = buyers["B001"]!;
        Assert.Equal("Buyer B001", buyer["buyer_name"]!.ToString());
        Assert.Equal("Pune", buyer["buyer_city"]!.ToString());
        Assert.Equal("Retail", buyer["buyer_type"]!.ToString());
        Assert.Equal("Ravi", buyer["buyer_salesmanname"]!.ToString());
        Assert.Equal("9811111111,9822222222", buyer["buyer_mobile_alternate"]!.ToString());
        Assert.Equal("0101", buyer["buyer_firmcode"]!.ToString());
        // The sync mark is not part of the posted buyer.
        Assert.False(buyer.AsObject().ContainsKey("syncCode"));
        // B001 is marked by this run, and B002 keeps its seeded mark.
        Assert.Equal("#WHAPP", run.Db.Scalar("select SyncMark from acm where code = 1"));
        Assert.Equal("#WHAPP", run.Db.Scalar("select SyncMark from acm where code = 2"));
    }

    [Fact]
    public void ChangedProductsAreSentAndTheirQuantityKept()
    {
        // The inactive item 104 is not sent.
        Assert.Equal(new[] { "101", "102", "103" }, Sent("products.json").Select(p => p.Key).OrderBy(k => k));
        Assert.Equal(25.50m, Sent("products.json")["101"]!["product_mrprate"]!.GetValue<decimal>());
        var synced = run.Db.Rows("select itemc, QtyWHAPP from ItemAPISync order by itemc").Rows;
        // The run adds rows for 103 and 104 to ItemAPISync, but records a quantity only for sent
        // items: 40 and 5, the values passed to Seed.Item for 101 and 103, while 104 stays NULL.
        Assert.Equal(new[] { 101, 102, 103, 104 }, synced.Cast<System.Data.DataRow>().Select(r => (int)r["itemc"]));
        Assert.Equal(40.00m, synced[0]["QtyWHAPP"]);
        Assert.Equal(5.00m, synced[2]["QtyWHAPP"]);
        Assert.Equal(DBNull.Value, synced[3]["QtyWHAPP"]);
        // The scheme columns came from the item's fifo batch.
        var extra = run.Db.Rows("select SyncSScm1, SyncSScm2, SyncMrp, SyncScm from itemextra where itemc = 101").Rows[0];
        // These values come from fifo batch 1: scm1 10, scm2 2, MRP 25.50, and the text "10+2".
        Assert.Equal(new object[] { 10, 2, 25.50m, "10+2" }, extra.ItemArray);
    }

    [Fact]
    public void EveryActiveItemsStockIsSent()
    {
        var stocks = Sent("stocks.json");
        Assert.Equal(new[] { "101", "102", "103" }, stocks.Select(s => s.Key).OrderBy(k => k));
        // 12 is the quantity passed to Seed.Item for 102.
        Assert.Equal(12.00m, stocks["102"]!["stock_totalstock"]!.GetValue<decimal>());
    }

    [Fact]
    public void ItemsWithASchemeAreSentWithTheSchemeText()
    {
        var schemes = Sent("schemes.json");
        // Only 101 has a non-zero scheme; 102's fifo scheme is 0+0 and 103 has no fifo row.
        Assert.Equal(new[] { "101" }, schemes.Select(s => s.Key));
        Assert.Equal("10+2", schemes["101"]!["scheme_quantityschemes"]!.ToString());
    }

    [Fact]
    public void BillTrackingStepsUpdateTheOrderStatus()
    {
        // Step srl 1 is named "Packed" in BillTrackMst, replacing the order's seeded "Processed",
        // and its synctag becomes Y.
        Assert.Equal("Packed", Platform.Order("PO-7")["status"]!.ToString());
        Assert.Equal("Y", run.Db.Scalar("select synctag from BillTrackDet where Vno = 1"));
    }

    [Fact]
    public void FinalisedDispatchesAreSentAsDeliveriesAndMarked()
    {
        var deliveries = Sent("deliveries.json");
        // Only the finalised dispatch 300 is sent and marked "#"; 301 keeps a NULL syncMark.
        Assert.Equal(new[] { "300" }, deliveries.Select(d => d.Key));
        Assert.Equal("B001", deliveries["300"]!["delivery_buyercode"]!.ToString());
        Assert.Equal("Dinesh", deliveries["300"]!["delivery_ridername"]!.ToString());
        Assert.Equal("0101", deliveries["300"]!["delivery_firmcode"]!.ToString());
        Assert.Equal("#", run.Db.Scalar("select syncMark from DispatchStmt where TagNo = 300"));
        Assert.Equal(DBNull.Value, run.Db.Scalar("select syncMark from DispatchStmt where TagNo = 301"));
    }

    [Fact]
    public void TheHeartbeatAnswerIsLogged()
    {
        Assert.Contains("{\"code\":200", run.Service.Text("Last_WhatsAppHeartbeat.txt"));
    }
}

public class MasterRuleTests
{
    [Fact]
    public void ARejectedPostLeavesTheRecordsUnmarked()
    {
        // A MasterRun of its own with a key the platform rejects; using stops its service when the
        // test ends.
        using var run = new MasterRun("wrong-key");
        Assert.Equal(DBNull.Value, run.Db.Scalar("select SyncMark from acm where code = 1"));
        Assert.Equal(0, run.Db.Count("ItemAPISync where QtyWHAPP is not null"));
        Assert.Equal(DBNull.Value, run.Db.Scalar("select synctag from BillTrackDet where Vno = 1"));
        Assert.Equal(DBNull.Value, run.Db.Scalar("select syncMark from DispatchStmt where TagNo = 300"));
        // Each of the six posts logs its 401 answer in its own error file.
        foreach (var file in new[] { "BuyerResponseError.txt", "ProductResponseError.txt", "StocksResponseError.txt", "SchemesResponseError.txt",
                                     "POStatusResponseError.txt", "CreateDeliveryResponseError.txt" })
            Assert.Contains("401", run.Service.Text(file));
        Assert.Null(Platform.Read("buyers.json"));
    }

    [Fact]
    public void SchemesComeFromTheItemMasterWhenInfodeskSaysSo()
    {
        var db = MasterRun.Seeded("platform-key");
        // With ScmFromItMst = 'Y', schemes come from the item's Sscm1 and Sscm2 (5+1 for 102), and
        // 101's fifo scheme of 10 no longer reaches itemextra, so SyncSScm1 is 0.
        db.Exec("UPDATE Infodesk SET ScmFromItMst = 'Y' UPDATE item SET Sscm1 = 5, Sscm2 = 1 WHERE code = 102");
        Platform.Reset();
        ServiceRun.Once(db.Name, "WhatsAppMaster.txt", "Master Sync End");
        Assert.Equal("5+1", Platform.Read("schemes.json")!["102"]!["scheme_quantityschemes"]!.ToString());
        Assert.Equal(0, db.Scalar("select SyncSScm1 from itemextra where itemc = 101"));
    }

    [Fact]
    public void WithoutInvoiceTrackingNoOrderStatusOrDeliveryIsSent()
    {
        var db = MasterRun.Seeded("platform-key");
        // Removing the INVTK module row turns off order status and delivery posts, while buyers
        // are still sent.
        db.Exec("DELETE FROM ModuleName WHERE mCaption = 'INVTK'");
        Platform.Reset();
        ServiceRun.Once(db.Name, "WhatsAppMaster.txt", "Master Sync End");
        Assert.NotNull(Platform.Read("buyers.json"));
        Assert.Null(Platform.Read("deliveries.json"));
        Assert.Equal(DBNull.Value, db.Scalar("select synctag from BillTrackDet where Vno = 1"));
        Assert.Equal(DBNull.Value, db.Scalar("select syncMark from DispatchStmt where TagNo = 300"));
    }

    [Fact]
    public void AProductIsSentAgainOnlyWhenItsQuantityChanged()
    {
        var db = MasterRun.Seeded("platform-key");
        Platform.Reset();
        ServiceRun.Once(db.Name, "WhatsAppMaster.txt", "Master Sync End");
        // The first run recorded 40 for item 101; setting 39 makes 101 the only item whose
        // quantity differs, so the second run sends only 101 and records 39. Buyers marked in the
        // first run are not sent again, so buyers.json stays absent after the reset.
        db.Exec("UPDATE item SET clqty = 39 WHERE code = 101");
        Platform.Reset();
        ServiceRun.Once(db.Name, "WhatsAppMaster.txt", "Master Sync End");
        Assert.Equal(new[] { "101" }, Platform.Read("products.json")!.AsObject().Select(p => p.Key));
        Assert.Equal(39.00m, db.Scalar("select QtyWHAPP from ItemAPISync where itemc = 101"));
        Assert.Null(Platform.Read("buyers.json"));
    }
}
