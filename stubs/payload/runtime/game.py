#!/usr/bin/env python3
"""Stand-in for the native game that the release build compiles (build/game/valteren). It answers
the launcher's probes, checks the game data folders, keeps an account and a save in the profile,
and exits.

Usage: valteren --exefs DIR --romfs DIR --profile DIR | --probe-settings | --probe-vkdevice
"""
import os
import sys
import time

# The game's own value of each setting that the launcher's Settings page probes.
DEFAULTS = {
    "FPS_LIMIT": "60", "WINDOW_SIZE": "1280x800", "UPSCALER": "fsr", "VK_PRESENT": "mailbox",
    "PERF_OVERLAY": "off", "SHADOW_RES": "0", "AO": "0", "INDIRECT_LIGHT": "0", "POPULATION": "switch",
    "PEOPLE_SHOWN": "12", "RUN_AHEAD": "0", "FULLSCREEN": "0", "OPERATION_MODE": "docked", "REPLAY_ASYNC": "0",
}


def ini_values():
    values = {}
    path = os.path.join(os.path.dirname(os.path.realpath(__file__)), "valteren.ini")
    if os.path.exists(path):
        with open(path) as lines:
            for line in lines:
                line = line.strip()
                if "=" in line and line[0] not in "#;[":
                    key, value = line.split("=", 1)
                    values.setdefault(key.strip(), value.strip())
    return values


def main(argv):
    if "--probe-settings" in argv:
        ini = ini_values()
        for key, default in DEFAULTS.items():
            source, value = ("ini", ini[key.lower()]) if key.lower() in ini else ("default", default)
            print(f"TOTK_{key} {source} - - {value}")
        print("settings: ok")
        return 0
    if "--probe-vkdevice" in argv:
        print("vk: gpu 0: Stand-in Vulkan device (type 2)", file=sys.stderr)
        return 0
    options = dict(zip(argv[::2], argv[1::2]))
    for name in ("--exefs", "--romfs"):
        if not os.path.isdir(options.get(name, "")):
            print(f"valteren: the game data folder {name} {options.get(name)} was not found.", file=sys.stderr)
            return 1
    profile = options["--profile"]
    os.makedirs(profile, exist_ok=True)
    account = os.path.join(profile, "account.uid")
    if not os.path.exists(account):
        with open(account, "wb") as uid:
            uid.write(os.urandom(16))
    with open(account, "rb") as uid:
        save = os.path.join(profile, "save", uid.read(16)[::-1].hex())
    os.makedirs(save, exist_ok=True)
    with open(os.path.join(save, "main"), "a") as main_save:
        main_save.write(time.strftime("played %Y-%m-%d %H:%M:%S\n"))
    print("Game started from", options["--romfs"])
    print("Steam Deck controls:", "on" if os.environ.get("VALTEREN_DECK_CONTROLS") == "1" else "off")
    return 0


sys.exit(main(sys.argv[1:]))
