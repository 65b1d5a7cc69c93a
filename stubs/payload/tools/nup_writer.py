"""Stand-in for the release payload's NUP writer: a NUP here is a ZIP archive holding nup.json and
one entry per title (base, update, dlc/<n>). Also reads prod.keys for the stand-in tools."""
import json
import re
import zipfile

MANIFEST = "nup.json"
FORMAT = "stand-in NUP 1"


def read_keys(path):
    """The keys of a prod.keys file of 'name = hex' lines, or None when a line is not one."""
    keys = {}
    with open(path, encoding="utf-8", errors="replace") as lines:
        for line in lines:
            line = line.strip()
            if not line or line.startswith(("#", ";")):
                continue
            match = re.fullmatch(r"(\w+)\s*=\s*([0-9A-Fa-f]+)", line)
            if not match:
                return None
            keys[match.group(1)] = match.group(2)
    return keys


def write(output, titles, compress):
    """titles: (name, file) pairs, written in that order."""
    method = zipfile.ZIP_DEFLATED if compress else zipfile.ZIP_STORED
    with zipfile.ZipFile(output, "w", method) as archive:
        archive.writestr(MANIFEST, json.dumps({"format": FORMAT, "titles": [name for name, _ in titles]}))
        for name, path in titles:
            archive.write(path, name)


def titles(path):
    """The title names of a NUP that write() made, or None for any other file."""
    try:
        with zipfile.ZipFile(path) as archive:
            manifest = json.loads(archive.read(MANIFEST))
    except (OSError, KeyError, ValueError, zipfile.BadZipFile):
        return None
    return manifest["titles"] if manifest.get("format") == FORMAT else None
