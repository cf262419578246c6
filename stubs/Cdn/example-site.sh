#!/usr/bin/env bash
# Builds an example site for the stand-in CDN (run `dotnet build` first): a few game files, with
# stubs/Wow as Wow.exe, both game manifests, an add-on catalogue with one add-on, and, when an exe
# and its version are given, a Lite update; all signed with the stand-in's keys.
# Usage: bash stubs/Cdn/example-site.sh SITE [LITE_EXE VERSION]
set -euo pipefail
site=$(mkdir -p "$1" && cd "$1" && pwd)
here=$(cd "$(dirname "$0")/../.." && pwd)
sign() { mono "$here/stubs/Cdn/bin/Debug/net48/Cdn.exe" sign "$@"; }
files=$site/downloads.example
mkdir -p "$files/Data/ruRU" "$files/Data/enGB" "$files/addons" "$files/lite" "$site/launcher.braberex.ru" "$site/launcher.example/addons" "$site/launcher.example/lite" "$site/work/Example-1.0/ExampleAddon"
cp "$here/stubs/Wow/bin/Debug/net48/Wow.exe" "$files/Wow.exe"
english="Data/enGB/locale-enGB.MPQ Data/enGB/patch-enGB-3.MPQ Data/enGB/patch-enGB-A.mpq Data/enGB/patch-enGB-B.mpq Data/enGB/patch-enGB-E.mpq Data/enGB/patch-enGB-G.mpq"
shared="Wow.exe Data/patch-C.mpq Data/patch-D.mpq Data/patch-F.mpq Data/patch-Z.mpq"
for file in $english $shared Data/ruRU/locale-ruRU.MPQ; do [ "$file" = Wow.exe ] || echo "example $file" > "$files/$file"; done
size() { stat -c %s "$1"; }
hash() { sha256sum "$1" | cut -d' ' -f1; }
manifest() {
    local name=$1 list="" file
    shift
    for file in "$@"; do list="$list${list:+, }{\"path\": \"$file\", \"size\": $(size "$files/$file"), \"sha256\": \"$(hash "$files/$file")\"}"; done
    echo "{\"version\": \"3.3.5a-example\", \"files\": [$list], \"retired\": [\"Data/ruRU/patch-ruRU-C.mpq\"]}" > "$site/work/$name"
    sign manifest "$site/work/$name" "$site/launcher.braberex.ru/$name"
}
manifest manifest-shared.json $shared Data/ruRU/locale-ruRU.MPQ
manifest manifest-shared-enGB.json $shared $english
echo "## Title: Example add-on" > "$site/work/Example-1.0/ExampleAddon/ExampleAddon.toc"
echo 'print("Example add-on")' > "$site/work/Example-1.0/ExampleAddon/ExampleAddon.lua"
rm -f "$files/addons/example.zip"
(cd "$site/work" && python3 -m zipfile -c "$files/addons/example.zip" Example-1.0)
zip=$files/addons/example.zip
echo "{\"addons\": [{\"id\": \"example\", \"title\": \"Example add-on\", \"version\": \"1.0\", \"revision\": 1, \"sha256\": \"$(hash "$zip")\", \"url\": \"https://downloads.example/addons/example.zip\", \"folders\": [\"ExampleAddon\"], \"removeFolders\": []}]}" > "$site/work/catalog.json"
sign addons "$site/work/catalog.json" "$site/launcher.example/addons/catalog.json"
if [ $# -ge 3 ]; then
    cp "$2" "$files/lite/BrabeRexLite.exe"
    echo "{\"version\": \"$3\", \"url\": \"https://downloads.example/lite/BrabeRexLite.exe\", \"size\": $(size "$2"), \"sha256\": \"$(hash "$2")\"}" > "$site/work/update.json"
    sign manifest "$site/work/update.json" "$site/launcher.example/lite/update.json"
fi
