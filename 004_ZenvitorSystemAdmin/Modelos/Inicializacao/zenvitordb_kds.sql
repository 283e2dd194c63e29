-- KDS model (zenvitordb_kds.mdb): KdsService copies it beside the company database and stores
-- the catalog ID of the company in KDS_CONFIG.
CREATE TABLE KDS_CONFIG (ID INTEGER PRIMARY KEY AUTOINCREMENT, CompanyID LONG);
