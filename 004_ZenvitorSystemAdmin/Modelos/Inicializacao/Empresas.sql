-- Company catalog model (Empresas.mdb): one row per company and the folder and name (without
-- extension) of its database, as the ERP reads them.
CREATE TABLE Empresas (ID LONG PRIMARY KEY, EMPRESA TEXT(150), NIF TEXT(30), BaseDadosCaminho TEXT(255), BaseDadosNome TEXT(150));
