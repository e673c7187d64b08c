#!/usr/bin/env bash
# Builds UpdateExample as an installed v1.0.0 release folder and as a v1.1.0 release (zip, .sha256
# and feed JSON), serves the release with python3 -m http.server on 127.0.0.1, and runs v1.0.0:
# check, download and install, then the installed v1.1.0's start, which finishes the update.
# Usage: run-example.sh [work folder]   (default: a new temporary folder)
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
demo="${1:-$(mktemp -d)}"
mkdir -p "$demo" && demo="$(cd "$demo" && pwd)"
port="$(python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')"
echo "Work folder: $demo"

for version in 1.0.0 1.1.0; do
  dotnet build "$here/UpdateExample.csproj" -c Release -nologo -v q -p:Version=$version -o "$demo/build-$version" >/dev/null
done
mkdir -p "$demo/games" "$demo/server"
cp -r "$demo/build-1.0.0" "$demo/games/v1.0.0"

python3 - "$demo" "$port" <<'PY'
import hashlib, json, os, sys, zipfile
demo, port = sys.argv[1], sys.argv[2]
name = "UpdateExample-1.1.0.zip"
source, zip_path = os.path.join(demo, "build-1.1.0"), os.path.join(demo, "server", name)
with zipfile.ZipFile(zip_path, "w", zipfile.ZIP_DEFLATED) as z:
    for folder, _, files in os.walk(source):
        for f in files:
            path = os.path.join(folder, f)
            z.write(path, "UpdateExample-1.1.0/" + os.path.relpath(path, source))
data = open(zip_path, "rb").read()
sha = hashlib.sha256(data).hexdigest()
with open(zip_path + ".sha256", "w") as f:
    f.write(f"{sha}  {name}\n")
url = f"http://127.0.0.1:{port}/"
feed = [{"tag_name": "v1.1.0", "draft": False, "prerelease": False, "name": "UpdateExample 1.1.0",
         "body": "An example release.", "html_url": url,
         "assets": [{"name": name, "size": len(data), "browser_download_url": url + name, "digest": "sha256:" + sha},
                    {"name": name + ".sha256", "size": 67 + len(name), "browser_download_url": url + name + ".sha256", "digest": None}]}]
with open(os.path.join(demo, "server", "releases.json"), "w") as f:
    json.dump(feed, f, indent=2)
PY

python3 -m http.server "$port" --bind 127.0.0.1 --directory "$demo/server" >"$demo/server.log" 2>&1 &
server=$!
trap 'kill $server' EXIT
until python3 -c "import urllib.request; urllib.request.urlopen('http://127.0.0.1:$port/releases.json')" 2>/dev/null; do sleep 0.2; done

UPDATE_EXAMPLE_FEED="http://127.0.0.1:$port/releases.json" mono "$demo/games/v1.0.0/UpdateExample.exe"
echo "Release folders now:" "$demo"/games/v*
echo "The pointer file:" && cat "$demo/games/companion-current.json" && echo
