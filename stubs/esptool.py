#!/usr/bin/env python3
"""Stand-in for esptool together with the ESP32-P4 board behind it (no board is
rebuilt here). PORT is the path of a file that holds the board's flash memory;
its size is the flash size. Only what EspToolExecutor asks is done:
write_flash, erase_flash and erase_region."""
import argparse
import os
import sys

BLOCK = 0x4000
SECTOR = 4096


def fatal(message):
    print(f"A fatal error occurred: {message}", file=sys.stderr)
    sys.exit(2)


def number(text):
    return int(text, 0)


parser = argparse.ArgumentParser(prog="esptool.py")
parser.add_argument("--chip", required=True, choices=["esp32p4"])
parser.add_argument("--port", required=True)
parser.add_argument("--baud", type=int, required=True)
parser.add_argument("--before")
parser.add_argument("--after")
parser.add_argument("--no-stub", action="store_true")
commands = parser.add_subparsers(dest="command", required=True)
write = commands.add_parser("write_flash")
write.add_argument("--force", action="store_true")
write.add_argument("-fm")
write.add_argument("-ff")
write.add_argument("address", type=number)
write.add_argument("file")
commands.add_parser("erase_flash")
region = commands.add_parser("erase_region")
region.add_argument("address", type=number)
region.add_argument("size", type=number)
args = parser.parse_args()

if not os.path.isfile(args.port):
    fatal(f"Could not open {args.port}, the port is busy or doesn't exist.")
flash_size = os.path.getsize(args.port)

with open(args.port, "r+b") as flash:
    if args.command == "write_flash":
        if not os.path.isfile(args.file):
            fatal(f"Could not read {args.file}: no such file.")
        with open(args.file, "rb") as f:
            data = f.read()
        if args.address < 0 or args.address + len(data) > flash_size:
            fatal(f"File {args.file} (length {len(data)}) at offset {args.address:#x} "
                  f"will not fit in {flash_size} bytes of flash.")
        blocks = max(1, (len(data) + BLOCK - 1) // BLOCK)
        for i in range(blocks):
            at = args.address + i * BLOCK
            print(f"Writing at 0x{at:08x}... ({100 * (i + 1) // blocks} %)", flush=True)
            flash.seek(at)
            flash.write(data[i * BLOCK:(i + 1) * BLOCK])
        print(f"Wrote {len(data)} bytes at 0x{args.address:08x}")
    elif args.command == "erase_flash":
        print("Erasing flash (this may take a while)...")
        flash.write(b"\xff" * flash_size)
        print("Chip erase completed successfully")
    else:
        if args.address % SECTOR or args.size % SECTOR:
            fatal(f"Offset and size must be multiples of {SECTOR} bytes, the sector size.")
        if args.address + args.size > flash_size:
            fatal(f"Region 0x{args.address:08x}+0x{args.size:x} lies outside {flash_size} bytes of flash.")
        print(f"Erasing region 0x{args.address:08x} (0x{args.size:x} bytes)...")
        flash.seek(args.address)
        flash.write(b"\xff" * args.size)
        print("Erase completed successfully")
