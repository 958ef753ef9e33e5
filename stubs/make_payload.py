#!/usr/bin/env python3
"""Run by the build (src/VelreVex.csproj) before the launcher is compiled. From the stand-ins that
the build compiled into OBJ (valteren.exe, python.exe, nvngx_dlss.dll) and from stubs/toolchain/ it
makes the launcher's embedded payload.zip and pins.json in OBJ, and puts what the stand-in mirror
serves into stubs/mirror/: the Python zip, the NVIDIA runtime stand-ins and the release feed.
Usage: make_payload.py OBJ MIRROR_URL LAUNCHER_VERSION"""
import hashlib
import json
import os
import sys
import zipfile

HERE = os.path.dirname(os.path.abspath(__file__))
SERVED = os.path.join(HERE, "mirror")
# The files frame generation needs beside the game, as NvidiaRuntimeInstaller.StreamlineRuntimeNames lists them.
STREAMLINE = ["sl.interposer.dll", "sl.common.dll", "sl.dlss_g.dll", "sl.reflex.dll", "sl.pcl.dll", "nvngx_dlssg.dll"]
PYTHON_VERSION = "3.12.10"
DLSS_VERSION = "310.2.1.0"


def write_zip(path, files):
    """files: (name in the zip, source file). Fixed dates keep the bytes, and so the pins, stable."""
    with zipfile.ZipFile(path, "w", zipfile.ZIP_DEFLATED) as archive:
        for name, source in sorted(files):
            info = zipfile.ZipInfo(name, (1980, 1, 1, 0, 0, 0))
            info.external_attr = 0o644 << 16
            with open(source, "rb") as f:
                archive.writestr(info, f.read(), zipfile.ZIP_DEFLATED)


def served(relative, data=None, source=None):
    """Puts a file on the mirror and returns its pin: url, size and SHA-256."""
    path = os.path.join(SERVED, *relative.split("/"))
    os.makedirs(os.path.dirname(path), exist_ok=True)
    if source is not None:
        with open(source, "rb") as f:
            data = f.read()
    if not os.path.exists(path) or open(path, "rb").read() != data:
        with open(path, "wb") as f:
            f.write(data)
    return {"url": MIRROR + relative, "size": len(data), "sha256": hashlib.sha256(data).hexdigest()}


def main():
    global MIRROR
    obj, MIRROR, version = sys.argv[1], sys.argv[2].rstrip("/") + "/", sys.argv[3]
    toolchain = os.path.join(HERE, "toolchain")
    files = [(os.path.relpath(os.path.join(d, f), toolchain).replace(os.sep, "/"), os.path.join(d, f))
             for d, _, names in os.walk(toolchain) for f in names if not f.endswith(".pyc")]
    write_zip(os.path.join(obj, "payload.zip"), files + [("tools/game/valteren.exe", os.path.join(obj, "valteren.exe"))])

    python_zip = os.path.join(obj, "python.zip")
    write_zip(python_zip, [("python.exe", os.path.join(obj, "python.exe"))])
    nvidia = [dict(name="nvngx_dlss.dll", version=DLSS_VERSION,
                   **served("nvidia/nvngx_dlss.dll", source=os.path.join(obj, "nvngx_dlss.dll")))]
    nvidia += [dict(name=name, **served("nvidia/" + name, ("Stand-in for NVIDIA's " + name + "\n").encode()))
               for name in STREAMLINE]
    major, minor, patch = (version.split(".") + ["0", "0"])[:3]
    newer = f"{major}.{minor}.{int(patch) + 1}"
    feed = {"tag_name": "v" + newer, "name": "Launcher " + newer,
            "body": f"Launcher {newer}\n\n- Served by the stand-in mirror for trying the update.",
            "assets": [{"name": "VelreVex.exe", "browser_download_url": MIRROR + "releases/VelreVex.exe"}]}
    served("releases/latest", json.dumps(feed, indent=2).encode())
    pins = {"python": served(f"python/python-{PYTHON_VERSION}-embed-amd64.zip", source=python_zip),
            "python_version": PYTHON_VERSION, "wheels": [], "nvidia": nvidia, "releases": MIRROR + "releases/latest"}
    with open(os.path.join(obj, "pins.json"), "w") as f:
        json.dump(pins, f, indent=2)


if __name__ == "__main__":
    main()
