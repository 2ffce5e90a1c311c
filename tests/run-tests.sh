#!/usr/bin/env bash
# Builds and runs every test. Starts MariaDB (when it is not running) and the certificate authority's
# stand-in, loads db/schema.sql into the database dbo, and hands the tests the connection string, the
# authority's URL and its states file by environment variables, all on this machine.
set -euo pipefail
cd "$(dirname "$0")/.."

if ! mysqladmin ping --silent 2>/dev/null; then
    mkdir -p /run/mysqld
    chown mysql:mysql /run/mysqld
    (mysqld_safe --bind-address=127.0.0.1 >/dev/null 2>&1 &)
    for i in $(seq 60); do mysqladmin ping --silent 2>/dev/null && break; sleep 1; done
fi
mysql -e "CREATE DATABASE IF NOT EXISTS dbo;
          CREATE USER IF NOT EXISTS 'pki'@'127.0.0.1' IDENTIFIED BY 'pki';
          GRANT ALL ON dbo.* TO 'pki'@'127.0.0.1';"
mysql dbo < db/schema.sql

dotnet build stubs/EntidadCertificadora -o build/EntidadCertificadora -nologo -v q
work=$(mktemp -d)
port=${PKI_CA_PORT:-18089}
mono build/EntidadCertificadora/EntidadCertificadora.exe "$port" "$work/estados-ca.txt" &
ca=$!
trap 'kill $ca 2>/dev/null; rm -rf "$work"' EXIT

export XDG_CONFIG_HOME="$work/config"
export no_proxy=127.0.0.1,localhost
export PKI_TEST_DB="Provider=SQLOLEDB;Data Source=127.0.0.1;Initial Catalog=dbo;User ID=pki;Password=pki"
export PKI_TEST_CA_URL="http://127.0.0.1:$port/validar?serial="
export PKI_TEST_CA_FILE="$work/estados-ca.txt"
status=0
dotnet test tests "$@" | tee "$work/salida.txt" || status=$?
# The runner's summary as a plain closing line: "N passed, N failed".
sed -nE 's/.*Failed: +([0-9]+), Passed: +([0-9]+).*/tests: \2 passed, \1 failed/p' "$work/salida.txt" | tail -n 1
exit $status
