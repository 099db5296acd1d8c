#!/usr/bin/env bash
# Builds and runs every test on a clean checkout: installs what is missing (Debian packages, the
# stubs' npm packages), starts MariaDB and PostgreSQL, creates the test databases, then dotnet test.
set -euo pipefail
cd "$(dirname "$0")/.."

pkgs="mariadb-server mariadb-client postgresql postgresql-client unixodbc odbc-postgresql openssl xvfb xauth chromium"
missing=$(for p in $pkgs; do dpkg -s "$p" >/dev/null 2>&1 || echo "$p"; done)
if [ -n "$missing" ]; then
  apt-get update -q
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q $missing
fi

mysqladmin ping >/dev/null 2>&1 || service mariadb start
pg_isready -q -h 127.0.0.1 || service postgresql start
for i in $(seq 30); do pg_isready -q -h 127.0.0.1 && break; sleep 1; done

mysql <<'SQL'
CREATE DATABASE IF NOT EXISTS alvovia_test;
CREATE USER IF NOT EXISTS 'alvovia'@'%' IDENTIFIED BY 'alvovia';
CREATE USER IF NOT EXISTS 'alvovia_ro'@'%' IDENTIFIED BY 'alvovia';
GRANT ALL PRIVILEGES ON alvovia_test.* TO 'alvovia'@'%';
GRANT SELECT ON alvovia_test.* TO 'alvovia_ro'@'%';
FLUSH PRIVILEGES;
SQL
su postgres -c psql <<'SQL'
DO $$ BEGIN
  IF NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'alvovia') THEN CREATE ROLE alvovia LOGIN PASSWORD 'alvovia'; END IF;
END $$;
SELECT 'CREATE DATABASE alvovia_test OWNER alvovia' WHERE NOT EXISTS (SELECT FROM pg_database WHERE datname = 'alvovia_test')\gexec
SQL

(cd stubs && { [ -d node_modules ] || npm ci --no-audit --no-fund; })

dotnet test tests/AlvoVia.Tests/AlvoVia.Tests.csproj "$@"
