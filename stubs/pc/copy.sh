#!/bin/sh
# Copies the sample PC (a stand-in PC for the sandbox) to DEST/pc, the OpenXR-MotionCompensation installer
# stand-in to DEST/net, and writes the stand-in's SHA-256 and size as pins into DEST/pc/pc.json.
set -e
[ -n "$1" ] || { echo "usage: $0 DEST" >&2; exit 2; }
here=$(cd "$(dirname "$0")" && pwd)
setup="$here/../oxrmc-setup"
name=Install_OpenXR-MotionCompensation_0.3.10.0.exe
built="$setup/bin/Debug/net48/$name"
# The stand-in's bytes change with each build, hence the pins written here.
if [ ! -f "$built" ] || [ -n "$(find "$setup" -maxdepth 1 \( -name '*.cs' -o -name '*.csproj' \) -newer "$built")" ]; then
    flock /tmp/oxrmc-setup.lock dotnet build "$setup" >/dev/null
fi
mkdir -p "$1/pc" "$1/net"
cp -R "$here/." "$1/pc/"
rm -f "$1/pc/copy.sh" "$1/pc/README.md"
cp "$built" "$1/net/$name"
python3 - "$1/pc/pc.json" "$1/net/$name" <<'PY'
import hashlib, json, sys
pc, exe = sys.argv[1], sys.argv[2]
with open(pc) as f: d = json.load(f)
data = open(exe, 'rb').read()
d.setdefault("pins", {})
d["pins"]["oxrmc.sha256"] = hashlib.sha256(data).hexdigest()
d["pins"]["oxrmc.size"] = str(len(data))
with open(pc, 'w') as f: json.dump(d, f, indent=2)
PY
