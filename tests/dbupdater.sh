#!/usr/bin/env bash
# DbUpdater headless jobs on a company database narrower than the shipped model:
# --apply widens the text column on a replica, keeps the row and the index, and leaves a verified
# backup; a --report path that is not .json is refused before the database is opened.
set -euo pipefail
exe="$(cd "$(dirname "$0")/.." && pwd)/003_Zenvitor/bin/Release/net48/Zenvitor.DbUpdater.exe"
dir="$(mktemp -d)"; trap 'rm -rf "$dir"' EXIT; cd "$dir"
sqlite3 empresa.mdb "CREATE TABLE FACTURAS (ID LONG PRIMARY KEY, TIPO_ID LONG, NUMERO LONG, [DATA] DATETIME, HORA DATETIME, CLIENTE_ID LONG, TOTAL CURRENCY, OBS TEXT(50)); CREATE INDEX IX_OBS ON FACTURAS (OBS); INSERT INTO FACTURAS VALUES (7,1,1,'2026-01-01 00:00:00','2026-01-01 10:00:00',1,10.5,'abc');"
before="$(sha256sum empresa.mdb)"
if xvfb-run -a mono "$exe" --apply --database empresa.mdb --report out.txt; then echo "non-json report accepted"; exit 1; fi
[ "$before" = "$(sha256sum empresa.mdb)" ] || { echo "database changed by a refused run"; exit 1; }
xvfb-run -a mono "$exe" --apply --database empresa.mdb --report apply.json
grep -q '"Status":"Atualizada' apply.json || { cat apply.json; exit 1; }
sqlite3 empresa.mdb .schema | grep -q 'OBS TEXT(255)' || { echo "OBS not widened"; exit 1; }
[ "$(sqlite3 empresa.mdb 'SELECT OBS FROM FACTURAS WHERE ID=7')" = abc ] || { echo "row lost"; exit 1; }
sqlite3 empresa.mdb .schema | grep -q 'INDEX \[IX_OBS\]' || { echo "index lost"; exit 1; }
backup="$(ls Backups_DbUpdater/empresa_*_????????.mdb)"
sqlite3 "$backup" .schema | grep -q 'OBS TEXT(50)' || { echo "backup is not the original"; exit 1; }
echo "DbUpdater apply: OK"
