"""Stand-in for the game port's tools/mod_files.py, which the launcher's Mods page runs.

It does the real work the launcher asks of it, with nothing but the standard library: run from
the built copy's root (the game's own files are in game/romfs/), it checks each mod folder
against the game and writes the replacement files the game should load instead of its own.

    mod_files.py MOD_DIR... --out FILE [--quiet-files] [--max-size-mib N] [--bntx-only]

Per mod: files under its romfs/ that the game has (replaces) or lacks (adds), files outside
romfs/ and exefs/ (unpacked) and whether it has an exefs/ (code). The list written to --out
holds one "relative/path<TAB>absolute source" line per replaced game file; a later mod wins
for the same path. The last two lines printed are for the launcher:
    SUMMARY [{"replaces": .., "adds": .., "unpacked": .., "code": ..}, ...]
    FILTER {"listed": .., "size_skipped": .., "type_skipped": ..}
"""
import argparse
import json
import os
import sys


def files_under(folder):
    """Every file below folder as a path relative to it, with forward slashes."""
    for dirpath, _, names in os.walk(folder):
        for name in names:
            yield os.path.relpath(os.path.join(dirpath, name), folder).replace(os.sep, "/")


def main():
    parser = argparse.ArgumentParser(description="Lists the game files that mods replace.")
    parser.add_argument("mods", nargs="+")
    parser.add_argument("--out", required=True)
    parser.add_argument("--quiet-files", action="store_true")
    parser.add_argument("--max-size-mib", type=int, default=0)
    parser.add_argument("--bntx-only", action="store_true")
    args = parser.parse_args()

    # The game reads its files without regard to case, as on Windows: keyed lower-case, the
    # game's own spelling is what the list names.
    game = {p.lower(): p for p in files_under(os.path.join("game", "romfs"))}
    limit = args.max_size_mib * 1024 * 1024
    summary, chosen = [], {}
    size_skipped = type_skipped = 0
    for mod in args.mods:
        mod = os.path.abspath(mod)
        if not os.path.isdir(mod):
            print("ERROR no such mod folder: " + mod, file=sys.stderr)
            return 1
        counts = {"replaces": 0, "adds": 0, "unpacked": 0,
                  "code": os.path.isdir(os.path.join(mod, "exefs"))}
        for rel in files_under(mod):
            top, _, inner = rel.partition("/")
            if top == "exefs":
                continue
            if top != "romfs":
                # info.toml describes the mod to the launcher; it is no file of the game.
                if rel != "info.toml":
                    counts["unpacked"] += 1
                continue
            target = game.get(inner.lower())
            if target is None:
                counts["adds"] += 1
                continue
            counts["replaces"] += 1
            source = os.path.join(mod, "romfs", *inner.split("/"))
            if args.bntx_only and not inner.lower().endswith(".bntx"):
                type_skipped += 1
            elif limit and os.path.getsize(source) > limit:
                size_skipped += 1
            else:
                chosen[target] = source
        summary.append(counts)

    out_dir = os.path.dirname(os.path.abspath(args.out))
    os.makedirs(out_dir, exist_ok=True)
    with open(args.out, "w", encoding="utf-8", newline="\n") as out:
        for rel in sorted(chosen):
            out.write(rel + "\t" + chosen[rel] + "\n")
            if not args.quiet_files:
                print(rel + " <- " + chosen[rel])
    print("SUMMARY " + json.dumps(summary))
    print("FILTER " + json.dumps({"listed": len(chosen), "size_skipped": size_skipped,
                                  "type_skipped": type_skipped}))
    return 0


if __name__ == "__main__":
    sys.exit(main())
