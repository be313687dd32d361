# Sourced by tools/test.sh and tools/run-api.sh: installs PostgreSQL when it is missing, starts a
# throw-away cluster in a temporary folder and the SQL Server stand-in (stubs/SqlServerStandIn),
# each on a free loopback port, and stops both when the calling script exits.
# Needs: ROOT (the checkout) and CONFIG (Debug or Release, with the stand-in already built).
# Sets: WORK, PGPORT, SQLPORT and SELLANOR_SQL_SERVER ("127.0.0.1,PORT"), which the tests read.

if ! ls /usr/lib/postgresql/*/bin/initdb >/dev/null 2>&1; then
  echo "Installing PostgreSQL (Debian's package)..."
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
fi
PGBIN=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)

free_port() { python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])'; }

WORK=$(mktemp -d /tmp/sellanor.XXXXXX)
chmod 755 "$WORK"
AS_PG=()
if [ "$(id -u)" = 0 ]; then chown postgres "$WORK"; AS_PG=(runuser -u postgres --); fi
PGPORT=$(free_port)
"${AS_PG[@]}" "$PGBIN/initdb" -D "$WORK/pg" -A trust -U postgres -E UTF8 --locale=C.UTF-8 >"$WORK/initdb.log" 2>&1
"${AS_PG[@]}" "$PGBIN/pg_ctl" -D "$WORK/pg" -o "-p $PGPORT -k $WORK -c listen_addresses=127.0.0.1" -l "$WORK/pg.log" -w start >/dev/null

STANDIN_PID=
stop_services() {
  [ -n "$STANDIN_PID" ] && kill "$STANDIN_PID" 2>/dev/null
  "${AS_PG[@]}" "$PGBIN/pg_ctl" -D "$WORK/pg" -m fast stop >/dev/null 2>&1
  rm -rf "$WORK"
}
trap stop_services EXIT

SQLPORT=$(free_port)
dotnet "$ROOT/stubs/SqlServerStandIn/bin/$CONFIG/net10.0/SqlServerStandIn.dll" --port "$SQLPORT" \
  --pg "Host=127.0.0.1;Port=$PGPORT;Username=postgres;Database=postgres" >"$WORK/standin.log" 2>&1 &
STANDIN_PID=$!
for _ in $(seq 1 100); do
  grep -q "listening on" "$WORK/standin.log" && break
  kill -0 "$STANDIN_PID" 2>/dev/null || { cat "$WORK/standin.log"; exit 1; }
  sleep 0.2
done
export SELLANOR_SQL_SERVER="127.0.0.1,$SQLPORT"
echo "PostgreSQL on 127.0.0.1:$PGPORT, SQL Server stand-in on $SELLANOR_SQL_SERVER"
