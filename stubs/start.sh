#!/usr/bin/env bash
# Starts OpenProgram2010 on this machine against the stand-ins: the Lornerix server stand-in
# (lornerix_server.py) serving FOLDER, and libshell32.so in place of Windows' shell32.dll.
#   bash stubs/start.sh FOLDER mfpopen://<serverId>/<key>/<n> [PORT]
# OPENWITH names the program that opens the downloaded file (default xdg-open).
set -eu
here=$(cd "$(dirname "$0")" && pwd)
folder=$1 link=$2 port=${3:-8765}
gcc -shared -fPIC -o "$here/libshell32.so" "$here/shell32.c"
exec 3< <(python3 "$here/lornerix_server.py" "$folder" "$port")
server=$!
trap 'kill $server' EXIT
read -r url <&3
# The setting IntegrationURL under HKEY_CURRENT_USER\Software\OpenProgram2010, as Mono keeps it
reg=~/.mono/registry/CurrentUser/software/openprogram2010
mkdir -p "$reg"
printf '<values>\n<value name="IntegrationURL"\ntype="string">%s</value>\n</values>\n' "$url" > "$reg/values.xml"
LD_LIBRARY_PATH="$here" mono "$here/../src/OpenProgram2010/bin/Debug/net48/OpenProgram2010.exe" open "$link"
