#!/usr/bin/env bash
# Builds MsiCleanup and runs it under mono on folders of real .msi files made by msibuild.
set -u
cd "$(dirname "$0")/.." && dotnet build -nologo -v q || exit 1
dir=$(mktemp -d) && trap 'rm -rf "$dir"' EXIT
passed=0 failed=0
check() { if [ $? -eq 0 ]; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL: $1"; fi; }
folder() { rm -rf "$dir/win" && mkdir -p "$dir/win/Installer"; }
msi() { # msi NAME MANUFACTURER, with no Manufacturer row when it is empty
  printf 'Property\tValue\ns72\tl0\nProperty\tProperty\n%bProductLanguage\t1033\n' "${2:+Manufacturer\t$2\n}" >"$dir/Property.idt"
  msibuild "$dir/win/Installer/$1.msi" -i "$dir/Property.idt"
}
run() { MONO_IOMAP=all windir="$dir/win" temp="$dir" mono bin/Debug/net48/MsiCleanup.exe "$@"; }
listed() { # listed TEXT: TEXT is the listing and deletion of a.msi alone
  f=${1%%$'\n'*} && f=${f#Msi 0: } && [[ $f == */a.msi ]] && [ "$1" = "Msi 0: $f"$'\n'"$f deleted." ]
}

folder && msi a "Matrox Imaging" && msi b "matrox imaging" && msi c ""
out=$(run)
listed "$out" && [ "$(ls "$dir/win/Installer" | tr '\n' ' ')" = "b.msi c.msi " ]
check "cleanup deletes and lists the matching package alone"

folder && msi a "Matrox Imaging" && msi c "Other"
out=$(run /SILENT 2>&1)
[ -z "$out" ] && listed "$(cat "$dir/MsiCleanup.log")" && [ "$(ls "$dir/win/Installer")" = c.msi ]
check "silent writes the listing to the log alone"

folder && msi a "Matrox Imaging" && msi b "Matrox Imaging"
run >/dev/null && [ -z "$(ls "$dir/win/Installer")" ]
check "a folder of matching packages alone is emptied"

echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
