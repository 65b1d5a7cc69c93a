#!/usr/bin/env python3
"""Stand-in for the AppImage's unpacked folder (APPDIR): writes <dir>/usr/lib/karpur/payload.zip
from stubs/payload, file modes kept, so the launcher finds its payload as it does in a release.

Usage: python3 stubs/appdir.py <dir>
"""
import os
import sys
import zipfile

source = os.path.join(os.path.dirname(os.path.abspath(__file__)), "payload")
target = os.path.join(sys.argv[1], "usr", "lib", "karpur")
os.makedirs(target, exist_ok=True)
with zipfile.ZipFile(os.path.join(target, "payload.zip"), "w", zipfile.ZIP_DEFLATED) as archive:
    for folder, folders, files in os.walk(source):
        folders[:] = [name for name in folders if name != "__pycache__"]
        for name in sorted(files):
            path = os.path.join(folder, name)
            archive.write(path, os.path.relpath(path, source))
print(os.path.abspath(sys.argv[1]))
