"""Stand-in for the release payload's build tool. Run in the installation folder, it checks the
user's files, lays out the game data as the launcher expects and installs the stand-in game
(runtime/game.py) as build/game/valteren. It speaks the build tool's line protocol:
STEP <title>, PERCENT <n>, LOG <text>, WRONG-INPUT <input> <reason> and a final DONE line.

Usage: setup_build.py --base B [--update U] [--keys K] [--dlc D] [--firmware F]
"""
import argparse
import json
import os
import shutil
import sys
import zipfile

import nup_writer


def say(line):
    print(line, flush=True)


def wrong(name, reason):
    say(f"WRONG-INPUT {name} {reason}")
    sys.exit(2)


def copy(source, target):
    os.makedirs(os.path.dirname(target), exist_ok=True)
    shutil.copyfile(source, target)
    say(f"LOG {os.path.basename(source)} -> {os.path.relpath(target)}")


parser = argparse.ArgumentParser()
for option in ("--base", "--update", "--keys", "--dlc", "--firmware"):
    parser.add_argument(option, required=option == "--base")
args = parser.parse_args()

say("STEP Checking your game files")
nup = args.base.lower().endswith(".nup")
if args.keys and not nup_writer.read_keys(args.keys):
    wrong("keys", "prod.keys holds no keys: it needs lines of the form 'name = hex'.")
nup_titles = nup_writer.titles(args.base) if nup else None
if nup and not nup_titles:
    wrong("game", "This .nup was not written by the NUP packer.")
firmware_zip = args.firmware and os.path.isfile(args.firmware)
if firmware_zip:
    with zipfile.ZipFile(args.firmware) as archive:
        if not any(name.lower().endswith(".nca") for name in archive.namelist()):
            wrong("firmware", "This .zip holds no system .nca files.")
say("PERCENT 10")

say("STEP Extracting the game data")
romfs = os.path.join("game", "romfs", "romfs.bin")
exefs = os.path.join("game", "extracted", "update", "exefs", "main")
if nup:
    with zipfile.ZipFile(args.base) as archive:
        for title in nup_titles:
            target = {"base": romfs, "update": exefs}.get(title) or os.path.join("game", title, "content.bin")
            os.makedirs(os.path.dirname(target), exist_ok=True)
            with archive.open(title) as packed, open(target, "wb") as unpacked:
                shutil.copyfileobj(packed, unpacked)
            say(f"LOG {title} -> {target}")
else:
    copy(args.base, romfs)
    copy(args.update, exefs)
say("PERCENT 40")

if args.dlc:
    say("STEP Adding the DLC")
    copy(args.dlc, os.path.join("game", "dlc", "1", "content.bin"))
if args.firmware:
    say("STEP Reading the firmware")
    firmware = os.path.join("game", "firmware")
    os.makedirs(firmware, exist_ok=True)
    if firmware_zip:
        with zipfile.ZipFile(args.firmware) as archive:
            archive.extractall(firmware, [n for n in archive.namelist() if n.lower().endswith(".nca")])
    else:
        shutil.copytree(args.firmware, firmware, dirs_exist_ok=True)
say("PERCENT 60")

say("STEP Building the native game")
edition = "scarlet" if "scarlet" in os.path.basename(args.base).lower() else "violet"
os.makedirs(os.path.join("build", "game"), exist_ok=True)
with open(os.path.join("build", "setup_info.json"), "w") as info:
    json.dump({"edition": edition}, info)
with open(os.path.join("build", "svhost_supported.txt"), "w") as svhost:
    svhost.write("1\n" if edition == "violet" else "0\n")
with open(os.path.join("runtime", "game.py")) as source:
    game = source.read().split("\n", 1)[1]
# The interpreter's full path in the first line keeps the process named valteren.
game_path = os.path.join("build", "game", "valteren")
with open(game_path, "w") as target:
    target.write(f"#!{sys.executable}\n{game}")
os.chmod(game_path, 0o755)
say(f"LOG {edition} edition installed as {game_path}")
say("PERCENT 100")
say("DONE game built")
