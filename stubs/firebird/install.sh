#!/usr/bin/env bash
# Puts the two Firebird client libraries that DatabaseTools loads into the given output folder.
# The names hold a backslash on purpose: DatabaseTools combines the output folder with the
# Windows relative paths, and on Linux Path.Combine keeps the backslash in the file name.
set -euo pipefail
out=$1
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$out"
# Firebird 3: Debian's client library, which opens local files through the embedded engine.
ln -sfn "/usr/lib/$(gcc -dumpmachine)/libfbclient.so.2" "$out/Firebird3_x64\\fbclient.dll"
# Firebird 2.5: the stand-in in this folder.
gcc -shared -fPIC -o "$out/Firebird2_x64\\fbembed.dll" "$here/fbembed.c"
