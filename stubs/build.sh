#!/usr/bin/env bash
# Builds the stand-ins of this folder into the folder given: the Windows session functions as
# libwtsapi32.so, libuserenv.so and libadvapi32.so, and the stand-in app as "app".
set -eu
here=$(dirname "$0")
gcc -shared -fPIC -o "$1/libwtsapi32.so" "$here/winsession.c" -lpthread
cp "$1/libwtsapi32.so" "$1/libuserenv.so"
cp "$1/libwtsapi32.so" "$1/libadvapi32.so"
gcc -o "$1/app" "$here/app.c"
