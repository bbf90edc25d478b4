/*
 * Runs the service's order download end to end. Each test seeds an ERP database with buyers and
 * items, loads the platform with purchase orders as JSON and runs one order pass. It then checks
 * the ERP order tables, the order counter in control and the status flags the platform holds.
 * Order builds a platform order, WithBuyers seeds two buyers, two items and a starting order
 * number, and Download replaces the platform's orders and runs a single pass. The cases cover
 * normal booking, a platform that gives no answer, an unknown buyer, a repeated order, a failing
 * line and an order already booked through another order type.
 */
using System.Data;
using System.Text.Json.Nodes;
using Xunit;

namespace ServiceTests;

public class OrderTests
{
    /// <summary>
    /// Amount and total are both the sum of qty times rate with two decimals; lines (3 at 20) and
    /// (1 at 70) give 60 + 70 = 130.00. The GST amount is fixed at 0.00. Every line carries free
    /// quantity 1, which the booking test reads back as fqty 1.00.
    /// </summary>
    static JsonObject Order(string number, string buyer, string note, params (string product, decimal qty, decimal mrp, decimal rate)[] lines) => new()
    {
        ["purchaseorder_number"] = number, ["purchaseorder_firmcode"] = "1001", ["purchaseorder_buyercode"] = buyer,
        ["purchaseorder_buyerbusinessname"] = "Buyer " + buyer, ["purchaseorder_salesmancode"] = "S05",
        ["purchaseorder_amount"] = lines.Sum(l => l.qty * l.rate).ToString("0.00"), ["purchaseorder_gstamount"] = "0.00",
        ["purchaseorder_totalamount"] = lines.Sum(l => l.qty * l.rate).ToString("0.00"), ["purchaseorder_date"] = "2026-12-12",
        ["purchaseorder_sellernote"] = note, ["status"] = "New", ["erpreceived"] = "0",
        ["details"] = new JsonArray(lines.Select(l => (JsonNode)new JsonObject
        {
            // Each detail repeats the header's number and buyer code. Quantity is formatted with
            // "0", so a fractional qty is rounded to a whole number in the JSON.
            ["purchaseorderdetail_purchaseordernumber"] = number, ["purchaseorderdetail_buyercode"] = buyer,
            ["purchaseorderdetail_productcode"] = l.product, ["purchaseorderdetail_productname"] = "Item " + l.product,
            ["purchaseorderdetail_quantity"] = l.qty.ToString("0"), ["purchaseorderdetail_freequantity"] = "1",
            ["purchaseorderdetail_mrprate"] = l.mrp.ToString("0.00"), ["purchaseorderdetail_sellrate"] = l.rate.ToString("0.00"),
            ["purchaseorderdetail_gstrate"] = "12", ["purchaseorderdetail_category"] = "General", ["purchaseorderdetail_brand"] = "Acme",
            ["purchaseorderdetail_packing"] = "10x10", ["purchaseorderdetail_scheme"] = "", ["purchaseorderdetail_sellernote"] = ""
        }).ToArray())
    };

    /// <summary>
    /// Buyer B001 is seeded as acm code 1 and B002 as code 2, and items 101 and 102 are added.
    /// Setting control.maxordno means the next booked order should get maxOrderNo + 1, which is 42
    /// by default.
    /// </summary>
    static TestDatabase WithBuyers(int maxOrderNo = 41)
    {
        var db = new TestDatabase();
        db.Exec(Seed.Masters + Seed.Buyer(1, "B001") + Seed.Buyer(2, "B002") + Seed.Item(101, 40, 25.50m, 20) + Seed.Item(102, 12, 80, 70)
                + " UPDATE control SET maxordno = " + maxOrderNo);
        return db;
    }

    /// <summary>
    /// Each order is deep-cloned because a JsonNode can belong to only one parent. This lets the
    /// same JsonObject be passed to Download twice, as the duplicate test does. The service then
    /// runs once, until the order log shows the end of a download pass.
    /// </summary>
    static void Download(TestDatabase db, params JsonObject[] orders)
    {
        Platform.Reset(new JsonArray(orders.Select(o => o.DeepClone()).ToArray()).ToJsonString());
        ServiceRun.Once(db.Name, "WhatsAppOrder.txt", "Order Down End");
    }

    [Fact]
    public void ThePlatformsOrdersBecomeErpOrders()
    {
        var db = WithBuyers();
        Download(db, Order("PO-1", "B001", "Urgent", ("101", 3, 25.50m, 20), ("102", 1, 80, 70)),
                     Order("PO-2", "B002", "", ("101", 2, 25.50m, 20), ("102", 4, 80, 70)));

        // Both orders are marked '#' once booked, and their four lines land in whatsAppOrder.
        Assert.Equal(2, db.Count("whatsAppOrderCount where Mark = '#'"));
        Assert.Equal(4, db.Count("whatsAppOrder"));
        var headers = db.Rows("select OrdNo, CustOrdNo, acno, Sman, OrdType, Narr1 from PorderCount order by CustOrdNo").Rows;
        Assert.Equal(2, headers.Count);
        // PO-1 sorts first by CustOrdNo. Buyer B001 becomes acno 1, salesman S05 becomes master
        // code 5, and the seller note becomes Narr1.
        Assert.Equal(new object[] { "PO-1", 1, 5, "WHATSAPP", "Urgent" }, new[] { headers[0]["CustOrdNo"], headers[0]["acno"], headers[0]["Sman"], headers[0]["OrdType"], headers[0]["Narr1"] });
        // Numbers follow maxordno 41, so the two orders take 42 and 43 in either order and the
        // counter ends at 43.
        Assert.Equal(new[] { 42, 43 }, headers.Cast<DataRow>().Select(r => (int)r["OrdNo"]).OrderBy(n => n));
        Assert.Equal(43, db.Scalar("select maxordno from control"));

        var lines = db.Rows("select Ordno, acno, itemc, qty, fqty, mrp, srate, Tag, uid from Porder where PorderNo = 'PO-1' order by itemc").Rows;
        Assert.Equal(2, lines.Count);
        Assert.Equal(headers[0]["OrdNo"], lines[0]["Ordno"]);
        // Lines keep the platform's quantity, free quantity, MRP and sell rate, and are tagged N.
        Assert.Equal(new object[] { 1, 101, 3.00m, 1.00m, 25.50m, 20.00m, "N", "WHATSAPP" },
                     new[] { lines[0]["acno"], lines[0]["itemc"], lines[0]["qty"], lines[0]["fqty"], lines[0]["mrp"], lines[0]["srate"], lines[0]["Tag"], lines[0]["uid"] });
        Assert.Equal(2, db.Count("Porder where PorderNo = 'PO-2' and acno = 2"));

        foreach (var number in new[] { "PO-1", "PO-2" })
        {
            // After booking, the platform reports each order as Processed with erpreceived 1.
            Assert.Equal("Processed", Platform.Order(number)["status"]!.ToString());
            Assert.Equal("1", Platform.Order(number)["erpreceived"]!.ToString());
        }
        // With both orders received, the platform's open-order list is empty.
        Assert.Equal("[]", OpenOrders());
    }

    /// <summary>
    /// Reads the platform's open purchase orders with the test API key, blocking on Result so the
    /// synchronous test gets the raw JSON body.
    /// </summary>
    static string OpenOrders() =>
        new HttpClient { DefaultRequestHeaders = { { "x-api-key", "platform-key" } } }
            .GetStringAsync("http://127.0.0.1:18080/api/v1/erpintegration/purchaseorders").Result;

    [Fact]
    public void APlatformThatGivesNoAnswerIsLoggedAndNothingIsBooked()
    {
        var db = WithBuyers();
        // Pointing the platform address at port 1 on loopback leaves the download request with no
        // answer. The pass should log a response error, write nothing to the general order error
        // log and store no order.
        db.Exec("UPDATE TPSettings SET Token = 'http://127.0.0.1:1' WHERE TPName = 'FILLRACKSWHATSAPP'");
        using var service = new ServiceRun(db.Name).Start();
        service.WaitFor("WhatsAppOrder.txt", "Order Down End");
        Assert.Contains("Message :", service.Text("OrdersResponseError.txt"));
        Assert.Equal("", service.Text("OrdersError.txt"));
        Assert.Equal(0, db.Count("whatsAppOrderCount"));
    }

    [Fact]
    public void AnOrderFromAnUnknownBuyerIsDropped()
    {
        var db = WithBuyers();
        // NOBODY matches no buyer altercode, so nothing is stored or booked and the platform is
        // not told the order was received.
        Download(db, Order("PO-9", "NOBODY", "", ("101", 1, 25.50m, 20)));
        Assert.Equal(0, db.Count("whatsAppOrderCount"));
        Assert.Equal(0, db.Count("Porder"));
        Assert.Equal(0, db.Count("PorderCount"));
        Assert.Equal("0", Platform.Order("PO-9")["erpreceived"]!.ToString());
    }

    [Fact]
    public void AnOrderReceivedBeforeIsNotBookedTwice()
    {
        var db = WithBuyers();
        var order = Order("PO-1", "B001", "", ("101", 3, 25.50m, 20));
        Download(db, order);
        Assert.Equal(1, db.Count("PorderCount"));
        Download(db, order); // the platform sends it again
        Assert.Equal(1, db.Count("PorderCount"));
        Assert.Equal(1, db.Count("Porder"));
        Assert.Equal(1, db.Count("whatsAppOrderCount"));
        // The second pass takes no new number, so the counter stays at 42.
        Assert.Equal(42, db.Scalar("select maxordno from control"));
        Assert.Equal("Processed", Platform.Order("PO-1")["status"]!.ToString());
    }

    [Fact]
    public void AnOrderWhoseBookingFailsIsRolledBackAndStaysUnmarked()
    {
        var db = WithBuyers();
        // Item X-1 is not in the item table. Booking PO-1 therefore fails on its second line, its
        // first line is rolled back with it, and the header stays unmarked for a later pass.
        Download(db, Order("PO-1", "B001", "", ("101", 3, 25.50m, 20), ("X-1", 1, 80, 70)),
                     Order("PO-2", "B002", "", ("102", 1, 80, 70)));
        Assert.Equal(0, db.Count("Porder where PorderNo = 'PO-1'"));
        Assert.Equal(0, db.Count("PorderCount where CustOrdNo = 'PO-1'"));
        Assert.Equal(1, db.Count("whatsAppOrderCount where purchaseorder_number = 'PO-1' and isnull(Mark,'') = ''"));
        Assert.Equal("0", Platform.Order("PO-1")["erpreceived"]!.ToString());
        // The next order still gets the next number.
        Assert.Equal(42, db.Scalar("select OrdNo from PorderCount where CustOrdNo = 'PO-2'"));
        // The failed order uses up no number: PO-2 takes 42 and the counter stays there.
        Assert.Equal(42, db.Scalar("select maxordno from control"));
        Assert.Equal("1", Platform.Order("PO-2")["erpreceived"]!.ToString());
    }

    [Fact]
    public void AnOrderAlreadyBookedFromTheWebShopIsMarkedAndNotBookedAgain()
    {
        var db = WithBuyers();
        // A header with the same CustOrdNo already exists as order 7 under a different order type.
        db.Exec("INSERT INTO PorderCount (OrdNo, Odt, CustOrdNo, acno, Sman, DownloadDate, Tag, OrdType, Narr1) VALUES (7, '09-Dec-2026', 'PO-1', 1, 0, '09-Dec-2026', 'N', 'MAGENTO', '')");
        Download(db, Order("PO-1", "B001", "", ("101", 3, 25.50m, 20)));
        Assert.Equal(1, db.Count("whatsAppOrderCount where Mark = '#'"));
        Assert.Equal(0, db.Count("Porder"));
        Assert.Equal(1, db.Count("PorderCount"));
        // No number is taken, so the counter stays at its seeded 41.
        Assert.Equal(41, db.Scalar("select maxordno from control"));
    }
}
