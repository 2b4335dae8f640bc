#!/bin/bash
# Gives one test a fresh start: the test database copied anew from the one test.sh loaded, the
# shop stand-in started anew (empty), the FTP root and the saved pictures emptied.
. "$(dirname "$0")/../stubs/standins.sh"
PGPORT=${PGPORT:-5432}
copy_database valvirel_template valvirel_test
stop_started shop-8086
while port_open 8086; do sleep 0.1; done
start_shop 8086 "$RUN/ftp-2122/wp-content/uploads"
rm -rf "$RUN/ftp-2122/wp-content/uploads/"* "$ROOT/tests/Woocommerce_Valvirel_Integration.Tests/bin/Debug/net48/ValvirelWebImage"
