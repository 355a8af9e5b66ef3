#!/usr/bin/env bash
# Creates the databases on the running MariaDB of scripts/hosts.sh: the consumers database with its
# seed rows, the tenant database tenant_demo with the tenant schema (db/tenant*.sql, when present),
# the database dbo that holds the functions the tenant SQL calls, and the user app/app on 127.0.0.1.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
sql() { mariadb --socket="$here/../.run/mariadb.sock" -uroot "$@"; }
sql <<'SQL'
CREATE DATABASE consumers;
CREATE DATABASE tenant_demo;
CREATE DATABASE dbo;
CREATE USER 'app'@'127.0.0.1' IDENTIFIED BY 'app';
CREATE USER 'app'@'localhost' IDENTIFIED BY 'app';
GRANT ALL PRIVILEGES ON *.* TO 'app'@'127.0.0.1';
GRANT ALL PRIVILEGES ON *.* TO 'app'@'localhost';
SQL
sql consumers < "$here/consumers.sql"
sql consumers < "$here/seed.sql"
sql dbo < "$here/dbo.sql"
for f in "$here"/tenant*.sql; do
  [ -f "$f" ] && sql tenant_demo < "$f"
done
true
