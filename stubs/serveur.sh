#!/usr/bin/env bash
# Stand-in for the download server: publishes the game stand-in as release VERSION (the archive
# and the manifest version.json computed from it) in stubs/www, then serves that folder.
# Usage: stubs/serveur.sh VERSION [PORT]   (port 8080 by default, on 127.0.0.1 only)
set -euo pipefail
version=$1
port=${2:-8080}
here=$(cd "$(dirname "$0")" && pwd)
dotnet build "$here/jeu" -nologo -v q
www=$here/www
zip=PongRoyale-$version.zip
rm -rf "$www/Windows" && mkdir -p "$www/Windows"
cp -p "$here/jeu/bin/Debug/net48/PongRoyale.exe" "$www/Windows/"
(cd "$www" && rm -f "$zip" && python3 -m zipfile -c "$zip" Windows && rm -r Windows)
sha=$(sha256sum "$www/$zip" | cut -d ' ' -f 1)
size=$(stat -c %s "$www/$zip")
printf '{"version": "%s", "windows": {"url": "%s", "sha256": "%s", "size": %s}}\n' \
    "$version" "$zip" "$sha" "$size" > "$www/version.json"
cd "$www"
exec python3 -m http.server "$port" --bind 127.0.0.1
