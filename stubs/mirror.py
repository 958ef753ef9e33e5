#!/usr/bin/env python3
"""Stand-in download server for the launcher: serves stubs/mirror/ (the Python zip, the NVIDIA
runtime stand-ins and the release feed that the build puts there) on 127.0.0.1, where the build
property Mirror points every download. Usage: python3 stubs/mirror.py [--port 8765]"""
import argparse
import functools
import http.server
import os


class Quiet(http.server.SimpleHTTPRequestHandler):
    def log_message(self, format, *args):
        pass


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=8765)
    args = parser.parse_args()
    root = os.path.join(os.path.dirname(os.path.abspath(__file__)), "mirror")
    handler = functools.partial(Quiet, directory=root)
    with http.server.ThreadingHTTPServer(("127.0.0.1", args.port), handler) as server:
        server.serve_forever()


if __name__ == "__main__":
    main()
