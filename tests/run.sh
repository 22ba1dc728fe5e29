#!/usr/bin/env bash
# Builds the solution and runs every test. The provider tests need PostgreSQL 15 (on the machine
# image) and MariaDB (Debian's package, installed here when missing): both are started on loopback
# under /tmp/lanlevan-test-db and named to the tests through LANLEVAN_TEST_POSTGRES / _MYSQL.
set -euo pipefail
cd "$(dirname "$0")/.."
run=/tmp/lanlevan-test-db
mkdir -p "$run" && chmod 755 "$run"

pgbin=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -1)
if ! "$pgbin/pg_isready" -q -h 127.0.0.1 -p 55432; then
  rm -rf "$run/pg" && mkdir -p "$run/pg" && chown postgres "$run/pg"
  su postgres -c "$pgbin/initdb -D $run/pg -A trust -U postgres" > /dev/null
  su postgres -c "$pgbin/pg_ctl -D $run/pg -l $run/pg/server.log -w -o '-p 55432 -k $run/pg -c listen_addresses=127.0.0.1' start" > /dev/null
fi
export LANLEVAN_TEST_POSTGRES="Host=127.0.0.1;Port=55432;Username=postgres"

if ! command -v mariadbd > /dev/null; then
  apt-get update -q > /dev/null && DEBIAN_FRONTEND=noninteractive apt-get install -y -q mariadb-server > /dev/null
fi
if ! mariadb-admin --protocol=tcp -h 127.0.0.1 -P 33306 -u root ping > /dev/null 2>&1; then
  rm -rf "$run/my" && mkdir -p "$run/my"
  mariadb-install-db --no-defaults --user=root --datadir="$run/my" --auth-root-authentication-method=normal > /dev/null
  (mariadbd --no-defaults --user=root --datadir="$run/my" --port=33306 --bind-address=127.0.0.1 \
    --socket="$run/my.sock" > "$run/my.log" 2>&1 &)
  for _ in $(seq 60); do
    mariadb-admin --protocol=tcp -h 127.0.0.1 -P 33306 -u root ping > /dev/null 2>&1 && break
    sleep 1
  done
fi
export LANLEVAN_TEST_MYSQL="Server=127.0.0.1;Port=33306;User=root;Password="

dotnet test LanleVan.sln
