#!/usr/bin/env bash
# Builds ResMagik, runs each job under mono on input made here, and checks what it prints and writes.
set -u
root=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$root/src/ResMagik/ResMagik.csproj" -nologo -v q >/dev/null || { echo "build failed"; echo "0 passed, 1 failed"; exit 1; }
exe="$root/src/ResMagik/bin/Debug/net48/ResMagik.exe"
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
cd "$work"
resmagik () { mono "$exe" "$@" </dev/null 2>&1; }
pass=0 fail=0
# Counts the result of the test just before it
ok () {
	if [ $? -eq 0 ]; then pass=$((pass + 1)); else fail=$((fail + 1)); echo "FAIL: $1"; fi
}
T=$'\t'

mkdir -p in/sub
printf 'hello world\n' > in/a.txt
printf 'deep\n' > in/sub/c.dat
echo iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8DwHwAFBQIAX8jx0gAAAABJRU5ErkJggg== | base64 -d > in/logo.png
echo AAABAAEAAQEAAAEAIAAwAAAAFgAAACgAAAABAAAAAgAAAAEAIAAAAAAACAAAAAAAAAAAAAAAAAAAAAAAAAAAAP//AAAAAA== | base64 -d > in/app.ico
printf '; a remark\ngreeting=Hello there\na.txt\n*.png\napp.ico\n-s sub\n' > in/list.txt

# Help: no arguments, -h, an unknown letter, -c with one file name
for args in "" "-h" "-z" "-c in/list.txt"; do
	out=$(resmagik $args)
	[[ $out == *"ResMagik 1.0"*"-c$T"*"-d$T"*"-e$T"*"-h$T"*"-i$T"*"-l$T"*"-v$T"*"-w$T"*"-x$T"*"-n$T"*"-p$T"*"-r$T"*"-s$T"* ]]; ok "help for '$args'"
done

# Compile, run from outside the list's folder
out=$(resmagik -cv in/list.txt out.resources)
[[ $out == *"added:${T}5"*"Errors:$T${T}0"* ]]; ok "compile counts"
[[ $out == *"greeting, System.String"* && $out == *"a.txt, System.Byte[]"* && $out == *"c.dat, System.Byte[]"* ]]; ok "compile strings and files"
[[ $out == *"logo.png, System.Drawing.Bitmap"* && $out == *"app.ico, System.Drawing.Icon"* ]]; ok "compile images and icons"
printf -- '  -s sub\n' > in/indent.txt
[[ $(resmagik -c in/indent.txt indent.resources) == *"added:${T}1"*"Errors:$T${T}0"* ]]; ok "an indented option line"

# Decompile into a missing folder
out=$(resmagik -d out.resources dec)
[[ $out == *"Warning: the folder 'dec' does not exist"*"extracted:${T}5"* ]]; ok "decompile counts"
cmp -s dec/a.txt in/a.txt && cmp -s dec/c.dat in/sub/c.dat && [[ $(ls dec | wc -l) == 5 ]]; ok "decompile writes files in the folder"
[[ $(cat dec/strings.txt) == "greeting=Hello there" ]]; ok "decompile writes strings"
[[ $(od -An -N4 -tx1 dec/logo.png) == " 89 50 4e 47" && $(od -An -N4 -tx1 dec/app.ico) == " 00 00 01 00" ]]; ok "decompile writes a PNG and an ICO"
resmagik -d out.resources dec >/dev/null
[[ $(cat "dec/strings(1).txt") == "greeting=Hello there" ]]; ok "a second decompile numbers the string table"

# Disclaimer and licence
[[ $(resmagik -i) == *"WITHOUT ANY WARRANTY"* ]]; ok "disclaimer"
[[ $(resmagik -l) == *"GNU General Public License"*"see the places named above."* ]]; ok "licence pages to its end"

# Compile errors: named by line and counted; -e silences them
printf -- '-q a.txt\n=noid\nid=1\nid=2\nmissing.bin\n-n\n- a.txt\n-n \nno dir/*.dll\n' > bad.txt
out=$(resmagik -c bad.txt bad.resources)
[[ $out == *"1 Error: unknown line option"*"2 Error: a string with an empty id"*"4 Error: the resource 'id'"*"5 Error: '"*"missing.bin'"* ]]; ok "compile errors in lines"
[[ $out == *"6 Error: line options with no space"*"7 Error: '-' with no"*"8 Error: line options with no name"*"9 Error: the folder"*"Errors:$T${T}8"* ]]; ok "compile errors in line options"
out=$(resmagik -ce bad.txt bad.resources)
[[ $out != *"Error:"* && $out == *"Errors:$T${T}8"* ]]; ok "-e silences errors"
[[ $(resmagik -c none.txt x.resources) == *"list file 'none.txt' does not exist"* ]]; ok "missing list file"

# -r takes the current folder first, -x adds the extension, ? stands for a space
printf 'current\n' > a.txt
printf -- '-r a.txt\n' > 'r list.txt'
resmagik -cx r?list.txt r >/dev/null
resmagik -dw r.resources rdec >/dev/null
[[ $(cat rdec/a.txt) == current ]]; ok "-r, -x and ?"

# Decompile warnings, silenced by -w; a missing resource file
cp out.resources out.bin
[[ $(resmagik -d out.bin dec2) == *"does not end in .resources"*"does not exist; it is created"* ]]; ok "decompile warnings"
out=$(resmagik -dw out.bin dec3)
[[ $out != *"Warning"* && -f dec3/a.txt ]]; ok "-w silences warnings"
[[ $(resmagik -d none.resources dec4) == *"resource file 'none.resources' does not exist"* ]]; ok "missing resource file"

echo "$pass passed, $fail failed"
[ "$fail" -eq 0 ]
