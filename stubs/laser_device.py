#!/usr/bin/env python3
"""A stand-in for the laser engraver, for tests and tries; it moves nothing.

Usage: python3 stubs/laser_device.py LINK_PATH

Opens a pseudo-terminal, links its slave at LINK_PATH and serves until SIGTERM or SIGINT, then
removes the link. Each line gets "ok", or "error:20" when it does not start with G, M or $.
The realtime bytes, which may arrive in the middle of a line, are handled on their own: "?" gets
a status report, "!" holds, "~" and 0x18 end the hold.
"""
import os
import signal
import sys
import tty


def main(link_path):
    master, slave = os.openpty()
    # The stand-in keeps its own slave descriptor open, so the master never reads EIO while the
    # app closes and reopens the port between jobs.
    tty.setraw(slave)
    os.symlink(os.ttyname(slave), link_path)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    signal.signal(signal.SIGINT, lambda *_: sys.exit(0))
    print(link_path, flush=True)
    try:
        serve(master)
    finally:
        os.remove(link_path)


def serve(master):
    held = False
    line = bytearray()
    while True:
        for byte in os.read(master, 1024):
            if byte == ord("?"):
                state = "Hold:0" if held else "Idle"
                reply(master, f"<{state}|MPos:0.000,0.000,0.000|FS:0,0>")
            elif byte == ord("!"):
                held = True
            elif byte in (ord("~"), 0x18):
                held = False
            elif byte == ord("\n"):
                text = line.decode(errors="replace").strip()
                reply(master, "ok" if text.startswith(("G", "M", "$")) else "error:20")
                line.clear()
            else:
                line.append(byte)


def reply(master, text):
    os.write(master, (text + "\r\n").encode())


if __name__ == "__main__":
    main(sys.argv[1])
