#!/bin/bash
# Stand-in for SQL Server: starts MariaDB on 127.0.0.1:3306 when it isn't running, loads schema.sql into it
# and gives the service's user (plmovil) its rights. Data stays in $PLMOVIL_MARIADB (default /tmp/plmovil-mariadb).
set -e
cd "$(dirname "$0")"
datos=${PLMOVIL_MARIADB:-/tmp/plmovil-mariadb}
socket=$datos/mariadb.sock
if mariadb-admin --socket="$socket" ping >/dev/null 2>&1; then exit 0; fi
if [ ! -d "$datos/mysql" ]; then
    mkdir -p "$datos"
    mariadb-install-db --user=root --datadir="$datos" --auth-root-authentication-method=normal >"$datos/install.log" 2>&1
fi
mariadbd --user=root --datadir="$datos" --socket="$socket" --bind-address=127.0.0.1 --port=3306 \
    --lower-case-table-names=1 --pid-file="$datos/mariadb.pid" >"$datos/mariadb.log" 2>&1 &
for i in $(seq 60); do
    mariadb-admin --socket="$socket" ping >/dev/null 2>&1 && break
    sleep 1
done
mariadb --socket="$socket" -uroot < schema.sql
mariadb --socket="$socket" -uroot <<'SQL'
create user if not exists 'plmovil'@'localhost' identified by 'plmovil';
create user if not exists 'plmovil'@'127.0.0.1' identified by 'plmovil';
grant all on BODEGA.* to 'plmovil'@'localhost', 'plmovil'@'127.0.0.1';
grant all on EASYGESTIONEMPRESARIAL.* to 'plmovil'@'localhost', 'plmovil'@'127.0.0.1';
SQL
