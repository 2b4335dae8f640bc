#!/bin/bash
# Installs what is missing, builds the program, the stand-ins and the tests, starts the stand-ins
# on the test ports (SQL Server 14330, shop 8086, FTP 2122) and Xvfb, runs the tests, and stops
# what it started. Its last line is "N passed, N failed".
. "$(dirname "$0")/stubs/standins.sh"
install_missing || exit 1
build || exit 1
dotnet build -nologo -v q "$ROOT/tests/Woocommerce_Valvirel_Integration.Tests/Woocommerce_Valvirel_Integration.Tests.csproj" >>"$RUN/build.log" 2>&1 ||
    { cat "$RUN/build.log"; exit 1; }
pg_was_down=$(pg_lsclusters -h 2>/dev/null | grep -c down)
start_postgres
load_database valvirel_template 8086 || exit 1
copy_database valvirel_template valvirel_test
start_sql 14330 valvirel_test
start_ftp 2122
unset DISPLAY
start_display 78
export PGPORT MONO_IOMAP=all
cd "$ROOT/tests/Woocommerce_Valvirel_Integration.Tests/bin/Debug/net48"
mono Woocommerce_Valvirel_Integration.Tests.exe 2>"$RUN/tests-stderr.log" | tee "$RUN/tests.log" | grep -v '^[0-9]* passed, [0-9]* failed$'
rc=${PIPESTATUS[0]}
stop_started sql-14330 shop-8086 ftp-2122 xvfb-78
[ "$pg_was_down" = 1 ] && pg_ctlcluster $(pg_lsclusters -h | head -1 | awk '{print $1" "$2}') stop
tail -1 "$RUN/tests.log" | grep '^[0-9]* passed, [0-9]* failed$' || echo "0 passed, 1 failed"
exit $rc
