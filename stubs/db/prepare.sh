#!/usr/bin/env bash
# Stand-in for the SQL Server database: installs PostgreSQL 15 when it is missing, starts it on 127.0.0.1 only,
# and (re)creates the database of the settings (stubs/CloudHost/cloud.settings.json) from scratch: the T-SQL
# compatibility script, the base ERP schema (stubs/db) and the project's own schema (002_GALROLIAHr/sql).
# Safe to run again: every run ends with the same empty database.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
root=$(cd "$here/../.." && pwd)
DB=clothing_erp
ROLE=erp
PASSWORD=erp
PORT=5432

if ! ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
fi
version=$(ls /usr/lib/postgresql | sort -n | tail -1)
if ! pg_lsclusters -h | awk '{print $1" "$2}' | grep -qx "$version main"; then
    pg_createcluster "$version" main >/dev/null
fi
mkdir -p "/etc/postgresql/$version/main/conf.d"
printf "listen_addresses = '127.0.0.1'\nport = %s\n" "$PORT" > "/etc/postgresql/$version/main/conf.d/clothing_erp.conf"
if ! pg_lsclusters -h | awk -v v="$version" '$1==v && $2=="main"' | grep -q online; then
    # lock files of a server that is down (e.g. left by a stopped machine) would stop the start
    rm -f "/var/run/postgresql/.s.PGSQL.$PORT" "/var/run/postgresql/.s.PGSQL.$PORT.lock"
    pg_ctlcluster "$version" main start
fi
for i in $(seq 1 30); do
    pg_isready -q -h 127.0.0.1 -p "$PORT" && break
    sleep 1
done

su postgres -c "psql -q -p $PORT -v ON_ERROR_STOP=1" >/dev/null <<SQL
SELECT pg_terminate_backend(pid) FROM pg_stat_activity WHERE datname = '$DB' AND pid <> pg_backend_pid();
DROP DATABASE IF EXISTS $DB;
DO \$\$BEGIN
    IF NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = '$ROLE') THEN
        CREATE ROLE $ROLE LOGIN PASSWORD '$PASSWORD';
    END IF;
END\$\$;
CREATE DATABASE $DB OWNER $ROLE ENCODING 'UTF8' TEMPLATE template0;
ALTER DATABASE $DB SET search_path = dbo, public;
SQL
# the casts of the compatibility script need the superuser
su postgres -c "psql -q -p $PORT -v ON_ERROR_STOP=1 -d $DB" < "$here/compat.sql" >/dev/null
su postgres -c "psql -q -p $PORT -v ON_ERROR_STOP=1 -d $DB -c 'ALTER SCHEMA dbo OWNER TO $ROLE; GRANT ALL ON ALL SEQUENCES IN SCHEMA dbo TO $ROLE;'" >/dev/null
for f in "$here/base_schema.sql" "$root/002_GALROLIAHr/sql/virtual_schema.sql"; do
    PGPASSWORD=$PASSWORD psql -q -h 127.0.0.1 -p "$PORT" -U "$ROLE" -d "$DB" -v ON_ERROR_STOP=1 -f "$f" >/dev/null
done
echo "database $DB ready on 127.0.0.1:$PORT"
