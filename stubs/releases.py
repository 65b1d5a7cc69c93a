#!/usr/bin/env python3
"""Stand-in for the release host that the Update page asks for the latest launcher release.

Serves on 127.0.0.1 the latest-release JSON (tag_name, html_url, assets) for the newest launcher
AppImage in FOLDER, the version taken from its file name (PokiNative-0.5.0-linux-x86_64.AppImage),
with a <name>.sha256 asset, the two files and a release page. The checksum is taken when the host
starts, as a published release's is. With no AppImage in FOLDER the latest release is 404.

Usage: python3 stubs/releases.py PORT FOLDER
Then start the launcher with VALTEREN_RELEASES_URL=http://127.0.0.1:PORT/releases/latest
"""
import hashlib
import http.server
import json
import os
import re
import sys

port, folder = int(sys.argv[1]), sys.argv[2]
base = f"http://127.0.0.1:{port}"


def version(name):
    match = re.search(r"-(\d+(?:\.\d+)+)(-[^/]*)?\.AppImage$", name)
    return tuple(int(part) for part in match.group(1).split(".")) if match else None


images = [name for name in os.listdir(folder) if version(name)]
routes = {}
release = None
if images:
    name = max(images, key=version)
    tag = "v" + ".".join(map(str, version(name)))
    path = os.path.join(folder, name)
    with open(path, "rb") as image:
        checksum = f"{hashlib.sha256(image.read()).hexdigest()}  {name}\n".encode()
    download = f"/download/{tag}/{name}"
    release = {
        "tag_name": tag,
        "html_url": f"{base}/releases/tag/{tag}",
        "assets": [{"name": name, "browser_download_url": base + download},
                   {"name": name + ".sha256", "browser_download_url": base + download + ".sha256"}],
    }
    routes = {
        "/releases/latest": lambda: ("application/json", json.dumps(release).encode()),
        f"/releases/tag/{tag}": lambda: ("text/html", f"<h1>Launcher {tag}</h1><p>{name}</p>".encode()),
        download: lambda: ("application/octet-stream", open(path, "rb").read()),
        download + ".sha256": lambda: ("text/plain", checksum),
    }


class Host(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path not in routes:
            self.send_error(404)
            return
        kind, body = routes[self.path]()
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


server = http.server.ThreadingHTTPServer(("127.0.0.1", port), Host)
print(f"Serving {release['tag_name'] if release else 'no release'} on {base}", flush=True)
server.serve_forever()
