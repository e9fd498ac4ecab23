#!/usr/bin/env python3
"""Stand-in for a JT/T 808 platform (no real platform can be had here). Not a product part.

It lets JT808 terminal sessions and the jt808.fleet.* commands run on 127.0.0.1:
  0x0100 (register)      -> 0x8100, result 0 and an auth code "AUTH<phone>"
  any other uplink       -> 0x8001 general platform response, result 0
  0x0001 / 0x0201        -> not answered (they are terminal responses)
  --query-interval N     -> every N seconds, 0x8201 (location query) to each terminal
Usage: python3 stubs/jt808-platform/jt808_platform.py [--host 127.0.0.1] [--port 7611] [--query-interval 0]
"""
import argparse
import asyncio
import struct

terminals = {}  # writer -> (phone, version)
sequence = 0


def next_sequence():
    global sequence
    sequence = (sequence + 1) & 0xFFFF
    return sequence


def checksum(data):
    value = 0
    for byte in data:
        value ^= byte
    return value


def escape(data):
    return data.replace(b"\x7d", b"\x7d\x01").replace(b"\x7e", b"\x7d\x02")


def unescape(data):
    return data.replace(b"\x7d\x02", b"\x7e").replace(b"\x7d\x01", b"\x7d")


def encode(message_id, phone, version, body):
    is2019 = version == "2019"
    properties = len(body) | (0x4000 if is2019 else 0)
    digits = phone.rjust(20 if is2019 else 12, "0")
    header = struct.pack(">HH", message_id, properties) + (b"\x01" if is2019 else b"") + bytes.fromhex(digits)
    payload = header + struct.pack(">H", next_sequence()) + body
    return b"\x7e" + escape(payload + bytes([checksum(payload)])) + b"\x7e"


def decode(frame):
    payload = unescape(frame[1:-1])
    if len(payload) < 13 or checksum(payload[:-1]) != payload[-1]:
        raise ValueError("bad frame")
    message_id, properties = struct.unpack(">HH", payload[:4])
    is2019 = bool(properties & 0x4000)
    offset = 5 if is2019 else 4
    phone_length = 10 if is2019 else 6
    phone = payload[offset:offset + phone_length].hex()
    offset += phone_length
    (seq,) = struct.unpack(">H", payload[offset:offset + 2])
    offset += 2 + (4 if properties & 0x2000 else 0)
    return message_id, seq, phone, "2019" if is2019 else "2013", payload[offset:-1]


async def serve(reader, writer):
    peer = writer.get_extra_info("peername")
    pending = b""
    try:
        while True:
            chunk = await reader.read(4096)
            if not chunk:
                break
            pending += chunk
            while True:
                start = pending.find(b"\x7e")
                end = pending.find(b"\x7e", start + 1) if start >= 0 else -1
                if end < 0:
                    pending = pending[start:] if start >= 0 else b""
                    break
                frame, pending = pending[start:end + 1], pending[end + 1:]
                if end == start + 1:
                    pending = b"\x7e" + pending
                    continue
                try:
                    message_id, seq, phone, version, body = decode(frame)
                except ValueError:
                    print(f"{peer} bad frame {frame.hex()}", flush=True)
                    continue
                terminals[writer] = (phone, version)
                print(f"{peer} <- 0x{message_id:04X} seq={seq} phone={phone} v{version} body={body.hex()}", flush=True)
                if message_id == 0x0100:
                    reply = encode(0x8100, phone, version, struct.pack(">HB", seq, 0) + ("AUTH" + phone[-6:]).encode())
                elif message_id in (0x0001, 0x0201):
                    continue
                else:
                    reply = encode(0x8001, phone, version, struct.pack(">HHB", seq, message_id, 0))
                writer.write(reply)
                await writer.drain()
    finally:
        terminals.pop(writer, None)
        writer.close()


async def query_loop(interval):
    while True:
        await asyncio.sleep(interval)
        for writer, (phone, version) in list(terminals.items()):
            writer.write(encode(0x8201, phone, version, b""))
            print(f"-> 0x8201 phone={phone}", flush=True)


async def main():
    parser = argparse.ArgumentParser(description="JT808 platform stand-in")
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--port", type=int, default=7611)
    parser.add_argument("--query-interval", type=float, default=0, help="seconds between 0x8201 queries (0 = never)")
    args = parser.parse_args()
    server = await asyncio.start_server(serve, args.host, args.port)
    print(f"JT808 platform stand-in listening on {args.host}:{args.port}", flush=True)
    if args.query_interval > 0:
        asyncio.ensure_future(query_loop(args.query_interval))
    async with server:
        await server.serve_forever()


if __name__ == "__main__":
    try:
        asyncio.run(main())
    except KeyboardInterrupt:
        pass
