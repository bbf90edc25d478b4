-- The ERP tables that the service reads and writes, with only the columns it uses (SQL Server T-SQL).
-- whatsAppOrderCount and whatsAppOrder are not here: the service creates them when it starts.

CREATE TABLE [dbo].[ModuleName] ([mCaption] [nvarchar](50) NULL)
CREATE TABLE [dbo].[TPSettings] (
    [TPName] [nvarchar](50) NULL, [Token] [nvarchar](255) NULL, [AuthToken] [nvarchar](255) NULL,
    [StoreID] [nvarchar](50) NULL, [PickupLocation] [nvarchar](255) NULL, [MapBy] [nvarchar](1) NULL)
CREATE TABLE [dbo].[control] (
    [RegCode] [nvarchar](20) NULL, [Ptype] [nvarchar](5) NULL, [SaleScmByPer] [nvarchar](1) NULL,
    [ScmDec] [nvarchar](1) NULL, [maxordno] [int] NULL)
CREATE TABLE [dbo].[Infodesk] ([ScmFromItMst] [nvarchar](1) NULL)

CREATE TABLE [dbo].[acm] (
    [code] [int] NOT NULL, [name] [nvarchar](100) NULL, [altercode] [nvarchar](100) NULL, [slcd] [nvarchar](2) NULL,
    [address1] [nvarchar](100) NULL, [address2] [nvarchar](100) NULL, [area] [nvarchar](50) NULL, [StateCode] [nvarchar](10) NULL,
    [telephone] [nvarchar](30) NULL, [telephone1] [nvarchar](30) NULL, [mobile] [nvarchar](30) NULL,
    [contact1mobile] [nvarchar](30) NULL, [Contact2Mobile] [nvarchar](30) NULL, [EMail] [nvarchar](100) NULL,
    [GSTNo] [nvarchar](20) NULL, [PAN] [nvarchar](20) NULL, [LSTNO] [nvarchar](30) NULL, [dlno] [nvarchar](50) NULL,
    [DLExpiry] [datetime] NULL, [ContactPerson1] [nvarchar](50) NULL, [sman] [int] NULL, [CrLimitLock] [int] NULL,
    [CrLimit] [decimal](18, 2) NULL, [dis] [decimal](18, 2) NULL, [status] [nvarchar](1) NULL, [flag] [nvarchar](10) NULL,
    [SyncMark] [nvarchar](50) NULL)
CREATE TABLE [dbo].[AcmExtra] (
    [Code] [int] NOT NULL, [slcd] [nvarchar](2) NULL, [City] [nvarchar](50) NULL, [PIN] [nvarchar](10) NULL,
    [FoodLicExpiry] [datetime] NULL, [CustCat] [int] NULL)
CREATE TABLE [dbo].[master] (
    [code] [int] NOT NULL, [name] [nvarchar](100) NULL, [slcd] [nvarchar](2) NULL, [altercode] [nvarchar](30) NULL,
    [masterType] [nvarchar](10) NULL)

CREATE TABLE [dbo].[item] (
    [code] [int] NOT NULL, [name] [nvarchar](100) NULL, [Pic] [nvarchar](30) NULL, [Box] [decimal](18, 2) NULL,
    [ItCase] [decimal](18, 2) NULL, [Mrp] [decimal](18, 2) NULL, [Srate] [decimal](18, 2) NULL, [PurNetRate] [decimal](18, 2) NULL,
    [Compname] [nvarchar](100) NULL, [Compcode] [int] NULL, [CGST] [decimal](18, 2) NULL, [IGST] [decimal](18, 2) NULL,
    [SGST] [decimal](18, 2) NULL, [Desc1] [nvarchar](100) NULL, [ItemCat] [nvarchar](50) NULL, [clqty] [decimal](18, 2) NULL,
    [Hscm] [nvarchar](1) NULL, [QSCM] [nvarchar](1) NULL, [Sscm1] [int] NULL, [Sscm2] [int] NULL, [Add_sc] [nvarchar](1) NULL,
    [status] [nvarchar](1) NULL, [flag] [nvarchar](10) NULL)
CREATE TABLE [dbo].[itemextra] (
    [itemc] [int] NOT NULL, [SyncSScm1] [int] NULL, [SyncSScm2] [int] NULL, [SyncAscm1] [int] NULL, [SyncAscm2] [int] NULL,
    [SyncBscm1] [int] NULL, [SyncBscm2] [int] NULL, [SyncPScm1] [int] NULL, [SyncPScm2] [int] NULL, [HScmQty] [int] NULL,
    [SyncScmPer] [decimal](18, 2) NULL, [SyncMrp] [decimal](18, 2) NULL, [SyncSrate] [decimal](18, 2) NULL,
    [SyncCost] [decimal](18, 2) NULL, [SyncCostWFQ] [decimal](18, 2) NULL, [SyncPRate] [decimal](18, 2) NULL,
    [SyncScm] [nvarchar](100) NULL)
CREATE TABLE [dbo].[ItemAPISync] ([itemc] [int] NOT NULL)
CREATE TABLE [dbo].[fifo] (
    [psrlno] [int] NOT NULL, [itemc] [int] NOT NULL, [BQty] [decimal](18, 2) NULL, [HoldQty] [decimal](18, 2) NULL,
    [hold] [nvarchar](1) NULL, [ScmWR] [nvarchar](1) NULL, [scm1] [int] NULL, [scm2] [int] NULL, [ascm1] [int] NULL,
    [ascm2] [int] NULL, [bscm1] [int] NULL, [bscm2] [int] NULL, [pscm1] [int] NULL, [pscm2] [int] NULL,
    [ScmOnQP] [nvarchar](1) NULL, [scmper] [decimal](18, 2) NULL, [srate] [decimal](18, 2) NULL, [mrp] [decimal](18, 2) NULL,
    [Cost] [decimal](18, 2) NULL, [CostWFQ] [decimal](18, 2) NULL, [Prate] [decimal](18, 2) NULL,
    [Periodicscm] [nvarchar](1) NULL, [ScmFrom] [datetime] NULL, [ScmTo] [datetime] NULL)

CREATE TABLE [dbo].[salepurchase1] (
    [vno] [int] NOT NULL, [Vdt] [datetime] NOT NULL, [Vtyp] [nvarchar](5) NOT NULL, [trntype] [nvarchar](5) NULL,
    [acno] [int] NULL, [ordno] [int] NULL, [amt01] [decimal](18, 2) NULL, [taxamt] [decimal](18, 2) NULL,
    [amt] [decimal](18, 2) NULL, [Hsamt] [decimal](18, 2) NULL, [disamt] [decimal](18, 2) NULL, [Sman] [int] NULL,
    [route] [int] NULL, [wsdrcode] [int] NULL, [personalmsg] [nvarchar](255) NULL, [duedate] [datetime] NULL,
    [syncMisc] [nvarchar](100) NULL)
CREATE TABLE [dbo].[salepurchase2] (
    [vno] [int] NOT NULL, [vdt] [datetime] NOT NULL, [Vtype] [nvarchar](5) NOT NULL, [Itemc] [int] NULL,
    [Qty] [decimal](18, 2) NULL, [fqty] [decimal](18, 2) NULL, [Batch] [nvarchar](30) NULL, [expiry] [datetime] NULL,
    [hsncode] [nvarchar](20) NULL, [dis] [decimal](18, 2) NULL, [disamt] [decimal](18, 2) NULL, [SGST] [decimal](18, 2) NULL,
    [SGSTAmt] [decimal](18, 2) NULL, [CGST] [decimal](18, 2) NULL, [CGSTAmt] [decimal](18, 2) NULL, [IGST] [decimal](18, 2) NULL,
    [IGSTAmt] [decimal](18, 2) NULL, [netamt] [decimal](18, 2) NULL, [hsamt] [decimal](18, 2) NULL, [ScmPerAmt] [decimal](18, 2) NULL)
CREATE TABLE [dbo].[sp1gstsumm] (
    [vno] [int] NOT NULL, [vdt] [datetime] NOT NULL, [Vtype] [nvarchar](5) NOT NULL,
    [GstS0] [decimal](18, 2) NULL, [GstS5] [decimal](18, 2) NULL, [GstS12] [decimal](18, 2) NULL, [GstS18] [decimal](18, 2) NULL,
    [GstS28] [decimal](18, 2) NULL, [SGstT2_5] [decimal](18, 2) NULL, [SGstT6] [decimal](18, 2) NULL, [SGstT9] [decimal](18, 2) NULL,
    [SGstT14] [decimal](18, 2) NULL, [CGstT2_5] [decimal](18, 2) NULL, [CGstT6] [decimal](18, 2) NULL, [CGstT9] [decimal](18, 2) NULL,
    [CGstT14] [decimal](18, 2) NULL)
CREATE TABLE [dbo].[Adjstmnt] ([vno] [int] NOT NULL, [vdt] [datetime] NOT NULL, [Vtype] [nvarchar](5) NOT NULL, [amount] [decimal](18, 2) NULL)
CREATE TABLE [dbo].[einvoice] ([vno] [int] NOT NULL, [vdt] [datetime] NOT NULL, [vtype] [nvarchar](5) NOT NULL, [irn] [nvarchar](100) NULL)
CREATE TABLE [dbo].[DispatchStmt] (
    [TagNo] [int] NOT NULL, [tagdt] [datetime] NULL, [vno] [int] NULL, [vdt] [datetime] NULL, [Vtype] [nvarchar](5) NULL,
    [acno] [int] NULL, [SMan] [int] NULL, [DeliveryRemarks] [nvarchar](255) NULL, [Finalised] [nvarchar](1) NULL,
    [syncMark] [nvarchar](10) NULL)

CREATE TABLE [dbo].[Porder] (
    [Ordno] [int] NOT NULL, [PorderNo] [nvarchar](30) NULL, [odt] [datetime] NULL, [acno] [int] NULL, [slcd] [nvarchar](2) NULL,
    [itemc] [int] NULL, [qty] [decimal](18, 2) NULL, [fqty] [decimal](18, 2) NULL, [Orderdt] [datetime] NULL,
    [mrp] [decimal](18, 2) NULL, [srate] [decimal](18, 2) NULL, [mtime] [nvarchar](10) NULL, [Tag] [nvarchar](1) NULL,
    [uid] [nvarchar](20) NULL)
CREATE TABLE [dbo].[PorderCount] (
    [OrdNo] [int] NOT NULL, [Odt] [datetime] NULL, [CustOrdNo] [nvarchar](30) NULL, [acno] [int] NULL, [Sman] [int] NULL,
    [DownloadDate] [datetime] NULL, [Tag] [nvarchar](1) NULL, [OrdType] [nvarchar](20) NULL, [Narr1] [nvarchar](255) NULL,
    [PurVno] [int] NULL, [PurVtype] [nvarchar](5) NULL, [PurVdt] [datetime] NULL)
CREATE TABLE [dbo].[PorderCountUpd] (
    [OrdNo] [int] NOT NULL, [Odt] [datetime] NULL, [CustOrdNo] [nvarchar](30) NULL, [acno] [int] NULL, [Sman] [int] NULL,
    [DownloadDate] [datetime] NULL, [Tag] [nvarchar](1) NULL, [OrdType] [nvarchar](20) NULL, [Narr1] [nvarchar](255) NULL,
    [PurVno] [int] NULL, [PurVtype] [nvarchar](5) NULL, [PurVdt] [datetime] NULL)
CREATE TABLE [dbo].[BillTrackMst] ([srl] [int] NOT NULL, [name] [nvarchar](50) NULL)
CREATE TABLE [dbo].[BillTrackDet] (
    [Vno] [int] NOT NULL, [Vdt] [datetime] NOT NULL, [Vtype] [nvarchar](5) NOT NULL, [srl] [int] NOT NULL,
    [status] [nvarchar](10) NULL, [synctag] [nvarchar](1) NULL)
