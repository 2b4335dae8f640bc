#!/bin/bash
# Starts whatever stand-in is not already running (they keep running, so their data stays between
# starts), then the program with the argument (updateallproducts, updatecategories, updateprices,
# updateproducts or none).
set -e
. "$(dirname "$0")/stubs/standins.sh"
install_missing
[ -f "$PROGRAM_DIR/Woocommerce_Valvirel_Integration.exe" ] || build
start_postgres
database_exists valvirel || load_database valvirel 8085
start_sql 1433 valvirel
start_shop 8085 "$RUN/ftp-2121/wp-content/uploads"
start_ftp 2121
start_display 77
cd "$PROGRAM_DIR"
MONO_IOMAP=all exec mono Woocommerce_Valvirel_Integration.exe "$@"
