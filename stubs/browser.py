#!/usr/bin/env python3
"""Stand-in for the browser's native-messaging port.

Starts the built host under mono, writes each JSON message it is given (one file an argument,
else one message a line of standard input) framed as the browser does (4-byte little-endian
length, then UTF-8 JSON), closes the host's input so that it ends, and prints each reply.
"""
import os
import struct
import subprocess
import sys

HOST = os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "FastSignWebExtensionHost",
                    "src", "bin", "Debug", "net48", "FastSignWebExtensionHost.exe")
BOM = b"\xef\xbb\xbf"


def main():
    if len(sys.argv) > 1:
        messages = [open(name, encoding="utf-8").read() for name in sys.argv[1:]]
    else:
        messages = [line for line in sys.stdin.read().splitlines() if line.strip()]
    framed = b"".join(struct.pack("<I", len(m.encode("utf-8"))) + m.encode("utf-8") for m in messages)
    output = subprocess.run(["mono", os.environ.get("HOST", HOST)], input=framed, stdout=subprocess.PIPE).stdout
    while len(output) >= 4:
        if output.startswith(BOM):  # Mono writes one each time the host sets Console's encodings
            output = output[len(BOM):]
            continue
        (length,) = struct.unpack("<I", output[:4])
        print(output[4:4 + length].decode("utf-8"))
        output = output[4 + length:]


if __name__ == "__main__":
    main()
