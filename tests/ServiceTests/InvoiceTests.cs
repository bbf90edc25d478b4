using System.Text.Json.Nodes;
using Xunit;

namespace ServiceTests;

public class InvoiceTests
{
    static TestDatabase WithInvoices()
    {
        var db = new TestDatabase();
        db.Exec(Seed.Masters + Seed.Buyer(1, "B001") + Seed.Item(101, 40, 25.50m, 20) + Seed.Item(102, 12, 80, 70));
        // Invoice 1: pre-tax 200 + tax 24 = 224, with two lines (items 101 and 102) of netamt 112
        // each. Invoice 2: 70 + 12.60 = 82.60, with one line. syncMisc is NULL on invoice 1 and ''
        // on invoice 2, and both count as unsent. Only invoice 1 gets a GST summary here;
        // SecondSummary adds the one for invoice 2.
        db.Exec(@"
INSERT INTO salepurchase1 (vno, Vdt, Vtyp, trntype, acno, ordno, amt01, taxamt, amt, Hsamt, disamt, Sman, route, wsdrcode, personalmsg, duedate, syncMisc)
  VALUES (1, '10-Dec-2026', 'SB', 'SB', 1, 0, 200, 24, 224, 0, 0, 5, 0, 0, 'Thanks', '09-Jan-2027', NULL)
INSERT INTO salepurchase1 (vno, Vdt, Vtyp, trntype, acno, ordno, amt01, taxamt, amt, Hsamt, disamt, Sman, route, wsdrcode, personalmsg, duedate, syncMisc)
  VALUES (2, '11-Dec-2026', 'SB', 'SB', 1, 0, 70, 12.60, 82.60, 0, 0, 5, 0, 0, '', '10-Jan-2027', '')
INSERT INTO salepurchase2 (vno, vdt, Vtype, Itemc, Qty, fqty, Batch, expiry, hsncode, dis, disamt, SGST, SGSTAmt, CGST, CGSTAmt, IGST, IGSTAmt, netamt, hsamt, ScmPerAmt)
  VALUES (1, '10-Dec-2026', 'SB', 101, 5, 1, 'B1', '31-Dec-2027', '3004', 0, 0, 6, 6, 6, 6, 0, 0, 112, 0, 0)
INSERT INTO salepurchase2 (vno, vdt, Vtype, Itemc, Qty, fqty, Batch, expiry, hsncode, dis, disamt, SGST, SGSTAmt, CGST, CGSTAmt, IGST, IGSTAmt, netamt, hsamt, ScmPerAmt)
  VALUES (1, '10-Dec-2026', 'SB', 102, 1, 0, 'S1', '30-Jun-2027', '3004', 0, 0, 6, 6, 6, 6, 0, 0, 112, 0, 0)
INSERT INTO salepurchase2 (vno, vdt, Vtype, Itemc, Qty, fqty, Batch, expiry, hsncode, dis, disamt, SGST, SGSTAmt, CGST, CGSTAmt, IGST, IGSTAmt, netamt, hsamt, ScmPerAmt)
  VALUES (2, '11-Dec-2026', 'SB', 102, 1, 0, 'S1', '30-Jun-2027', '3004', 0, 0, 9, 6.30, 9, 6.30, 0, 0, 82.60, 0, 0)
INSERT INTO sp1gstsumm (vno, vdt, Vtype, GstS0, GstS5, GstS12, GstS18, GstS28, SGstT2_5, SGstT6, SGstT9, SGstT14, CGstT2_5, CGstT6, CGstT9, CGstT14)
  VALUES (1, '10-Dec-2026', 'SB', 0, 0, 200, 0, 0, 0, 12, 0, 0, 0, 12, 0, 0)");
        return db;
    }

    /// <summary>
    /// Invoice 2's summary puts 70 in the 18% slab, with SGST 6.30 + CGST 6.30 = the 12.60 tax of
    /// its header.
    /// </summary>
    const string SecondSummary = @"
INSERT INTO sp1gstsumm (vno, vdt, Vtype, GstS0, GstS5, GstS12, GstS18, GstS28, SGstT2_5, SGstT6, SGstT9, SGstT14, CGstT2_5, CGstT6, CGstT9, CGstT14)
  VALUES (2, '11-Dec-2026', 'SB', 0, 0, 0, 70, 0, 0, 0, 6.30, 0, 0, 0, 6.30, 0)";

    /// <summary>
    /// isnull turns NULL into "", so an unsent invoice reads "" whether its column is NULL or
    /// empty.
    /// </summary>
    static string SyncMisc(TestDatabase db, int vno) => db.Scalar("select isnull(syncMisc,'') from salepurchase1 where vno = " + vno).ToString()!;

    [Fact]
    public void UnsentInvoicesReachTheEndpointAndAreMarkedSent()
    {
        var db = WithInvoices();
        db.Exec(SecondSummary);
        Platform.Reset();
        using var service = new ServiceRun(db.Name).Start();
        service.WaitFor("WhatsAppInv.txt", "Invoice Sync End");

        var invoices = Platform.Read("invoices.json")!.AsObject();
        Assert.Equal(2, invoices.Count);
        // invoices.json is keyed by invoice number as a string.
        var first = invoices["1"]!;
        Assert.Equal("B001", first["buyercode"]!.ToString());
        Assert.Equal(224m, first["amount"]!.GetValue<decimal>());
        Assert.Equal(200m, first["pretaxamount"]!.GetValue<decimal>());
        Assert.Equal("Ravi", first["salesmanname"]!.ToString());
        var lines = first["invoicedetail"]!.AsArray();
        Assert.Equal(2, lines.Count);
        Assert.Equal(new[] { 101, 102 }, lines.Select(l => l!["productcode"]!.GetValue<int>()).OrderBy(c => c));
        // Both seeded lines of invoice 1 carry netamt 112.
        Assert.All(lines, l => Assert.Equal(112m, l!["totalproductamount"]!.GetValue<decimal>()));
        Assert.Single(invoices["2"]!["invoicedetail"]!.AsArray());
        Assert.Equal(82.60m, invoices["2"]!["amount"]!.GetValue<decimal>());
        Assert.Equal("#WHAP", SyncMisc(db, 1));
        Assert.Equal("#WHAP", SyncMisc(db, 2));
        var log = service.Text("Last_InvoicesSync.txt");
        // The logged request must show the key masked as "****" and never the real key,
        // invoice-key, which the last test restores as the accepted AuthToken.
        Assert.Contains("\"apikey\": \"****\"", log);
        Assert.DoesNotContain("invoice-key", log);
    }

    [Fact]
    public void AHeaderWithoutItsJoinedRowsIsSkippedAndTheNextGoes()
    {
        var db = WithInvoices(); // invoice 2 has no GST summary
        Platform.Reset();
        ServiceRun.Once(db.Name, "WhatsAppInv.txt", "Invoice Sync End");
        // Only invoice 1 is stored; invoice 2 keeps "" and stays eligible for a later cycle.
        Assert.Equal(new[] { "1" }, Platform.Read("invoices.json")!.AsObject().Select(p => p.Key));
        Assert.Equal("#WHAP", SyncMisc(db, 1));
        Assert.Equal("", SyncMisc(db, 2));
    }

    [Theory]
    [InlineData("http://127.0.0.1:1")] // nothing answers
    [InlineData("no-such-address")]     // not a URL
    public void AnEndpointThatGivesNoAnswerIsLoggedForEachInvoice(string endpoint)
    {
        var db = WithInvoices();
        // The WHATSAPP row's Token is replaced by the endpoint under test, and both invoices are
        // made complete.
        db.Exec(SecondSummary + " UPDATE TPSettings SET Token = '" + endpoint + "' WHERE TPName = 'WHATSAPP'");
        using var service = new ServiceRun(db.Name).Start();
        service.WaitFor("WhatsAppInv.txt", "Invoice Sync End");
        // The failure is logged as a response error with "Message :", while InvoicesError.txt
        // stays absent or empty; Text gives "" in both cases.
        Assert.Contains("Message :", service.Text("InvoicesResponseError.txt"));
        Assert.Equal("", service.Text("InvoicesError.txt"));
        Assert.Equal("", SyncMisc(db, 1));
        Assert.Equal("", SyncMisc(db, 2));
    }

    [Fact]
    public void WithAWrongKeyTheInvoiceStaysUnmarkedAndGoesAgainNextTime()
    {
        var db = WithInvoices();
        db.Exec(SecondSummary + " UPDATE TPSettings SET AuthToken = 'wrong-key' WHERE TPName = 'WHATSAPP'");
        Platform.Reset();
        // The block stops the first service before the second run starts, so two services never
        // work on the database at once.
        using (var service = new ServiceRun(db.Name).Start())
        {
            service.WaitFor("WhatsAppInv.txt", "Invoice Sync End");
            Assert.Contains("401", service.Text("InvoicesResponseError.txt"));
        }
        // A 401 answer leaves nothing stored on the platform.
        Assert.Null(Platform.Read("invoices.json"));
        Assert.Equal("", SyncMisc(db, 2));

        // With the right key restored, the next run sends both invoices, because neither was
        // marked.
        db.Exec("UPDATE TPSettings SET AuthToken = 'invoice-key' WHERE TPName = 'WHATSAPP'");
        ServiceRun.Once(db.Name, "WhatsAppInv.txt", "Invoice Sync End");
        Assert.Equal(2, Platform.Read("invoices.json")!.AsObject().Count);
        Assert.Equal("#WHAP", SyncMisc(db, 2));
    }
}
