#!/bin/sh
# Sets up the stand-in for the alarm server's ODBC driver and database (see torleren_alarm_odbc.c):
# builds the driver over the SQLite ODBC driver and registers it as "Torleren Alarm Driver".
# Needs: apt-get install -y unixodbc unixodbc-dev libsqliteodbc sqlite3 gcc
set -e
here=$(cd "$(dirname "$0")" && pwd)
real=$(find /usr/lib -name libsqlite3odbc.so | head -1)
out="$here/bin"
mkdir -p "$out"
gcc -shared -fPIC -O2 -DREAL_DRIVER="\"$real\"" -I"$here" -o "$out/libtorlerenalarmodbc.so" "$here/torleren_alarm_odbc.c" -ldl -lodbcinst
ini=$(mktemp)
printf '[Torleren Alarm Driver]\nDescription=Stand-in for the alarm server ODBC driver (SQLite)\nDriver=%s\nDatabaseDirectory=%s\n' \
    "$out/libtorlerenalarmodbc.so" "${TORLEREN_ALARM_DB_DIR:-/var/lib/torleren-alarm}" > "$ini"
odbcinst -i -d -r < "$ini" >/dev/null || odbcinst -i -d -f "$ini"
rm -f "$ini"
