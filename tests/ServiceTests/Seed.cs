/*
 * Builds SQL insert text that tests join and run as one batch. It holds fixed master rows, plus
 * buyer and item rows built per call together with their extra tables.
 */
namespace ServiceTests;

/// <summary>ERP rows that several tests share: a salesman, a delivery man, a buyer and two items.</summary>
static class Seed
{
    /// <summary>
    /// Altercode S05 on code 5 is the salesman code the order tests send, which the service books
    /// as Sman 5.
    /// </summary>
    public const string Masters = @"
INSERT INTO master (code, name, slcd, altercode, masterType) VALUES (5, 'Ravi', 'SM', 'S05', '')
INSERT INTO master (code, name, slcd, altercode, masterType) VALUES (7, 'Dinesh', 'DM', 'D07', '#DM')
INSERT INTO master (code, name, slcd, altercode, masterType) VALUES (9, 'Retail', 'CC', 'C09', '')";

    /// <summary>
    /// Values are spliced into the SQL text, so altercode must hold no single quote. syncMark goes
    /// in as a raw SQL literal, NULL by default, so a string value needs its own quotes. Mobile
    /// pads the code to five digits, so code 1 gives 9800000001.
    /// </summary>
    public static string Buyer(int code, string altercode, string syncMark = "NULL") => $@"
INSERT INTO acm (code, name, altercode, slcd, address1, address2, area, StateCode, telephone, telephone1, mobile, contact1mobile,
  Contact2Mobile, EMail, GSTNo, PAN, LSTNO, dlno, DLExpiry, ContactPerson1, sman, CrLimitLock, CrLimit, dis, status, flag, SyncMark)
VALUES ({code}, 'Buyer {altercode}', '{altercode}', 'CL', 'Main Road', 'Near Park', 'Central', '27', '0221', '0222', '98000{code:D5}',
  '9811111111', '9822222222', 'b{code}@example.com', '27AAAAA0000A1Z5', 'AAAAA0000A', 'L1', 'DL1', '31-Dec-2027', 'Mr A', 5, 30, 50000, 2, '', '', {syncMark})
INSERT INTO AcmExtra (Code, slcd, City, PIN, FoodLicExpiry, CustCat) VALUES ({code}, 'CL', 'Pune', '411001', '31-Dec-2027', 9)";

    /// <summary>
    /// The decimals are written into the SQL using the current culture, so 25.50m appears as 25.50
    /// where the decimal separator is a dot. Each item also gets an itemextra row with SyncSScm1
    /// and SyncSScm2 set to 0.
    /// </summary>
    public static string Item(int code, decimal clqty, decimal mrp, decimal srate) => $@"
INSERT INTO item (code, name, Pic, Box, ItCase, Mrp, Srate, PurNetRate, Compname, Compcode, CGST, IGST, SGST, Desc1, ItemCat, clqty,
  Hscm, QSCM, Sscm1, Sscm2, Add_sc, status, flag)
VALUES ({code}, 'Item {code}', '10x10', 10, 100, {mrp}, {srate}, 15, 'Acme', 3, 6, 12, 6, 'Tablet', 'General', {clqty}, 'N', 'N', 0, 0, 'Q', '', '')
INSERT INTO itemextra (itemc, SyncSScm1, SyncSScm2) VALUES ({code}, 0, 0)";
}
