#!/usr/bin/env python3
"""Stand-in for a Quanotra network printer (a device), on loopback only.

It answers the UDP probe "QuanotraPrinter", sent to the .255 address of its IP on port 9100, with
"QuanotraPrinter,<model>" to the sender's port 9102. On TCP 9100 it answers GS I 1 with its ID
byte and DLE EOT 1 with its status byte (bit 3 set while offline), and appends every byte it is
sent to the --keep file, so that a test page can be read back.

  netprinter.py --model PP7C [--ip 127.0.0.1] [--id P] [--offline] [--keep FILE]
"""
import argparse
import socket
import threading

ONLINE, OFFLINE = 0x16, 0x1E


def probes(args):
    listen = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    listen.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    listen.bind((args.ip.rsplit(".", 1)[0] + ".255", 9100))
    reply = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    reply.bind((args.ip, 0))
    while True:
        data, sender = listen.recvfrom(1024)
        if data == b"QuanotraPrinter":
            reply.sendto(b"QuanotraPrinter," + args.model.encode(), (sender[0], 9102))


def connection(conn, args, lock):
    history = b""
    with conn:
        while True:
            data = conn.recv(4096)
            if not data:
                return
            if args.keep:
                with lock, open(args.keep, "ab") as keep:
                    keep.write(data)
            for byte in data:
                history = (history + bytes([byte]))[-3:]
                if history == b"\x1dI\x01":
                    conn.sendall(args.id.encode())
                elif history == b"\x10\x04\x01":
                    conn.sendall(bytes([OFFLINE if args.offline else ONLINE]))


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--model", required=True)
    parser.add_argument("--ip", default="127.0.0.1")
    parser.add_argument("--id", default="P")
    parser.add_argument("--offline", action="store_true")
    parser.add_argument("--keep")
    args = parser.parse_args()
    if not args.ip.startswith("127."):
        parser.error("the stand-in listens on loopback only")
    threading.Thread(target=probes, args=(args,), daemon=True).start()
    server = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
    server.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    server.bind((args.ip, 9100))
    server.listen()
    print("listening", flush=True)
    lock = threading.Lock()
    while True:
        conn, _ = server.accept()
        threading.Thread(target=connection, args=(conn, args, lock), daemon=True).start()


if __name__ == "__main__":
    main()
