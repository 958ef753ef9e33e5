#!/usr/bin/env python3
"""Stand-in for the game port's build, which the launcher unpacks into <target>/ValteRen and runs
there (Builder.Run). It takes the user's files as the real build does, writes the same protocol
(PLAN, STEP i n key, PERCENT p, LOG text, DONE text, or ERROR wrong-input <input> <reason> and a
non-zero exit) and leaves what the launcher reads later: build/game/valteren.exe (the stand-in game
from tools/game/), build/setup_info.json, build/svhost_supported.txt, game/romfs/ (for tries the
base file is a zip whose romfs/ entries are unpacked there) and game/dlc/1/ for a DLC. The
build-only files it leaves (build/toolchain, build/src, build/gen, build/obj) are what Builder.
CleanupBuildFiles removes. A finished step is stamped in build/obj with the inputs and this build's
own files, so the next run with the same ones goes on where a stopped one ended.
Python 3, standard library only."""
import argparse
import hashlib
import json
import mmap
import os
import shutil
import sys
import time
import zipfile

TOOLS = os.path.dirname(os.path.abspath(__file__))
TITLES = {"01008F6008C5E000": "violet", "0100A3D008C5C000": "scarlet"}
PAUSE = 0.2  # per step, so that a whole build takes a few seconds and Cancel can be tried


def say(kind, text=""):
    print(f"{kind} {text}".rstrip(), flush=True)


def wrong(name, reason):
    say("ERROR", f"wrong-input {name} {reason}")
    sys.exit(2)


def game_of(path):
    """violet or scarlet from the title id in the file's bytes, as text or as the little-endian
    number that the game's headers hold; in a zip also in its entries' names and contents."""
    with open(path, "rb") as f:
        blobs = [mmap.mmap(f.fileno(), 0, access=mmap.ACCESS_READ)] if os.path.getsize(path) else []
        if zipfile.is_zipfile(path):
            with zipfile.ZipFile(path) as z:
                blobs += [i.filename.encode() + b"\0" + z.read(i) for i in z.infolist()]
        for tid, game in TITLES.items():
            needles = [tid.encode(), tid.lower().encode(), int(tid, 16).to_bytes(8, "little")]
            if any(blob.find(n) >= 0 for blob in blobs for n in needles):
                return game
    return None


def check(a):
    """The build's own check of its inputs (the launcher checks the same before it starts)."""
    if not os.path.isfile(a.base):
        wrong("base", "The base game was not found: " + a.base)
    kind = os.path.splitext(a.base)[1].lower()
    if kind not in (".xci", ".nsp", ".nup"):
        wrong("base", "The base game must be an .xci, .nsp, or .nup file.")
    if kind == ".nup" and a.update:
        wrong("update", "The NUP package already supplies the game update; do not select a separate update.")
    if kind != ".nup" and not os.path.isfile(a.update):
        wrong("update", "An .xci or .nsp base game needs its 4.0.0 update (.nsp).")
    if (kind != ".nup" or a.dlc or a.firmware or a.keys) and not os.path.isfile(a.keys):
        wrong("keys", "prod.keys was not found: " + a.keys if a.keys
              else "prod.keys are needed for an .xci or .nsp base game, a DLC and the firmware.")
    if a.dlc and not os.path.isfile(a.dlc):
        wrong("dlc", "The DLC file was not found: " + a.dlc)
    if a.firmware and not (os.path.isdir(a.firmware) or a.firmware.lower().endswith(".zip") and os.path.isfile(a.firmware)):
        wrong("firmware", "Choose a folder of your console's system NCA files or a .zip of one.")
    game = game_of(a.base)
    if game is None:
        wrong("base", os.path.basename(a.base) + " is neither Scarlet nor Violet: neither title id is in it.")
    return game


def unzip(path, prefix, dest, percent=False):
    """Unpacks the zip's entries under prefix/ into dest; a file that is no zip holds none."""
    if not zipfile.is_zipfile(path):
        return 0
    with zipfile.ZipFile(path) as z:
        entries = [i for i in z.infolist() if i.filename.startswith(prefix) and not i.is_dir()]
        for n, i in enumerate(entries, 1):
            out = os.path.join(dest, *i.filename[len(prefix):].split("/"))
            os.makedirs(os.path.dirname(out), exist_ok=True)
            with z.open(i) as src, open(out, "wb") as dst:
                shutil.copyfileobj(src, dst)
            if percent:
                say("PERCENT", n * 100 // len(entries))
    return len(entries)


def write(path, text):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "w", encoding="utf-8") as f:
        f.write(text)


def main():
    p = argparse.ArgumentParser()
    for name in ("--base", "--update", "--keys"):
        p.add_argument(name, required=True)
    p.add_argument("--dlc", default="")
    p.add_argument("--firmware", default="")
    a = p.parse_args()
    build = "build"
    plan = [k for k in ("check", "toolchain", "extract", "fonts", "romfs", "dlc", "menu", "fps", "icon",
                        "lift", "build", "selftest", "shaders", "cleanup") if k != "dlc" or a.dlc]
    say("PLAN", ",".join(plan))
    # What a stamp must hold for its step to count as done: these very inputs, and this build's own
    # files as they are now (the launcher re-dates them whenever it unpacks, so dates cannot tell).
    own = [os.path.join(TOOLS, n) for n in ("setup_build.py", os.path.join("game", "valteren.exe"))]
    inputs = json.dumps([(f, os.path.getsize(f), os.path.getmtime(f)) if os.path.isfile(f) else f
                         for f in (a.base, a.update, a.keys, a.dlc, a.firmware)]
                        + [hashlib.sha256(open(f, "rb").read()).hexdigest() for f in own])
    game = None
    for n, key in enumerate(plan, 1):
        say("STEP", f"{n} {len(plan)} {key}")
        stamp = os.path.join(build, "obj", key + ".done")
        if key not in ("check", "selftest", "cleanup") and os.path.isfile(stamp) and open(stamp).read() == inputs:
            say("LOG", f"{key}: done in an earlier run")
            continue
        time.sleep(PAUSE)
        if key == "check":
            game = check(a)
            write(os.path.join(build, "setup_info.json"), json.dumps({"game": game}))
            say("LOG", f"{os.path.basename(a.base)}: Pokémon {game.capitalize()}")
        elif key == "toolchain":
            # The compiler download: a copy of the tools, fetched as an archive into build/tmp.
            archive = shutil.make_archive(os.path.join(build, "tmp", "toolchain"), "zip", TOOLS, ".")
            shutil.rmtree(os.path.join(build, "toolchain"), ignore_errors=True)
            shutil.unpack_archive(archive, os.path.join(build, "toolchain"))
            say("LOG", "compiler unpacked to build/toolchain")
        elif key == "extract":
            count = unzip(a.base, "exefs/", os.path.join(build, "src", "exefs"))
            write(os.path.join(build, "src", "sources.txt"), "\n".join([a.base, a.update]) + "\n")
            say("LOG", f"game code: {count} exefs files to build/src")
        elif key == "fonts":
            if not a.firmware:
                say("LOG", "no firmware: the free fonts are used")
            else:
                count = len(zipfile.ZipFile(a.firmware).namelist()) if os.path.isfile(a.firmware) \
                    else sum(len(f) for _, _, f in os.walk(a.firmware))
                say("LOG", f"system fonts from the firmware ({count} files)")
        elif key == "romfs":
            romfs = os.path.join("game", "romfs")
            shutil.rmtree(romfs, ignore_errors=True)
            os.makedirs(romfs)
            say("LOG", f"game data: {unzip(a.base, 'romfs/', romfs, percent=True)} files to game/romfs")
        elif key == "dlc":
            dlc = os.path.join("game", "dlc", "1")
            os.makedirs(dlc, exist_ok=True)
            say("LOG", f"DLC: {unzip(a.dlc, '', dlc)} files to game/dlc/1")
        elif key == "lift":
            for i in range(10):
                write(os.path.join(build, "gen", f"code_{i:02}.c"), f"/* generated from {os.path.basename(a.base)}, part {i} */\n")
                say("PERCENT", (i + 1) * 10)
                time.sleep(PAUSE / 5)
        elif key == "build":
            for i in range(10):
                write(os.path.join(build, "obj", f"code_{i:02}.o"), f"object of gen/code_{i:02}.c\n")
                say("PERCENT", (i + 1) * 10)
            os.makedirs(os.path.join(build, "game"), exist_ok=True)
            shutil.copy2(os.path.join(TOOLS, "game", "valteren.exe"), os.path.join(build, "game", "valteren.exe"))
            write(os.path.join(build, "svhost_supported.txt"), "1\n")
            say("LOG", "built build/game/valteren.exe")
        elif key == "selftest" and not os.path.isfile(os.path.join(build, "game", "valteren.exe")):
            say("ERROR", "The self-test found no build/game/valteren.exe.")
            sys.exit(1)
        elif key == "shaders":
            for i in range(5):
                write(os.path.join(build, "game", "shader_cache", f"pipelines_{i}.bin"), f"pipelines {i}\n")
                say("PERCENT", (i + 1) * 20)
        elif key == "cleanup":
            shutil.rmtree(os.path.join(build, "tmp"), ignore_errors=True)
        if key not in ("check", "selftest", "cleanup"):
            write(stamp, inputs)
        say("LOG", f"{key}: done")
    say("DONE", f"Pokémon {game.capitalize()} is built: build/game/valteren.exe")


if __name__ == "__main__":
    main()
