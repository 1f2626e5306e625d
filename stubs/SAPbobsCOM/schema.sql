-- Stand-in for the ERP's DI API (SAPbobsCOM), backed by PostgreSQL: the company database's ERP tables in their plainest form.
-- Load into an empty database (psql -f schema.sql); a company database is one that holds OADM.

-- HANA functions the project's SQL uses that PostgreSQL lacks; HANA's DUMMY table.
CREATE FUNCTION ifnull(anycompatible, anycompatible) RETURNS anycompatible AS 'SELECT COALESCE($1, $2)' LANGUAGE sql IMMUTABLE;
CREATE FUNCTION isnull(anycompatible, anycompatible) RETURNS anycompatible AS 'SELECT COALESCE($1, $2)' LANGUAGE sql IMMUTABLE;
CREATE FUNCTION to_varchar(anyelement) RETURNS varchar AS 'SELECT $1::varchar' LANGUAGE sql IMMUTABLE;
CREATE FUNCTION to_date(text) RETURNS date AS 'SELECT $1::date' LANGUAGE sql IMMUTABLE;
-- HANA compares a string with a number as numbers (the project's SQL compares text user fields with an integer).
CREATE FUNCTION text_eq_int(text, integer) RETURNS boolean AS 'SELECT $1::numeric = $2' LANGUAGE sql IMMUTABLE;
CREATE OPERATOR = (LEFTARG = text, RIGHTARG = integer, FUNCTION = text_eq_int);
CREATE VIEW "DUMMY" AS SELECT 'X'::varchar AS "DUMMY";

-- Company, users, user-defined tables and fields.
CREATE TABLE "OADM" ("CompnyName" varchar(100) NOT NULL, "Version" int, "LawsSet" varchar(2), "MainCurncy" varchar(3));
CREATE TABLE "OUSR" ("USERID" int PRIMARY KEY, "USER_CODE" varchar(25) NOT NULL UNIQUE, "U_NAME" varchar(155), "PASSWORD" varchar(254),
    "SUPERUSER" char(1) DEFAULT 'N', "Locked" char(1) DEFAULT 'N', "E_Mail" varchar(100));
CREATE TABLE "USR3" ("UserLink" int, "PermId" varchar(20), "Permission" varchar(1), PRIMARY KEY ("UserLink", "PermId"));
CREATE TABLE "OUTB" ("TableName" varchar(20) PRIMARY KEY, "Descr" varchar(30), "ObjectType" int);
CREATE TABLE "CUFD" ("TableID" varchar(20), "FieldID" int, "AliasID" varchar(50), "Descr" varchar(80), "TypeID" varchar(1), "EditSize" int,
    "Dflt" varchar(254), PRIMARY KEY ("TableID", "FieldID"));
CREATE TABLE "UFD1" ("TableID" varchar(20), "FieldID" int, "IndexID" int, "FldValue" varchar(254), "Descr" varchar(254),
    PRIMARY KEY ("TableID", "FieldID", "IndexID"));

-- Master data.
CREATE TABLE "OITB" ("ItmsGrpCod" int PRIMARY KEY, "ItmsGrpNam" varchar(20));
CREATE TABLE "OUOM" ("UomEntry" int PRIMARY KEY, "UomCode" varchar(20), "UomName" varchar(100));
CREATE TABLE "OUGP" ("UgpEntry" int PRIMARY KEY, "UgpCode" varchar(20), "UgpName" varchar(100), "BaseUom" int);
CREATE TABLE "UGP1" ("UgpEntry" int, "UomEntry" int, "LineNum" int, "AltQty" numeric(19,6) DEFAULT 1, "BaseQty" numeric(19,6) DEFAULT 1,
    PRIMARY KEY ("UgpEntry", "UomEntry"));
CREATE TABLE "OITM" ("ItemCode" varchar(50) PRIMARY KEY, "ItemName" varchar(200), "FrgnName" varchar(200), "ItmsGrpCod" int, "CodeBars" varchar(254),
    "InvntItem" char(1) DEFAULT 'Y', "SellItem" char(1) DEFAULT 'Y', "PrchseItem" char(1) DEFAULT 'Y', "ManBtchNum" char(1) DEFAULT 'N',
    "ManSerNum" char(1) DEFAULT 'N', "MngMethod" char(1) DEFAULT 'A', "IssuePriBy" int DEFAULT 0, "InvntryUom" varchar(100), "IUoMEntry" int,
    "UgpEntry" int DEFAULT -1, "SalUnitMsr" varchar(100), "NumInSale" numeric(19,6) DEFAULT 1, "BuyUnitMsr" varchar(100),
    "NumInBuy" numeric(19,6) DEFAULT 1, "CntUnitMsr" varchar(100), "LastPurPrc" numeric(19,6), "DfltWH" varchar(8), "OnHand" numeric(19,6) DEFAULT 0,
    "validFor" char(1) DEFAULT 'Y', "frozenFor" char(1) DEFAULT 'N', "CreateDate" date);
CREATE TABLE "OWHS" ("WhsCode" varchar(8) PRIMARY KEY, "WhsName" varchar(100), "BinActivat" char(1) DEFAULT 'N', "DftBinAbs" int,
    "Inactive" char(1) DEFAULT 'N', "Locked" char(1) DEFAULT 'N');
CREATE TABLE "OITW" ("ItemCode" varchar(50), "WhsCode" varchar(8), "OnHand" numeric(19,6) DEFAULT 0, "IsCommited" numeric(19,6) DEFAULT 0,
    "OnOrder" numeric(19,6) DEFAULT 0, "MinStock" numeric(19,6) DEFAULT 0, "MaxStock" numeric(19,6) DEFAULT 0, "Locked" char(1) DEFAULT 'N',
    PRIMARY KEY ("ItemCode", "WhsCode"));
CREATE TABLE "OBIN" ("AbsEntry" int PRIMARY KEY, "BinCode" varchar(228) NOT NULL, "WhsCode" varchar(8) NOT NULL, "SL1Code" varchar(50),
    "SL2Code" varchar(50), "SL3Code" varchar(50), "SL4Code" varchar(50), "BarCode" varchar(254), "Descr" varchar(254),
    "Disabled" char(1) DEFAULT 'N', "SysBin" char(1) DEFAULT 'N', "ReceiveBin" char(1) DEFAULT 'N');
CREATE TABLE "OCRD" ("CardCode" varchar(15) PRIMARY KEY, "CardName" varchar(100), "CardType" char(1) DEFAULT 'C', "LicTradNum" varchar(32),
    "validFor" char(1) DEFAULT 'Y', "frozenFor" char(1) DEFAULT 'N');
CREATE TABLE "OPRJ" ("PrjCode" varchar(20) PRIMARY KEY, "PrjName" varchar(100), "Active" char(1) DEFAULT 'Y', "ValidFrom" date, "ValidTo" date);
CREATE TABLE "ODIM" ("DimCode" int PRIMARY KEY, "DimName" varchar(50), "DimDesc" varchar(100), "DimActive" char(1) DEFAULT 'Y');
CREATE TABLE "OOCR" ("OcrCode" varchar(8) PRIMARY KEY, "OcrName" varchar(30), "DimCode" int, "Active" char(1) DEFAULT 'Y');
CREATE TABLE "OCR1" ("OcrCode" varchar(8), "ValidFrom" date, "ValidTo" date);

-- Batches and serial numbers: master, quantity per warehouse (Md = master AbsEntry), quantity per bin (SnBMDAbs = master AbsEntry).
CREATE TABLE "OBTN" ("AbsEntry" int PRIMARY KEY, "ItemCode" varchar(50) NOT NULL, "SysNumber" int NOT NULL, "DistNumber" varchar(36) NOT NULL,
    "MnfSerial" varchar(36), "LotNumber" varchar(36), "ExpDate" date, "MnfDate" date, "InDate" date, "Status" char(1) DEFAULT '0', "Notes" text,
    "CreateDate" date DEFAULT CURRENT_DATE, UNIQUE ("ItemCode", "DistNumber"));
CREATE TABLE "OSRN" (LIKE "OBTN" INCLUDING DEFAULTS, PRIMARY KEY ("AbsEntry"), UNIQUE ("ItemCode", "DistNumber"));
CREATE TABLE "OBTQ" ("AbsEntry" serial PRIMARY KEY, "ItemCode" varchar(50), "SysNumber" int, "WhsCode" varchar(8), "MdAbsEntry" int,
    "Quantity" numeric(19,6) DEFAULT 0, "CommitQty" numeric(19,6) DEFAULT 0);
CREATE TABLE "OSRQ" (LIKE "OBTQ" INCLUDING DEFAULTS);
CREATE TABLE "OIBQ" ("AbsEntry" serial PRIMARY KEY, "ItemCode" varchar(50), "BinAbs" int, "WhsCode" varchar(8), "OnHandQty" numeric(19,6) DEFAULT 0);
CREATE TABLE "OBBQ" ("AbsEntry" serial PRIMARY KEY, "ItemCode" varchar(50), "SnBMDAbs" int, "BinAbs" int, "WhsCode" varchar(8),
    "OnHandQty" numeric(19,6) DEFAULT 0);
CREATE TABLE "OSBQ" (LIKE "OBBQ" INCLUDING DEFAULTS);

-- Inventory transaction log of batch/serial items (OITL, one row per document line and warehouse) and its batches/serials (ITL1).
CREATE TABLE "OITL" ("LogEntry" int PRIMARY KEY, "ItemCode" varchar(50), "DocEntry" int, "DocLine" int, "DocType" int, "DocNum" int,
    "BaseEntry" int, "BaseLine" int, "BaseType" int, "LocCode" varchar(8), "StockEff" int, "DocQty" numeric(19,6), "ManagedBy" int,
    "CreateDate" date DEFAULT CURRENT_DATE);
CREATE TABLE "ITL1" ("LogEntry" int, "ItemCode" varchar(50), "SysNumber" int, "MdAbsEntry" int, "Quantity" numeric(19,6),
    "AllocQty" numeric(19,6) DEFAULT 0, "ReleaseQty" numeric(19,6) DEFAULT 0, "PickedQty" numeric(19,6) DEFAULT 0, "OrderedQty" numeric(19,6) DEFAULT 0);

-- Documents: header O<X> and lines <X>1 of the same shape for every kind (DocEntry key, ObjType the object type).
CREATE TABLE "ODOC" ("DocEntry" int PRIMARY KEY, "DocNum" int, "ObjType" int, "DocType" char(1) DEFAULT 'I', "CANCELED" char(1) DEFAULT 'N',
    "DocStatus" char(1) DEFAULT 'O', "DocDate" date, "DocDueDate" date, "TaxDate" date, "CardCode" varchar(15), "CardName" varchar(100),
    "NumAtCard" varchar(100), "Comments" varchar(254), "JrnlMemo" varchar(50), "Ref2" varchar(11), "DocCur" varchar(3), "DocTotal" numeric(19,6),
    "Series" int, "SlpCode" int, "Project" varchar(20), "BPLId" int, "Filler" varchar(8), "ToWhsCode" varchar(8), "AtcEntry" int,
    "UserSign" int, "CreateDate" date);
CREATE TABLE "DOC1" ("DocEntry" int, "LineNum" int, "ObjType" int, "ItemCode" varchar(50), "Dscription" varchar(200), "Text" text,
    "Quantity" numeric(19,6) DEFAULT 0, "OpenQty" numeric(19,6) DEFAULT 0, "InvQty" numeric(19,6) DEFAULT 0, "OpenInvQty" numeric(19,6) DEFAULT 0,
    "LineStatus" char(1) DEFAULT 'O', "WhsCode" varchar(8), "FromWhsCod" varchar(8), "BaseType" int DEFAULT -1, "BaseEntry" int, "BaseLine" int,
    "Price" numeric(19,6), "LineTotal" numeric(19,6), "StockPrice" numeric(19,6), "GrossBase" int, "GrossBuyPr" numeric(19,6), "PriceBefDi" numeric(19,6), "PriceAfVAT" numeric(19,6), "Currency" varchar(3), "NumPerMsr" numeric(19,6) DEFAULT 1,
    "UomEntry" int, "UomCode" varchar(20), "unitMsr" varchar(100), "UseBaseUn" char(1) DEFAULT 'N', "PackQty" numeric(19,6), "TreeType" char(1) DEFAULT 'N',
    "Project" varchar(20), "OcrCode" varchar(8), "OcrCode2" varchar(8), "OcrCode3" varchar(8), "OcrCode4" varchar(8), "OcrCode5" varchar(8),
    "CogsOcrCod" varchar(8), "CogsOcrCo2" varchar(8), "CogsOcrCo3" varchar(8), "CogsOcrCo4" varchar(8), "CogsOcrCo5" varchar(8),
    "AcctCode" varchar(15), "SlpCode" int, "FreeText" varchar(100), "ShipToCode" varchar(50), "Height1" numeric(19,6), "Width1" numeric(19,6),
    "Length1" numeric(19,6), "Weight1" numeric(19,6), "Factor1" numeric(19,6), "Factor2" numeric(19,6), "Factor3" numeric(19,6),
    "Factor4" numeric(19,6), PRIMARY KEY ("DocEntry", "LineNum"));
DO $$
DECLARE p text;
BEGIN
    FOREACH p IN ARRAY ARRAY['POR', 'PDN', 'PCH', 'RPD', 'RPC', 'PRR', 'QUT', 'RDR', 'DLN', 'INV', 'RDN', 'RIN', 'RRR', 'WTR', 'WTQ', 'IGN', 'IGE', 'DRF'] LOOP
        EXECUTE format('CREATE TABLE %I (LIKE "ODOC" INCLUDING ALL)', 'O' || p);
        EXECUTE format('CREATE TABLE %I (LIKE "DOC1" INCLUDING ALL)', p || '1');
    END LOOP;
END $$;
DROP TABLE "ODOC", "DOC1";
-- Packages of a delivery (DLN7) and their items (DLN8).
CREATE TABLE "DLN7" ("DocEntry" int, "LineNum" int, "PackageNum" int, "PackageTyp" varchar(30), PRIMARY KEY ("DocEntry", "LineNum"));
CREATE TABLE "DLN8" ("DocEntry" int, "LineNum" int, "LogInstanc" int, "ItemCode" varchar(50), "Quantity" numeric(19,6), "UomEntry" int,
    "NumPerMsr" numeric(19,6));

-- Batches (IBT1), serial numbers (SRI1) and bin allocations (OBTL) of the lines of documents and pick lists
-- (BaseType the object type, DocEntry/LineNum the line, LogInstanc the row; SnBLine the batch/serial row a bin allocation is for).
CREATE TABLE "IBT1" ("BaseType" int, "DocEntry" int, "LineNum" int, "LogInstanc" int, "ItemCode" varchar(50), "WhsCode" varchar(8),
    "BatchNum" varchar(36), "Quantity" numeric(19,6), "BaseLinNum" int, "MnfSerial" varchar(36), "LotNumber" varchar(36), "ExpDate" date,
    "MnfDate" date, "InDate" date, "Location" varchar(100), "Notes" text);
CREATE TABLE "SRI1" ("BaseType" int, "DocEntry" int, "LineNum" int, "LogInstanc" int, "ItemCode" varchar(50), "WhsCode" varchar(8),
    "IntrSerial" varchar(36), "SysSerial" int, "SuppSerial" varchar(36), "BatchId" varchar(36), "Quantity" numeric(19,6), "BaseLinNum" int,
    "ExpDate" date, "PrdDate" date, "InDate" date, "Notes" text);
CREATE TABLE "OBTL" ("BaseType" int, "DocEntry" int, "LineNum" int, "LogInstanc" int, "ItemCode" varchar(50), "WhsCode" varchar(8),
    "BinAbs" int, "Quantity" numeric(19,6), "SnBLine" int, "BaseLinNum" int, "ActionType" int);

-- Pick lists: header, lines and their released/picked allocations per bin and batch/serial (SnBEntry = master AbsEntry).
CREATE TABLE "OPKL" ("AbsEntry" int PRIMARY KEY, "Name" varchar(155), "OwnerCode" int, "PickDate" date, "Remarks" varchar(254),
    "Status" char(1) DEFAULT 'R', "ObjType" int DEFAULT 156, "UserSign" int, "CreateDate" date);
CREATE TABLE "PKL1" ("AbsEntry" int, "PickEntry" int, "OrderEntry" int, "OrderLine" int, "BaseObject" int, "PickQtty" numeric(19,6) DEFAULT 0,
    "RelQtty" numeric(19,6) DEFAULT 0, "PrevReleas" numeric(19,6) DEFAULT 0, "PickStatus" char(1) DEFAULT 'R', PRIMARY KEY ("AbsEntry", "PickEntry"));
CREATE TABLE "PKL2" ("AbsEntry" int, "PickEntry" int, "Pkl2LinNum" int, "ItemCode" varchar(50), "SnBEntry" int, "BinAbs" int,
    "RelQtty" numeric(19,6) DEFAULT 0, "PickQtty" numeric(19,6) DEFAULT 0);

-- Production orders.
CREATE TABLE "OWOR" ("DocEntry" int PRIMARY KEY, "DocNum" int, "ObjType" int DEFAULT 202, "ItemCode" varchar(50), "ProdName" varchar(200),
    "PlannedQty" numeric(19,6), "CmpltQty" numeric(19,6) DEFAULT 0, "Status" char(1) DEFAULT 'R', "Type" char(1) DEFAULT 'S', "Warehouse" varchar(8),
    "PostDate" date, "DueDate" date, "CardCode" varchar(15), "Project" varchar(20), "UserSign" int, "CreateDate" date);
CREATE TABLE "WOR1" ("DocEntry" int, "LineNum" int, "ItemCode" varchar(50), "BaseQty" numeric(19,6), "PlannedQty" numeric(19,6),
    "IssuedQty" numeric(19,6) DEFAULT 0, "IssueType" char(1) DEFAULT 'M', "wareHouse" varchar(8), PRIMARY KEY ("DocEntry", "LineNum"));

-- Inventory countings: header, lines, counted serial numbers (INC2) and batches (INC3).
CREATE TABLE "OINC" ("DocEntry" int PRIMARY KEY, "DocNum" int, "Series" int, "CountDate" date, "Remarks" varchar(254), "Status" char(1) DEFAULT 'O',
    "CountType" int DEFAULT 1, "Taker1Type" int DEFAULT 12, "Taker1Id" int, "UserSign" int, "CreateDate" date);
CREATE TABLE "INC1" ("DocEntry" int, "LineNum" int, "ItemCode" varchar(50), "ItemDesc" varchar(200), "WhsCode" varchar(8), "BinEntry" int,
    "InWhsQty" numeric(19,6) DEFAULT 0, "Counted" char(1) DEFAULT 'N', "CountQty" numeric(19,6) DEFAULT 0, "UomCode" varchar(20), "UgpEntry" int,
    "UomQty" numeric(19,6), "BarCode" varchar(254), "Difference" numeric(19,6), PRIMARY KEY ("DocEntry", "LineNum"));
CREATE TABLE "INC2" ("DocEntry" int, "LineNum" int, "LogInstanc" int, "DistNumber" varchar(36), "MnfSerial" varchar(36), "Quantity" numeric(19,6));
CREATE TABLE "INC3" (LIKE "INC2");

-- Attachments.
CREATE TABLE "OATC" ("AbsEntry" int PRIMARY KEY);
CREATE TABLE "ATC1" ("AbsEntry" int, "Line" int, "srcPath" varchar(254), "trgtPath" varchar(254), "FileName" varchar(254), "FileExt" varchar(8),
    "Date" date, "Override" char(1) DEFAULT 'N', PRIMARY KEY ("AbsEntry", "Line"));

-- HANA folds unquoted names to upper case (FROM OITM is "OITM"); PostgreSQL to lower case. A lower-case view for every table
-- lets such SQL run unchanged. Call again after adding tables or columns.
CREATE FUNCTION hana_names() RETURNS void AS $$
DECLARE t text;
BEGIN
    FOR t IN SELECT u.table_name FROM information_schema.tables u WHERE u.table_schema = current_schema() AND u.table_name <> lower(u.table_name)
        AND u.table_name !~ '^@' AND NOT EXISTS (SELECT 1 FROM information_schema.tables l WHERE l.table_schema = current_schema()
        AND l.table_name = lower(u.table_name) AND l.table_type = 'BASE TABLE')
    LOOP
        EXECUTE format('CREATE OR REPLACE VIEW %I AS SELECT * FROM %I', lower(t), t);
    END LOOP;
END $$ LANGUAGE plpgsql;
-- core: item barcodes per unit of measure; the item, warehouse and company settings the look-ups read.
CREATE TABLE "OBCD" ("BcdEntry" serial PRIMARY KEY, "BcdCode" varchar(254), "BcdName" varchar(100), "ItemCode" varchar(50), "UomEntry" int);
ALTER TABLE "OITM" ADD COLUMN IF NOT EXISTS "U_CTCatchWeight" char(1) DEFAULT 'N', ADD COLUMN IF NOT EXISTS "MinLevel" numeric(19,6) DEFAULT 0,
    ADD COLUMN IF NOT EXISTS "ByWh" char(1) DEFAULT 'N', ADD COLUMN IF NOT EXISTS "BlockZeroQ" char(1) DEFAULT 'N', ADD COLUMN IF NOT EXISTS "SalPackUn" numeric(19,6) DEFAULT 1;
ALTER TABLE "OITW" ADD COLUMN IF NOT EXISTS "DftBinAbs" int;
CREATE TABLE "ONNM" ("ObjectCode" varchar(20) PRIMARY KEY, "DfltSeries" int);
CREATE TABLE "NNM2" ("ObjectCode" varchar(20), "Series" int, "UserSign" int, PRIMARY KEY ("ObjectCode", "UserSign"));
ALTER TABLE "OADM" ADD COLUMN IF NOT EXISTS "BlockNegInv" char(1) DEFAULT 'Y', ADD COLUMN IF NOT EXISTS "AllowPickListEmptyBin" char(1) DEFAULT 'N';

-- grpo: the columns the goods receipt PO and return queries read.
ALTER TABLE "POR1" ADD COLUMN IF NOT EXISTS "U_UpQty" numeric(19,6);
ALTER TABLE "OPOR" ADD COLUMN IF NOT EXISTS "U_CTSPWhsCode" varchar(8), ADD COLUMN IF NOT EXISTS "U_CTSPBinCode" varchar(228);
ALTER TABLE "OITM" ADD COLUMN IF NOT EXISTS "U_CTSRSerialization" char(1) DEFAULT 'N';

-- gi
-- The client's id of a posted goods issue form (POST api/GI), so that posting it again adds no second document.
ALTER TABLE "OIGE" ADD COLUMN IF NOT EXISTS "U_CT_WMS_ObjId" varchar(100);

-- The manufacturing add-on's tables (its documents are user-defined objects): manufacturing orders (@CT_PF_OMOR, U_Status RL released,
-- ST started, C closed) and pick orders (@CT_PF_OPOR with lines @CT_PF_POR1, U_BaseEntry the manufacturing order).
CREATE TABLE IF NOT EXISTS "@CT_PF_OMOR" ("DocEntry" int PRIMARY KEY, "DocNum" int, "U_Status" varchar(2) DEFAULT 'RL', "U_ItemCode" varchar(50),
    "U_Revision" varchar(20), "U_PlannedQty" numeric(19,6), "U_Warehouse" varchar(8), "U_DistNumber" varchar(36), "U_DueDate" date);
CREATE TABLE IF NOT EXISTS "@CT_PF_OPOR" ("DocEntry" int PRIMARY KEY, "DocNum" int, "U_Status" varchar(2) DEFAULT 'O');
CREATE TABLE IF NOT EXISTS "@CT_PF_POR1" ("DocEntry" int, "LineId" int, "U_LineNum" int, "U_BaseEntry" int, "U_BaseLineNo" int, "U_ItemCode" varchar(50),
    "U_Revision" varchar(20), "U_PlannedQty" numeric(19,6), "U_PickedQty" numeric(19,6) DEFAULT 0, "U_IssuedQty" numeric(19,6) DEFAULT 0,
    "U_SrcWhsCode" varchar(8), PRIMARY KEY ("DocEntry", "LineId"));
-- The add-on's item details (@CT_PF_OIDT) and item revisions (@CT_PF_IDT1, U_Default 'Y' the default one).
CREATE TABLE IF NOT EXISTS "@CT_PF_OIDT" ("Code" varchar(50) PRIMARY KEY, "U_ItemCode" varchar(50));
CREATE TABLE IF NOT EXISTS "@CT_PF_IDT1" ("Code" varchar(50), "LineId" int, "U_ParentItemCode" varchar(50), "U_Code" varchar(20), "U_Description" varchar(100),
    "U_Default" char(1) DEFAULT 'N', PRIMARY KEY ("Code", "LineId"));
-- it
-- Source and target bins of transfer-request lines (read when a transfer takes the request's lines).
ALTER TABLE "WTQ1" ADD COLUMN IF NOT EXISTS "U_FromBinCode" varchar(228), ADD COLUMN IF NOT EXISTS "U_ToBinCode" varchar(228);
-- The manufacturing order (U_DocEntry) and its line (U_LineNum) a transfer-request line was made for (a request from an order fills them).
ALTER TABLE "WTQ1" ADD COLUMN IF NOT EXISTS "U_DocEntry" int, ADD COLUMN IF NOT EXISTS "U_LineNum" int;
-- misc
-- Employees (their ERP user) and the user's label printer (a user field).
CREATE TABLE IF NOT EXISTS "OHEM" ("empID" int PRIMARY KEY, "userId" int, "firstName" varchar(50), "lastName" varchar(50));
ALTER TABLE "OUSR" ADD COLUMN IF NOT EXISTS "U_PrinterName" varchar(100);
-- core: receiving bin locations of a warehouse.
ALTER TABLE "OWHS" ADD COLUMN IF NOT EXISTS "RecBinEnab" char(1) DEFAULT 'N';
-- core: branches (the company setting, the user's branches, the branch of a warehouse).
ALTER TABLE "OADM" ADD COLUMN IF NOT EXISTS "MltpBrnchs" char(1) DEFAULT 'N';
ALTER TABLE "OWHS" ADD COLUMN IF NOT EXISTS "BPLid" int;
CREATE TABLE IF NOT EXISTS "USR6" ("UserCode" varchar(25), "BPLId" int);
-- core: the counter role of a counted batch / serial number.
ALTER TABLE "INC2" ADD COLUMN IF NOT EXISTS "CounterRole" int;
ALTER TABLE "INC3" ADD COLUMN IF NOT EXISTS "CounterRole" int;
-- gi
-- The manufacturing add-on's additional batch details (one row per batch: item and batch number).
CREATE TABLE IF NOT EXISTS "@CT_PF_OABT" ("DocEntry" int PRIMARY KEY, "Code" varchar(50), "U_ItemCode" varchar(50), "U_DistNumber" varchar(100));
-- Their status and QC status (the add-on API's enum values: 0 released / pending).
ALTER TABLE "@CT_PF_OABT" ADD COLUMN IF NOT EXISTS "U_Status" int DEFAULT 0, ADD COLUMN IF NOT EXISTS "U_QCStatus" int DEFAULT 0;
-- The add-on's configuration (one row; U_AutoIssue Y: the add-on issues picked components itself).
CREATE TABLE IF NOT EXISTS "@CT_PF_CONFIG" ("Code" varchar(50) PRIMARY KEY, "U_AutoIssue" char(1) DEFAULT 'N');
ALTER TABLE "@CT_PF_CONFIG" ADD COLUMN IF NOT EXISTS "U_AutoReceipt" char(1) DEFAULT 'N', ADD COLUMN IF NOT EXISTS "U_BatchCreate" char(1) DEFAULT 'N';
-- The add-on's one configuration row, as it is installed.
INSERT INTO "@CT_PF_CONFIG" ("Code") VALUES ('1') ON CONFLICT DO NOTHING;
-- Pick receipts (@CT_PF_OPRE): items to receive (PRE1, U_BaseEntry the manufacturing order), items received with their batch/serial
-- details (PRE2, U_ReqItmLn the item line), their bins (PRE3, U_SnAndBnLine the received line) and line relations (PRE4).
CREATE TABLE IF NOT EXISTS "@CT_PF_OPRE" ("DocEntry" int PRIMARY KEY, "DocNum" int, "U_Status" varchar(2) DEFAULT 'O', "U_Remarks" varchar(254));
CREATE TABLE IF NOT EXISTS "@CT_PF_PRE1" ("DocEntry" int, "LineId" int, "U_LineNum" int, "U_BaseEntry" int, "U_ItemCode" varchar(50),
    "U_WhsCode" varchar(8), "U_PlannedQty" numeric(19,6), "U_PickedQty" numeric(19,6) DEFAULT 0, "U_Price" numeric(19,6), "U_Classification" varchar(50),
    "U_SuppRef" varchar(100), PRIMARY KEY ("DocEntry", "LineId"));
ALTER TABLE "@CT_PF_PRE1" ADD COLUMN IF NOT EXISTS "U_BaseLineNo" int, ADD COLUMN IF NOT EXISTS "U_ItemType" varchar(2) DEFAULT 'FG';
CREATE TABLE IF NOT EXISTS "@CT_PF_PRE2" ("DocEntry" int, "LineId" int, "U_LineNum" int, "U_ReqItmLn" int, "U_ItemCode" varchar(50), "U_Revision" varchar(20),
    "U_Quantity" numeric(19,6) DEFAULT 0, "U_Receipted" char(1) DEFAULT 'N', "U_BnDistNumber" varchar(36), "U_SnDistNumber" varchar(36), "U_SnMnfNumber" varchar(36),
    "U_SnLotNumber" varchar(36), "U_BnMnfSerial" varchar(36), "U_BnLotNumber" varchar(36), "U_BnExpDate" timestamp, "U_BnExpTime" timestamp, "U_BnMnfDate" timestamp,
    "U_BnInDate" timestamp, "U_BnConsDate" timestamp, "U_BnWConsDate" timestamp, "U_BnWExpDate" timestamp, "U_BnInspDate" timestamp, "U_BnLInspDate" timestamp,
    "U_BnNInspDate" timestamp, "U_BestBefDate" timestamp, "U_BnNotes" varchar(254), "U_BnStatus" int DEFAULT 0, "U_BnQCStatus" int DEFAULT 0,
    "U_SupNumber" varchar(36), "U_Location" varchar(100), "U_Remarks" varchar(254), PRIMARY KEY ("DocEntry", "LineId"));
CREATE TABLE IF NOT EXISTS "@CT_PF_PRE3" ("DocEntry" int, "LineId" int, "U_LineNum" int, "U_BinAbsEntry" int, "U_SnAndBnLine" int, "U_Quantity" numeric(19,6),
    PRIMARY KEY ("DocEntry", "LineId"));
CREATE TABLE IF NOT EXISTS "@CT_PF_PRE4" ("DocEntry" int, "LineId" int, "U_LineNum" int, "U_ReqItemLineNo" int, "U_PickItemLineNo" int, PRIMARY KEY ("DocEntry", "LineId"));
-- The item line and received line a PRE3 row is for, which the scan of a pick receipt's batch joins on.
ALTER TABLE "@CT_PF_PRE3" ADD COLUMN IF NOT EXISTS "U_ReqItemLineNo" int, ADD COLUMN IF NOT EXISTS "U_PickItemLineNo" int;
-- The lines of manufacturing orders (@CT_PF_MOR1): materials (U_IssueType M manual, B backflush), U_Locked Y once their product is being received.
CREATE TABLE IF NOT EXISTS "@CT_PF_MOR1" ("DocEntry" int, "LineId" int, "U_LineNum" int, "U_ItemCode" varchar(50), "U_IssueType" char(1) DEFAULT 'M',
    "U_Locked" char(1) DEFAULT 'N', "U_WhsCode" varchar(8), "U_PlannedQty" numeric(19,6), PRIMARY KEY ("DocEntry", "LineId"));
-- The pick order line (its U_LineNum) a document line was made for.
ALTER TABLE "IGE1" ADD COLUMN IF NOT EXISTS "U_PickOrderLineNum" int;
ALTER TABLE "IGN1" ADD COLUMN IF NOT EXISTS "U_PickOrderLineNum" int;
ALTER TABLE "PDN1" ADD COLUMN IF NOT EXISTS "U_PickOrderLineNum" int;
ALTER TABLE "WTR1" ADD COLUMN IF NOT EXISTS "U_PickOrderLineNum" int;
-- core: the dimensions and project of a counting line.
ALTER TABLE "INC1" ADD COLUMN IF NOT EXISTS "Project" varchar(20), ADD COLUMN IF NOT EXISTS "OcrCode" varchar(8), ADD COLUMN IF NOT EXISTS "OcrCode2" varchar(8), ADD COLUMN IF NOT EXISTS "OcrCode3" varchar(8), ADD COLUMN IF NOT EXISTS "OcrCode4" varchar(8), ADD COLUMN IF NOT EXISTS "OcrCode5" varchar(8);
-- core: the company's post-transaction notice procedure (empty, as the ERP ships it; companies fill it in).
CREATE OR REPLACE PROCEDURE "SBO_SP_PostTransactionNotice"(object_type varchar, transaction_type varchar, num_of_cols_in_key int,
    list_of_key_cols_tab_del varchar, list_of_cols_val_tab_del varchar) LANGUAGE plpgsql AS $$ BEGIN END $$;
-- core: the user's defaults group and its default warehouse.
ALTER TABLE "OUSR" ADD COLUMN IF NOT EXISTS "DfltsGroup" varchar(20);
CREATE TABLE IF NOT EXISTS "OUDG" ("Code" varchar(20) PRIMARY KEY, "Warehouse" varchar(8));
-- gi: pick orders' remarks, their material lines' posting fields, their picked lines (@CT_PF_POR2, U_ReqItmLn the material line) and
-- the bins of those (@CT_PF_POR3, U_SnAndBnLine the picked line); a warehouse's decrease account (the account a material is issued to).
ALTER TABLE "@CT_PF_OPOR" ADD COLUMN IF NOT EXISTS "U_Remarks" varchar(254);
ALTER TABLE "@CT_PF_POR1" ADD COLUMN IF NOT EXISTS "U_DocType" varchar(10), ADD COLUMN IF NOT EXISTS "U_BaseRef" varchar(20), ADD COLUMN IF NOT EXISTS "U_BaseType" varchar(20),
    ADD COLUMN IF NOT EXISTS "U_AccCode" varchar(15), ADD COLUMN IF NOT EXISTS "U_OcrCode" varchar(8), ADD COLUMN IF NOT EXISTS "U_OcrCode2" varchar(8), ADD COLUMN IF NOT EXISTS "U_OcrCode3" varchar(8),
    ADD COLUMN IF NOT EXISTS "U_OcrCode4" varchar(8), ADD COLUMN IF NOT EXISTS "U_OcrCode5" varchar(8), ADD COLUMN IF NOT EXISTS "U_Project" varchar(20), ADD COLUMN IF NOT EXISTS "U_BPCode" varchar(15);
CREATE TABLE IF NOT EXISTS "@CT_PF_POR2" ("DocEntry" int, "LineId" int, "U_LineNum" int, "U_ReqItmLn" int, "U_ItemCode" varchar(50), "U_Quantity" numeric(19,6) DEFAULT 0,
    "U_BnDistNumber" varchar(36), "U_SnDistNumber" varchar(36), "U_SnSysNumber" int, PRIMARY KEY ("DocEntry", "LineId"));
CREATE TABLE IF NOT EXISTS "@CT_PF_POR3" ("DocEntry" int, "LineId" int, "U_LineNum" int, "U_BinAbsEntry" int, "U_SnAndBnLine" int, "U_Quantity" numeric(19,6),
    PRIMARY KEY ("DocEntry", "LineId"));
ALTER TABLE "OWHS" ADD COLUMN IF NOT EXISTS "DecreasGlAc" varchar(15);
-- misc
-- User fields of a warehouse: reserved for some use (Y/N) and the business partner it is bound to (the warehouses' REST lists).
ALTER TABLE "OWHS" ADD COLUMN IF NOT EXISTS "U_Reserved" char(1) DEFAULT 'N';
ALTER TABLE "OWHS" ADD COLUMN IF NOT EXISTS "U_CardCode" varchar(15);
-- The ship-to address of a sales order and the customer a sales order line is for (sales order packaging).
ALTER TABLE "ORDR" ADD COLUMN IF NOT EXISTS "ShipToCode" varchar(50);
ALTER TABLE "RDR1" ADD COLUMN IF NOT EXISTS "BaseCard" varchar(15);
-- erp
-- The company's display formats: quantity decimals, decimal and thousands separators, date format (0..6, 1 dd/MM/yyyy), date separator,
-- time format (0 24-hour, 1 12-hour).
ALTER TABLE "OADM" ADD COLUMN IF NOT EXISTS "QtyDec" int DEFAULT 2, ADD COLUMN IF NOT EXISTS "DecSep" varchar(1) DEFAULT '.',
    ADD COLUMN IF NOT EXISTS "ThousSep" varchar(1) DEFAULT ',', ADD COLUMN IF NOT EXISTS "DateFormat" int DEFAULT 1, ADD COLUMN IF NOT EXISTS "DateSep" varchar(1) DEFAULT '.',
    ADD COLUMN IF NOT EXISTS "TimeFormat" int DEFAULT 0;
-- Whether a counting line is counted in the item's inventory unit (InvUoM Y/N).
ALTER TABLE "INC1" ADD COLUMN IF NOT EXISTS "InvUoM" char(1) DEFAULT 'Y';
-- Addresses of business partners (AdresType S ship-to, B bill-to).
CREATE TABLE IF NOT EXISTS "CRD1" ("CardCode" varchar(15), "Address" varchar(50), "AdresType" char(1) DEFAULT 'S', PRIMARY KEY ("CardCode", "Address", "AdresType"));
-- Document numbering series of an object type (GroupCode the series group 1..10).
CREATE TABLE IF NOT EXISTS "NNM1" ("Series" int PRIMARY KEY, "ObjectCode" varchar(20), "SeriesName" varchar(8), "InitialNum" int DEFAULT 1, "NextNumber" int DEFAULT 1,
    "LastNum" int, "GroupCode" int DEFAULT 1, "Locked" char(1) DEFAULT 'N', "Indicator" varchar(10) DEFAULT 'Default');
-- User fields of the WMS on draft lines: the total quantity of a saved line without bins (without bin rows nothing else holds it),
-- and the line's UpQty, as on purchase order lines.
ALTER TABLE "DRF1" ADD COLUMN IF NOT EXISTS "U_NoItmQtyDrf" numeric(19,6), ADD COLUMN IF NOT EXISTS "U_UpQty" numeric(19,6);
SELECT hana_names();
-- queries
-- The manufacturing add-on's substitutes of a material (U_ItemCode) in the bill of materials of a product (U_BomItemCode, revision U_BomRevision):
-- the substitute item U_SItemCode, its revision U_SRevision and U_Ratio, its quantity per quantity of the material.
CREATE TABLE IF NOT EXISTS "@CT_PF_BOMSUB" ("Code" varchar(50) PRIMARY KEY, "U_BomItemCode" varchar(50), "U_BomRevision" varchar(20), "U_ItemCode" varchar(50),
    "U_SItemCode" varchar(50), "U_SRevision" varchar(20), "U_Ratio" numeric(19,6) DEFAULT 1);
-- erp
-- What the look-up of a transfer by an "ITR" number reads (InventoryTransfersController.TransferByNumber): a DocEntry of OIGT by its from-warehouse, and the
-- manufacturing add-on's configuration lines that give a warehouse (U_CT_WHSC) its document number (U_CT_DOCNUM) of an object type (U_CT_DOCTP).
CREATE TABLE IF NOT EXISTS "OIGT" ("DocEntry" int, "FromWhsCod" varchar(8));
CREATE TABLE IF NOT EXISTS "@CT_PF_CFG1" ("U_CT_WHSC" varchar(8), "U_CT_DOCTP" int, "U_CT_DOCNUM" varchar(50));
-- The partner catalogue numbers (Substitute) of an item for a business partner, as the VDA part-number checks read them.
CREATE TABLE IF NOT EXISTS "OSCN" ("ItemCode" varchar(50), "CardCode" varchar(15), "Substitute" varchar(50));
