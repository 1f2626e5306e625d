-- The WMS's own tables in the company database (plainest form, PostgreSQL; names quoted as the project's SQL writes them).
-- Load after the ERP schema of stubs/SAPbobsCOM.

-- Custom configuration (003 writes it, the service reads it): one row per key.
CREATE TABLE IF NOT EXISTS "@CT_WMS_OCCT" (
    "Code"    varchar(100) PRIMARY KEY,
    "Name"    varchar(100),
    "U_Value" text
);
