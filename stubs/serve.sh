#!/usr/bin/env bash
# Stand-in for the mods' update server, which cannot be had here. Zips each sample folder in
# stubs/packages/, writes manifest.txt (id|version|file|sha256|size) for the files it serves and
# serves them on 127.0.0.1 with python3's http.server.
# Usage: stubs/serve.sh PORT [LOADER_VERSION REPLAYS_VERSION BALANCE_VERSION [MANAGER_EXE MANAGER_VERSION]]
set -eu
here=$(cd "$(dirname "$0")" && pwd)
out=$(mktemp -d)
entry() { echo "$1|$2|$(basename "$3")|$(sha256sum "$3" | cut -d' ' -f1)|$(stat -c%s "$3")" >> "$out/manifest.txt"; }
i=2
for id in loader replays balance; do
    version=${!i:-1.0.0}
    zip="$out/$id-$version.zip"
    (cd "$here/packages/$id" && python3 -m zipfile -c "$zip" *)
    entry "$id" "$version" "$zip"
    i=$((i + 1))
done
if [ $# -ge 6 ]; then
    cp "$5" "$out/Dow4ModManager-$6.exe"
    entry manager "$6" "$out/Dow4ModManager-$6.exe"
fi
cat "$out/manifest.txt"
exec python3 -m http.server "$1" --bind 127.0.0.1 --directory "$out"
