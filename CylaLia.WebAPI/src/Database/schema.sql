-- The WMS's own tables in the company database (plainest form, PostgreSQL; names quoted as the project's SQL writes them).
-- Load after the ERP schema of stubs/SAPbobsCOM.

-- Custom configuration (003 writes it, the service reads it): one row per key.
CREATE TABLE IF NOT EXISTS "@CT_WMS_OCCT" (
    "Code"    varchar(100) PRIMARY KEY,
    "Name"    varchar(100),
    "U_Value" text
);

-- fw
-- Packaging rules (003's packaging tab; the service reads the pack of a customer, ship-to and item).
CREATE TABLE IF NOT EXISTS "@CT_WMS_OPCR" ("Code" varchar(50) PRIMARY KEY, "Name" varchar(100), "U_CardCode" varchar(15), "U_CardLocation" varchar(50),
    "U_ItemCode" varchar(50), "U_PackId" varchar(50), "U_LogBoxes" varchar(254));
-- Packaging instructions' levels (Code the instruction): how many of the level below each holds, in which container.
CREATE TABLE IF NOT EXISTS "@CT_WMS_PKI1" ("Code" varchar(50), "U_Count" numeric(19,6), "U_ContainerId" varchar(50));
-- Barcode decoders (definition as the decoder editor saves it) and their assignments to users.
CREATE TABLE IF NOT EXISTS "@CT_WMS_OBDC" ("Code" varchar(50) PRIMARY KEY, "Name" varchar(100), "U_Definition" text);
CREATE TABLE IF NOT EXISTS "@CT_WMS_BDC1" ("Code" varchar(50) PRIMARY KEY, "Name" varchar(100), "U_DecoderCode" varchar(50), "U_UserCode" varchar(50));
-- The version of the WMS objects in this company (WMSConnection.IfCurrentDbWMSVer).
INSERT INTO "@CT_WMS_OCCT" ("Code", "Name", "U_Value") VALUES ('WMSDbVersion', 'WMSDbVersion', '1') ON CONFLICT ("Code") DO NOTHING;
-- su
-- Storage units: header and content (ItemType IT an item, SU a unit inside it).
CREATE TABLE IF NOT EXISTS "@CT_WMS_OSTU" (
    "Code" varchar(50) PRIMARY KEY, "Name" varchar(100), "DocEntry" integer, "U_Code" varchar(50), "U_SSCC" varchar(50),
    "U_Status" varchar(5), "U_WhsCode" varchar(8), "U_BinAbs" integer, "U_BinCode" varchar(228), "U_Parent" varchar(50),
    "U_CardCode" varchar(15), "U_Type" varchar(50), "U_NetWgt" numeric(19,6), "U_GrossWgt" numeric(19,6), "U_BPPackageNo" varchar(50),
    "U_Attr1" varchar(50), "U_Attr2" varchar(50), "U_Attr3" varchar(50),
    "CreateDate" timestamp, "CreateTime" integer
);
CREATE TABLE IF NOT EXISTS "@CT_WMS_STU1" (
    "Code" varchar(50), "LineId" integer, "U_ItemCode" varchar(50), "U_Quantity" numeric(19,6), "U_ItemType" varchar(5),
    "U_Highlighted" varchar(50),
    "U_ManageType" varchar(1), "U_DistNumber" varchar(100), "U_SnOrBtnAbs" integer, "U_UoM" varchar(100)
);
-- Inventory register: what a document (U_TrgDocEnt/U_TrgDocType) did to storage units.
CREATE TABLE IF NOT EXISTS "@CT_WMS_OIRG" (
    "Code" varchar(50) PRIMARY KEY, "Name" varchar(100), "U_TrgDocEnt" integer, "U_TrgDocType" integer, "U_DocType" varchar(50),
    "U_Status" varchar(1), "U_CreateDate" timestamp
);
CREATE TABLE IF NOT EXISTS "@CT_WMS_IRG1" (
    "Code" varchar(50), "LineId" integer, "U_LplCode" varchar(50), "U_ItemCode" varchar(50), "U_ItemType" varchar(5),
    "U_DistNumber" varchar(100), "U_Quantity" numeric(19,6), "U_WhsCode" varchar(8), "U_BinAbs" integer, "U_OperType" varchar(5)
);
-- Storage-unit actions of transactions (pick lists, documents).
CREATE TABLE IF NOT EXISTS "@CT_WMS_OSUA" (
    "Code" integer PRIMARY KEY, "U_TrnEntry" integer, "U_ActionType" varchar(50), "U_SUCode" varchar(50), "U_RootSU" varchar(50),
    "U_NewSUMaster" varchar(50), "U_ItemCode" varchar(50), "U_BatchNum" varchar(100), "U_SerialNum" varchar(100), "U_AbsEntry" integer,
    "U_BinAbs" integer, "U_Quantity" numeric(19,6), "U_MaxQty" numeric(19,6), "U_BaseEntry" integer, "U_BaseLine" integer, "U_BaseType" integer,
    "U_PkLine" integer, "U_WhsCode" varchar(8), "U_SSCC" varchar(50), "U_Status" varchar(1)
);
-- misc
-- The transaction and form a decoder assignment is for (empty: all).
ALTER TABLE "@CT_WMS_BDC1" ADD COLUMN IF NOT EXISTS "U_Transaction" varchar(50);
ALTER TABLE "@CT_WMS_BDC1" ADD COLUMN IF NOT EXISTS "U_FormId" varchar(50);
-- WMS stock countings (header) and their counted lines.
CREATE TABLE IF NOT EXISTS "@CT_WMS_OSCH" ("Code" varchar(50) PRIMARY KEY, "Name" varchar(100), "U_Status" varchar(1));
CREATE TABLE IF NOT EXISTS "@CT_WMS_SCH1" ("Code" varchar(50) PRIMARY KEY, "LineId" integer, "U_Code" varchar(50), "U_ItemCode" varchar(50), "U_WhsCode" varchar(8),
    "U_BinAbs" integer, "U_DistNumber" varchar(100), "U_Quantity" numeric(19,6),
    "U_ItemType" varchar(2) DEFAULT 'IT', "U_ManageType" varchar(1), "U_SUCode" varchar(50), "U_MasterSU" varchar(50), "U_AutoFill" varchar(1));
-- pnp
-- Catch-weight boxes picked for a pick list line (CatchWeightManager.GetPickedBoxForPickAndPack).
CREATE TABLE IF NOT EXISTS "@CT_WMS_CWPB" ("Code" varchar(50) PRIMARY KEY, "Name" varchar(100), "U_PickEntry" integer, "U_PickLine" integer,
    "U_DistNumber" varchar(100), "U_BoxCode" varchar(50), "U_Quantity" numeric(19,6));
-- Catch weights of the document lines added (CatchWeightDocumentExecuter).
CREATE TABLE IF NOT EXISTS "@CT_WMS_CWDL" ("Code" varchar(50) PRIMARY KEY, "Name" varchar(100), "U_ObjType" varchar(20), "U_DocEntry" varchar(20),
    "U_LineNum" integer, "U_ItemCode" varchar(50), "U_DistNumber" varchar(100), "U_Quantity" numeric(19,6), "U_QuantityCW" numeric(19,6));
-- Dispatch control records: checked delivery lines, storage units and document headers (UserDefinedObject "CT_WMS_OVDA").
CREATE TABLE IF NOT EXISTS "@CT_WMS_OVDA" ("Code" varchar(50) PRIMARY KEY, "Name" varchar(100), "U_LineNum" varchar(20), "U_Status" varchar(1),
    "U_Header" varchar(1), "U_DocBaseEntry" varchar(20), "U_Type" varchar(20), "U_SUCode" varchar(50), "U_DistNumber" varchar(100),
    "U_DocQty" numeric(19,6), "U_CheckQty" numeric(19,6));
-- Boxes packed into storage units (PackagingController SaveSUToDb, BoxesModel).
CREATE TABLE IF NOT EXISTS "@CT_WMS_OPBX" ("Code" varchar(50) PRIMARY KEY, "Name" varchar(100), "U_SUCode" varchar(50), "U_SULineId" integer,
    "U_ItemCode" varchar(50), "U_BoxCode" varchar(100), "U_LastBox" varchar(1));
-- misc
-- The label printing add-on's tables: print triggers per object type (U_WMS Add/OnChange), the print query per transaction type, printing templates.
CREATE TABLE IF NOT EXISTS "@CT_LP_ETRG" ("Code" varchar(50) PRIMARY KEY, "Name" varchar(100), "U_ObjectType" varchar(50), "U_WMS" varchar(20));
CREATE TABLE IF NOT EXISTS "@CT_LP_RQRY" ("Code" varchar(50) PRIMARY KEY, "Name" varchar(100), "U_TransactionType" varchar(50), "U_AddQuery" text);
CREATE TABLE IF NOT EXISTS "@CT_LP_TMPL" ("Code" varchar(50) PRIMARY KEY, "Name" varchar(100), "U_ObjectType" varchar(50));
-- The serialization add-on's documents (U_Status AC/CL, U_BaseType 20/59, U_BaseEntry its purchase order), their internal batches and serials.
CREATE TABLE IF NOT EXISTS "@CT_SR_OSDO" ("DocEntry" integer PRIMARY KEY, "DocNum" integer, "U_Status" varchar(2), "U_CardCode" varchar(15), "U_BaseType" varchar(20), "U_BaseEntry" integer);
CREATE TABLE IF NOT EXISTS "@CT_SR_OSDB" ("Code" varchar(50) PRIMARY KEY, "Name" varchar(100), "U_BaseEntry" integer, "U_ItemCode" varchar(50), "U_DistNumber" varchar(100), "U_Quantity" numeric(19,6));
CREATE TABLE IF NOT EXISTS "@CT_SR_OSMD" ("Code" varchar(50) PRIMARY KEY, "Name" varchar(100), "U_SN" varchar(100), "U_ItemCode" varchar(50), "U_DistNumber" varchar(100),
    "U_LStatus" integer, "U_WhsCode" varchar(8), "U_BinCode" varchar(228), "U_SSCC" varchar(50));
-- Its transactions (a posted document's serials, U_ObjType/U_DocEntry the document), as its Service Layer resource SerializationTransactions keeps them.
CREATE TABLE IF NOT EXISTS "@CT_SR_OSTR" ("DocEntry" serial PRIMARY KEY, "U_DocEntry" integer, "U_ObjType" varchar(20), "U_UserSign" integer);
CREATE TABLE IF NOT EXISTS "@CT_SR_STR1" ("DocEntry" integer, "LineId" integer, "U_LineNum" integer, "U_ItemCode" varchar(50), "U_WhsCode" varchar(8), "U_SN" varchar(100),
    PRIMARY KEY ("DocEntry", "LineId"));
-- it
-- Rows selected for a bin-to-bin move of storage units (U_CT_WMS_Selected 'S'): item ("Object"), unit (U_CT_WMS_AbsEntry), batch/serial, quantity, bins.
CREATE TABLE IF NOT EXISTS "@CT_WMS_OWSP" ("Code" varchar(50) PRIMARY KEY, "Name" varchar(100), "Object" varchar(50), "U_CT_WMS_AbsEntry" integer,
    "U_CT_WMS_BatchNumber" varchar(36), "U_CT_WMS_SystemSerialNumber" integer, "U_CT_WMS_Qty" numeric(19,6), "U_CT_WMS_DecimalPlaces" integer,
    "U_CT_WMS_FromBinAbsEntry" integer, "U_CT_WMS_WhsCode" varchar(8), "U_CT_WMS_BinAbsEntry" integer, "U_CT_WMS_UomCode" varchar(20),
    "U_CT_WMS_Selected" varchar(1), "U_CT_WMS_ToBinAbsEntry" integer);
-- addon
-- The add-on's web API configuration that the process manager's query reads (ValuesController).
CREATE TABLE IF NOT EXISTS "@CT_NG_CONFIG" ("Code" varchar(50) PRIMARY KEY, "Name" varchar(100));
-- xfer
-- The lines of a production order (CT_WMS_RequestFromMorSAP) or of the add-on's manufacturing order (CT_WMS_RequestFromMorPF) that no
-- transfer-request line was made for yet, to request to their warehouse (WhsCode); called as CALL "..."(DocEntry), they give rows, so
-- PostgreSQL has them as set-returning functions.
CREATE OR REPLACE FUNCTION "CT_WMS_RequestFromMorSAP"(integer) RETURNS TABLE ("ItemCode" varchar, "ItemName" varchar, "Quantity" numeric,
    "WhsCode" varchar, "MorLineNum" integer, "UoM" varchar, "WMSLineNum" integer) LANGUAGE sql AS $$
    SELECT L."ItemCode", I."ItemName", L."PlannedQty", L."wareHouse", L."LineNum", I."InvntryUom", L."LineNum"
    FROM "WOR1" L JOIN "OITM" I ON I."ItemCode" = L."ItemCode"
    WHERE L."DocEntry" = $1 AND NOT EXISTS (SELECT 1 FROM "WTQ1" R WHERE R."U_DocEntry" = $1 AND R."U_LineNum" = L."LineNum")
    ORDER BY L."LineNum" $$;
CREATE OR REPLACE FUNCTION "CT_WMS_RequestFromMorPF"(integer) RETURNS TABLE ("ItemCode" varchar, "ItemName" varchar, "Quantity" numeric,
    "WhsCode" varchar, "MorLineNum" integer, "UoM" varchar, "WMSLineNum" integer) LANGUAGE sql AS $$
    SELECT L."U_ItemCode", I."ItemName", L."U_PlannedQty", L."U_WhsCode", L."U_LineNum", I."InvntryUom", L."U_LineNum"
    FROM "@CT_PF_MOR1" L JOIN "OITM" I ON I."ItemCode" = L."U_ItemCode"
    WHERE L."DocEntry" = $1 AND NOT EXISTS (SELECT 1 FROM "WTQ1" R WHERE R."U_DocEntry" = $1 AND R."U_LineNum" = L."U_LineNum")
    ORDER BY L."U_LineNum" $$;
-- The batch and serial number generators (004's CylaLiaGenerator, called as CALL "..." without arguments; its number is the one value
-- the call gives, so PostgreSQL has them as procedures with one INOUT parameter): each call gives the next number of its own sequence.
CREATE SEQUENCE IF NOT EXISTS "CT_WMS_BatchNumber";
CREATE SEQUENCE IF NOT EXISTS "CT_WMS_SerialNumber";
CREATE OR REPLACE PROCEDURE "CT_WMS_BatchGenerator"(INOUT "BatchNumber" text DEFAULT NULL) LANGUAGE sql AS $$
    SELECT nextval('"CT_WMS_BatchNumber"')::text $$;
CREATE OR REPLACE PROCEDURE "CT_WMS_SerialGenerator"(INOUT "SerialNumber" text DEFAULT NULL) LANGUAGE sql AS $$
    SELECT nextval('"CT_WMS_SerialNumber"')::text $$;
-- The serials of the storage units' SSCCs (SSCCTools.GenerateSSCC): each call takes the next one, moved on past the highest stored.
CREATE SEQUENCE IF NOT EXISTS "CT_WMS_SSCCSerial";
