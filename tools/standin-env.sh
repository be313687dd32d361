# Sourced by tools/test.sh and tools/run-api.sh: installs PostgreSQL when it is missing, starts a
# throw-away cluster in a temporary folder, the SQL Server stand-in (stubs/SqlServerStandIn) and
# the outside-service stand-ins (stubs/ServiceStandIns: licence server, AI chat, currency rates),
# each on a free loopback port, and stops them all when the calling script exits.
# Needs: ROOT (the checkout) and CONFIG (Debug or Release, with the stand-ins already built, in
# SELLANOR_ARTIFACTS when that is set).
# Sets: WORK, PGPORT, SQLPORT, SELLANOR_SQL_SERVER ("127.0.0.1,PORT") and SELLANOR_SERVICES_URL
# ("http://127.0.0.1:PORT"), which the tests read.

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
SERVICES_PID=
stop_services() {
  [ -n "$STANDIN_PID" ] && kill "$STANDIN_PID" 2>/dev/null
  [ -n "$SERVICES_PID" ] && kill "$SERVICES_PID" 2>/dev/null
  "${AS_PG[@]}" "$PGBIN/pg_ctl" -D "$WORK/pg" -m fast stop >/dev/null 2>&1
  rm -rf "$WORK"
}
trap stop_services EXIT

# bin_dir PROJECTDIR NAME: where the build put that project's output.
bin_dir() {
  if [ -n "${SELLANOR_ARTIFACTS:-}" ]; then echo "$SELLANOR_ARTIFACTS/bin/$2/${CONFIG,,}"
  else echo "$ROOT/$1/bin/$CONFIG/net10.0"; fi
}

# wait_listening PID LOG: waits until the process prints its "listening on" line.
wait_listening() {
  for _ in $(seq 1 150); do
    grep -q "listening on" "$2" && return 0
    kill -0 "$1" 2>/dev/null || { cat "$2"; exit 1; }
    sleep 0.2
  done
  echo "no 'listening on' line in $2"; cat "$2"; exit 1
}

SQLPORT=$(free_port)
dotnet "$(bin_dir stubs/SqlServerStandIn SqlServerStandIn)/SqlServerStandIn.dll" --port "$SQLPORT" \
  --pg "Host=127.0.0.1;Port=$PGPORT;Username=postgres;Database=postgres" >"$WORK/standin.log" 2>&1 &
STANDIN_PID=$!
SERVICES_URL="http://127.0.0.1:$(free_port)"
dotnet "$(bin_dir stubs/ServiceStandIns ServiceStandIns)/ServiceStandIns.dll" --urls "$SERVICES_URL" \
  >"$WORK/services.log" 2>&1 &
SERVICES_PID=$!
wait_listening "$STANDIN_PID" "$WORK/standin.log"
wait_listening "$SERVICES_PID" "$WORK/services.log"
export SELLANOR_SQL_SERVER="127.0.0.1,$SQLPORT"
export SELLANOR_SERVICES_URL="$SERVICES_URL"
echo "PostgreSQL on 127.0.0.1:$PGPORT, SQL Server stand-in on $SELLANOR_SQL_SERVER, service stand-ins on $SERVICES_URL"
