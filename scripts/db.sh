#!/usr/bin/env bash
# Starts MariaDB for a run in its own data folder (run/mysql), on 127.0.0.1:3307 in UTC, with
# the quatefen database loaded fresh from db/ and the user of the quatefendb connection string;
# or stops it.  Usage: scripts/db.sh start|stop
set -euo pipefail
cd "$(dirname "$0")/.."
root="$PWD/run/mysql"
case "${1:-}" in
  start)
    "$0" stop
    rm -rf "$root"; mkdir -p "$root"
    mariadb-install-db --no-defaults --user=root --datadir="$root/data" --auth-root-authentication-method=normal >"$root/install.log" 2>&1
    mysqld --no-defaults --user=root --datadir="$root/data" --socket="$root/mysqld.sock" --pid-file="$root/mysqld.pid" \
      --bind-address=127.0.0.1 --port=3307 --default-time-zone=+00:00 --sql-mode=STRICT_TRANS_TABLES,NO_ZERO_DATE \
      --log-error="$root/error.log" >"$root/stdout.log" 2>&1 &
    for _ in $(seq 60); do mysqladmin --no-defaults --socket="$root/mysqld.sock" -uroot ping >/dev/null 2>&1 && break; sleep 0.5; done
    mysql --no-defaults --socket="$root/mysqld.sock" -uroot < db/schema.sql
    mysql --no-defaults --socket="$root/mysqld.sock" -uroot < db/seed.sql
    mysql --no-defaults --socket="$root/mysqld.sock" -uroot -e "CREATE USER 'quatefen'@'127.0.0.1' IDENTIFIED BY 'quatefen'; GRANT ALL ON quatefen.* TO 'quatefen'@'127.0.0.1';"
    ;;
  stop)
    if [ -f "$root/mysqld.pid" ]; then
      kill "$(cat "$root/mysqld.pid")" 2>/dev/null || true
      for _ in $(seq 60); do [ -f "$root/mysqld.pid" ] || break; sleep 0.5; done
    fi
    ;;
  *) echo "usage: $0 start|stop" >&2; exit 2 ;;
esac
