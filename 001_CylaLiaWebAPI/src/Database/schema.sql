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
-- Barcode decoders (definition as the decoder editor saves it) and their assignments to users.
CREATE TABLE IF NOT EXISTS "@CT_WMS_OBDC" ("Code" varchar(50) PRIMARY KEY, "Name" varchar(100), "U_Definition" text);
CREATE TABLE IF NOT EXISTS "@CT_WMS_BDC1" ("Code" varchar(50) PRIMARY KEY, "Name" varchar(100), "U_DecoderCode" varchar(50), "U_UserCode" varchar(50));
-- The version of the WMS objects in this company (WMSConnection.IfCurrentDbWMSVer).
INSERT INTO "@CT_WMS_OCCT" ("Code", "Name", "U_Value") VALUES ('WMSDbVersion', 'WMSDbVersion', '1') ON CONFLICT ("Code") DO NOTHING;
