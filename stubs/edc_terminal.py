#!/usr/bin/env python3
"""Stand-in for the EDC card terminal that ElectronicFundTransfer talks to over a serial line.

There is no terminal here, so this program plays one: it opens a pseudo-terminal pair in raw mode,
links the port end at PATH for the dialog to open (through stubs/SerialPort.cs), and answers the
request frames that ElectronicFundTransferForm.ExecuteProcess builds, as ../shared/edc-protocol.md
lays them out. Replies are computed from the request and the terminal's own batch; nothing is
sent to a bank. With --silent it takes requests and answers nothing, like a terminal switched off;
with --trickle MS it sends each reply a byte at a time, MS milliseconds apart, as a slow line does.

    python3 stubs/edc_terminal.py PATH [--silent] [--trickle MS]
"""
import argparse
import datetime
import hashlib
import os
import pty
import signal
import sys
import time
import tty

ACK, STX, ETX = 0x06, 0x02, 0x03
TERMINAL_ID = b"EDC00001"
MERCHANT_ID = b"000001234567890"
DECLINED = 0x12


def crc16(data):
    """CRC-16/ARC, the rule of tormetra.utils.iCTRL_CalcCRC: reflected 0xA001, starting at 0."""
    crc = 0
    for b in data:
        crc ^= b
        for _ in range(8):
            crc = (crc >> 1) ^ 0xA001 if crc & 1 else crc >> 1
    return crc


def packed(number, size):
    """Packed decimal, two digits a byte: packed(1234, 2) is 12 34."""
    return bytes.fromhex(str(number).zfill(size * 2))


def unpacked(data):
    return int(data.hex())


def date_time():
    now = datetime.datetime.now()
    return b"".join(packed(v, 1) for v in (now.month, now.day, now.hour, now.minute, now.second))


class Terminal:
    def __init__(self):
        self.batch = []
        self.batch_number = 1
        self.invoice = 0

    def reply_data(self, command, request):
        """The data of the reply to one request, from its status byte on."""
        if command in (0xA1, 0xB1):
            return self.sale(command, request)
        if command == 0xA2:
            invoice = unpacked(request[15:18])
            for txn in self.batch:
                if txn["invoice"] == invoice and not txn["void"]:
                    txn["void"] = True
                    return b"\x00" + txn["data"]
            return bytes([DECLINED])
        if command == 0xA3:
            return self.settle()
        if command == 0xE1:
            return b"\x00"
        return None

    def sale(self, command, request):
        pos = 18
        pan = request[pos + 1:pos + 1 + unpacked(request[pos:pos + 1])].decode("ascii")
        pos += 1 + len(pan)
        name = request[pos + 1:pos + 1 + unpacked(request[pos:pos + 1])]
        pos += 1 + len(name)
        card_type = request[pos + 2]
        self.invoice += 1
        # The PAN goes back packed, padded with E nibbles to whole bytes and to 7 bytes at least.
        pan_bytes = max(7, (len(pan) + 1) // 2)
        expiry = datetime.date.today().replace(day=1) + datetime.timedelta(days=3 * 365)
        data = (TERMINAL_ID + MERCHANT_ID + date_time() + request[9:15]
                + packed(pan_bytes, 1) + bytes.fromhex(pan.ljust(pan_bytes * 2, "E"))
                + bytes([card_type]) + packed(len(name), 1) + name
                + packed(expiry.month, 1) + packed(expiry.year % 100, 1)
                + packed(self.invoice, 3) + packed(self.batch_number, 3)
                + ("AP%04d" % (self.invoice % 10000)).encode("ascii")
                + ("%06d%06d" % (self.batch_number, self.invoice)).encode("ascii")
                + packed(8, 1) + hashlib.sha1(request).digest()[:8]
                + packed(0, 1))
        self.batch.append({"invoice": self.invoice, "host": "HOST%02X" % card_type, "refund": command == 0xB1,
                           "cents": unpacked(request[9:15]), "void": False, "data": data})
        return b"\x00" + data

    def settle(self):
        hosts = []
        for txn in self.batch:
            if txn["host"] not in hosts:
                hosts.append(txn["host"])
        data = packed(len(hosts), 1)
        for host in hosts:
            txns = [t for t in self.batch if t["host"] == host and not t["void"]]
            sales = [t["cents"] for t in txns if not t["refund"]]
            refunds = [t["cents"] for t in txns if t["refund"]]
            data += (host.encode("ascii") + b"\x00" + TERMINAL_ID + MERCHANT_ID + date_time()
                     + packed(len(sales), 2) + packed(sum(sales), 6)
                     + packed(len(refunds), 2) + packed(sum(refunds), 6)
                     + packed(0, 3) + packed(self.batch_number, 3) + b" " * 6 + b" " * 12 + b"\x00\x00")
        if hosts:
            self.batch = []
            self.batch_number += 1
        return data


def frames(buffer):
    """Takes the whole request frames off the front of buffer, those whose check bytes hold."""
    found = []
    while True:
        start = buffer.find(bytes([STX]))
        if start < 0:
            del buffer[:]
            return found
        del buffer[:start]
        if len(buffer) < 9:
            return found
        end = 9 + unpacked(bytes(buffer[7:9]))
        if len(buffer) < end + 3:
            return found
        frame = bytes(buffer[:end + 3])
        if frame[-1] == ETX and crc16(frame[1:end]) == int.from_bytes(frame[end:end + 2], "big"):
            found.append(frame)
            del buffer[:end + 3]
        else:
            del buffer[:1]


def reply(request, data):
    body = (request[1:2] + request[4:6] + request[2:4] + request[6:7]
            + packed(len(data), 2) + data)
    return bytes([STX]) + body + crc16(body).to_bytes(2, "big") + bytes([ETX])


def serve(port, silent, trickle):
    terminal = Terminal()
    buffer = bytearray()
    while True:
        buffer += os.read(port, 4096)
        if silent:
            del buffer[:]
            continue
        for request in frames(buffer):
            os.write(port, bytes([ACK]))
            data = terminal.reply_data(request[6], request)
            if data is not None:
                time.sleep(1)
                frame = reply(request, data)
                if trickle:
                    for i in range(len(frame)):
                        time.sleep(trickle / 1000)
                        os.write(port, frame[i:i + 1])
                else:
                    os.write(port, frame)


def main():
    parser = argparse.ArgumentParser(description="EDC card terminal stand-in on a pseudo-terminal")
    parser.add_argument("path", help="where to link the port end, for the dialog's port argument")
    parser.add_argument("--silent", action="store_true", help="take requests and answer nothing")
    parser.add_argument("--trickle", type=int, default=0, metavar="MS", help="send replies a byte every MS ms")
    args = parser.parse_args()
    master, slave = pty.openpty()
    tty.setraw(slave)
    if os.path.lexists(args.path):
        os.remove(args.path)
    os.symlink(os.ttyname(slave), args.path)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    try:
        serve(master, args.silent, args.trickle)
    except KeyboardInterrupt:
        pass
    finally:
        os.remove(args.path)


if __name__ == "__main__":
    main()
