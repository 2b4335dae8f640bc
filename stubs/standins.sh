# Starts the stand-ins for the hosts that cannot run here: PostgreSQL behind the SQL Server
# stand-in, the shop stand-in, an FTP server (pyftpdlib) and, without a display, Xvfb.
# Sourced by start.sh and test.sh; run state lives in .run/.
ROOT="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
RUN="$ROOT/.run"
PROGRAM_DIR="$ROOT/src/Woocommerce_Valvirel_Integration/bin/Debug/net48"
mkdir -p "$RUN"

install_missing() {
    local need=()
    command -v mono >/dev/null || need+=(mono-complete)
    command -v Xvfb >/dev/null || need+=(xvfb)
    command -v pg_ctlcluster >/dev/null && ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1 || need+=(postgresql)
    /usr/bin/python3 -c "import pyftpdlib" 2>/dev/null || need+=(python3-pyftpdlib)
    if [ ${#need[@]} -gt 0 ]; then
        apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
    fi
}

build() {
    dotnet build -nologo -v q "$ROOT/stubs/SqlServer/SqlServer.csproj" -c Release >"$RUN/build.log" 2>&1 &&
    dotnet build -nologo -v q "$ROOT/stubs/WooCommerceServer/WooCommerceServer.csproj" -c Release >>"$RUN/build.log" 2>&1 &&
    dotnet build -nologo -v q "$ROOT/src/Woocommerce_Valvirel_Integration/Woocommerce_Valvirel_Integration.csproj" >>"$RUN/build.log" 2>&1 ||
    { cat "$RUN/build.log"; return 1; }
}

port_open() { (echo > "/dev/tcp/127.0.0.1/$1") 2>/dev/null; }

wait_port() {
    for _ in $(seq 1 100); do port_open "$1" && return 0; sleep 0.2; done
    echo "nothing answers on port $1" >&2; return 1
}

start_postgres() {
    local version
    version=$(ls /usr/lib/postgresql | sort -n | tail -1)
    pg_lsclusters -h | grep -q . || pg_createcluster "$version" main >/dev/null
    local cluster
    cluster=$(pg_lsclusters -h | head -1 | awk '{print $1" "$2}')
    pg_ctlcluster $cluster start >/dev/null 2>&1 || true
    PGPORT=$(pg_lsclusters -h | head -1 | awk '{print $3}')
    wait_port "$PGPORT"
    su postgres -c "psql -p $PGPORT -tAc \"select 1 from pg_roles where rolname = 'valvirel'\"" | grep -q 1 ||
        su postgres -c "psql -p $PGPORT -qc \"create role valvirel login superuser password 'valvirel'\""
}

pg_url() { echo "Host=127.0.0.1;Port=$PGPORT;Username=valvirel;Password=valvirel;Database=$1"; }

# load_database NAME SHOP_PORT: a new database from the stand-in's schema and sample data and the
# program's own script, its WOO_COMMERCE row pointing at the shop stand-in on SHOP_PORT.
load_database() {
    su postgres -c "psql -p $PGPORT -qc 'drop database if exists $1 with (force)' -c 'create database $1 owner valvirel'" &&
    dotnet "$ROOT/stubs/SqlServer/bin/Release/net10.0/SqlServer.dll" --pg "$(pg_url "$1")" --load \
        "$ROOT/stubs/SqlServer/Valvirel.sql" "$ROOT/src/Woocommerce_Valvirel_Integration/Database.sql" "$ROOT/stubs/SqlServer/SampleData.sql" &&
    PGPASSWORD=valvirel psql -h 127.0.0.1 -p "$PGPORT" -U valvirel -qc "update woo_commerce set url = replace(url, ':8085/', ':$2/')" "$1"
}

# copy_database FROM TO: TO made anew as a copy of FROM.
copy_database() {
    su postgres -c "psql -p $PGPORT -qc 'drop database if exists $2 with (force)' -c 'create database $2 template $1'"
}

database_exists() {
    su postgres -c "psql -p $PGPORT -tAc \"select 1 from pg_database where datname = '$1'\"" | grep -q 1
}

# start_sql PORT DATABASE, start_shop PORT UPLOADS, start_ftp PORT: each in the background, logging
# to .run/; the shop serves the pictures in UPLOADS, the FTP server's upload folder.
start_sql() {
    port_open "$1" && return 0
    nohup dotnet "$ROOT/stubs/SqlServer/bin/Release/net10.0/SqlServer.dll" --port "$1" --pg "$(pg_url "$2")" >"$RUN/sql-$1.log" 2>&1 &
    echo $! > "$RUN/sql-$1.pid"
    wait_port "$1"
}

start_shop() {
    port_open "$1" && return 0
    nohup dotnet "$ROOT/stubs/WooCommerceServer/bin/Release/net10.0/WooCommerceServer.dll" --urls "http://127.0.0.1:$1" \
        --key ck_valvirel --secret cs_valvirel --uploads "$2" >"$RUN/shop-$1.log" 2>&1 &
    echo $! > "$RUN/shop-$1.pid"
    wait_port "$1"
}

start_ftp() {
    port_open "$1" && return 0
    mkdir -p "$RUN/ftp-$1/wp-content/uploads"
    nohup /usr/bin/python3 -m pyftpdlib -i 127.0.0.1 -p "$1" -u valvirel -P valvirel -d "$RUN/ftp-$1" -w >"$RUN/ftp-$1.log" 2>&1 &
    echo $! > "$RUN/ftp-$1.pid"
    wait_port "$1"
}

# start_display N: Xvfb on display :N unless there is a display already.
start_display() {
    [ -n "$DISPLAY" ] && return 0
    export DISPLAY=:$1
    [ -e "/tmp/.X11-unix/X$1" ] || { nohup Xvfb ":$1" -screen 0 1280x800x24 >"$RUN/xvfb-$1.log" 2>&1 & echo $! > "$RUN/xvfb-$1.pid"; sleep 1; }
}

stop_started() {
    for f in "$@"; do [ -f "$RUN/$f.pid" ] && kill "$(cat "$RUN/$f.pid")" 2>/dev/null; rm -f "$RUN/$f.pid"; done
}
