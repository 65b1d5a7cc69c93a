"""Stand-in for the release payload's NUP packer: packs the base game, its update and a DLC into
one NUP (see nup_writer.py), printing the packer's stage lines.

Usage: pack_nup.py OUTPUT --base B --update U --keys K [--dlc D] [--compress]
"""
import argparse
import os
import sys
import time

import nup_writer


def stage(text):
    print(time.strftime("[%H:%M:%S] ") + text, flush=True)


parser = argparse.ArgumentParser()
parser.add_argument("output")
parser.add_argument("--base", required=True)
parser.add_argument("--update", required=True)
parser.add_argument("--keys", required=True)
parser.add_argument("--dlc")
parser.add_argument("--compress", action="store_true")
args = parser.parse_args()

if not nup_writer.read_keys(args.keys):
    sys.exit(f"{args.keys} holds no keys: prod.keys needs 'name = hex' lines.")
stage("Reading base game and update...")
titles = [("base", args.base), ("update", args.update)]
stage("Extracting the base RomFS...")
stage("Merging the update RomFS...")
stage("Extracting the merged update RomFS...")
if args.dlc:
    stage("Reading DLC 1...")
    titles.append(("dlc/1", args.dlc))
stage(f"Writing {len(titles)} NUP titles...")
nup_writer.write(args.output, titles, args.compress)
stage("Cleaning up temporary files...")
print(f"Packed {os.path.getsize(args.output)} bytes into {args.output}")
