#!/usr/bin/env bash
# Builds the native stand-ins into stubs/bin: the Windows host's kernel32/setupapi (libwinhost.so),
# vssadmin, and NetworkDLL (libnetworkdll.so).
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p bin
gcc -O2 -shared -fPIC -o bin/libwinhost.so winhost/winhost.c
gcc -O2 -DVSSADMIN -o bin/vssadmin winhost/winhost.c
if [ -f networkdll/networkdll.c ]; then gcc -O2 -shared -fPIC -o bin/libnetworkdll.so networkdll/networkdll.c; fi
