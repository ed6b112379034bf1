#!/usr/bin/env python3
"""Stand-in for the PM700 / MM300 GNSS receiver at the far end of the serial line (a device: it
is not rebuilt, only answered for).

It creates a pseudo-terminal, links its slave at a /dev path that Mono lists as a serial port
(default /dev/ttyUSB0), and answers FenbeDex from its own state: the binary command frames
(STX 0x00 address length payload checksum ETX) while its application runs, and after a reset the
bootloader's dialogue ('*' -> SPARK, Hello -> erase, one reply per line) until the image's end
record boots it again. Options choose the scenario.

Its firmware-upgrade authorization always reports support expired (state '3', an end month long
past): no option changes that.
"""
import argparse
import os
import pty
import select
import signal
import sys
import time
import tty

STX, ETX, ACK = 0x02, 0x03, 0x06
SUPPORT_END_MONTH = 156  # months after January 2010: support ended in January 2023
BANNER = b"SPARK bootloader\r\n"


def frame(address, payload):
    body = bytes([0x00, address, len(payload)]) + bytes(payload)
    return bytes([STX]) + body + bytes([sum(body) & 0xFF, ETX])


def command_answer(command, data):
    """An answer to a command sent to address 0x99: command id 0x0A, the request's status + 1."""
    return frame(0x99, bytes([0x0A, command + 1]) + bytes(data))


class Receiver:
    def __init__(self, options):
        self.product = "MM300" if options.mm300 else "ProMark700"
        self.monitor = options.monitor
        self.beta = options.beta
        self.battery = 12 if options.low_battery else 85
        self.answers_commands = not options.silent
        self.mode = "application"
        self.received = b""
        self.lines = 0

    def log(self, text):
        print("receiver: " + text, file=sys.stderr, flush=True)

    def receive(self, data):
        """Returns the bytes to send back for the bytes received."""
        self.received += data
        if self.mode == "application":
            return self.application()
        return self.bootloader()

    # ---- application: command frames ----
    def application(self):
        if not self.answers_commands:
            # Frames get no answer. Restarted with its power button while the loader sends
            # stars, its bootloader sees them.
            stars = b"*" in self.received
            self.received = b""
            if not stars:
                return b""
            self.log("restarted into the bootloader")
            self.mode = "bootloader"
            return BANNER
        reply = b""
        while True:
            start = self.received.find(bytes([STX]))
            if start < 0:
                self.received = b""
                return reply
            packet = self.received[start:]
            if len(packet) < 4 or len(packet) < 6 + packet[3]:
                self.received = packet
                return reply
            length = packet[3]
            body, checksum, end = packet[1:4 + length], packet[4 + length], packet[5 + length]
            if sum(body) & 0xFF != checksum or end != ETX:
                self.received = packet[1:]
                continue
            self.received = packet[6 + length:]
            reply += self.command(body[1], body[3:])

    def command(self, address, payload):
        if address == 0x6F:
            self.log("SPARK break-rets")
            product = "MONITOR" if self.monitor else self.product
            return frame(0x6F, ("PRODUCT,%s,VERSION,2.10,08/10/09,OS_USE,CQ2713;\r\n" % product).encode())
        if address == 0x4A:
            self.log("options: firmware upgrade support ended")
            answer = bytearray(57)
            answer[0:4] = bytes([STX, 0x00, 0x4B, ord("3")])
            answer[51] = SUPPORT_END_MONTH
            answer[55] = sum(answer[1:55]) & 0xFF
            answer[56] = ETX
            return bytes(answer)
        if address == 0x64:
            self.log("stop all output on port %d" % payload[10])
            return bytes([ACK])
        if address != 0x99 or len(payload) < 2 or payload[0] != 0x0A:
            self.log("unknown frame to address 0x%02X" % address)
            return b""
        request = payload[1]
        if request == 0xAE:
            self.log("GET_ID: " + self.product)
            return command_answer(request, self.product.encode())
        if request == 0xB6:
            self.log("GNSS break-rets")
            text = "VERSION,5.3,01/25/13," + ("EXPIRED," if self.beta else "") + "CORE_VER,1.09;\r\n"
            return command_answer(request, text.encode())
        if request == 0xAA:
            self.log("power: battery %d%%" % self.battery)
            # power source (below 50: on battery), two bytes, battery capacity, two bytes
            return command_answer(request, [0, 0, 25, self.battery, 0, 0])
        if request == 0xB2:
            self.log("autotest passed")
            return command_answer(request, [0, 0, 0, 0, 0, 0, 0])
        if request == 0xB5:
            self.log("LEDs off")
            return bytes([ACK])
        if request == 0xB1:
            self.log("reset: bootloader")
            self.mode = "bootloader"
            return bytes([ACK])
        self.log("unknown request 0x%02X" % request)
        return b""

    # ---- bootloader: text lines ----
    def bootloader(self):
        reply = b""
        if self.mode == "bootloader":
            if b"*" in self.received:
                reply += BANNER
            self.received = self.received.replace(b"*", b"")
        while b"\n" in self.received and self.mode != "application":
            line, self.received = self.received.split(b"\n", 1)
            line = line.strip(b"\r")
            if not line:
                continue
            if self.mode == "programming":
                reply += self.program(line)
            elif line == b"Hello":
                self.log("erasing, then programming")
                self.mode = "programming"
                self.lines = 0
                reply += b"Erase complete\r\nprogram...\r\n"
        return reply

    def program(self, line):
        self.lines += 1
        if line.startswith(b":"):
            try:
                record = bytes.fromhex(line[1:].decode())
            except ValueError:
                record = None
            if record is None or sum(record) & 0xFF != 0:
                self.log("line %d: bad checksum" % self.lines)
                self.mode = "bootloader"
                return b"BadChk\r\n"
            if len(record) >= 4 and record[3] == 0x01:
                self.log("line %d: end record, rebooting" % self.lines)
                self.mode = "application"
                self.answers_commands = True
                return b"End\r\n"
        return b"Next\r\n"


def main():
    parser = argparse.ArgumentParser(description=__doc__.split("\n\n")[0])
    parser.add_argument("--link", default="/dev/ttyUSB0", help="path the serial port is linked at")
    parser.add_argument("--mm300", action="store_true", help="an MM300 instead of a ProMark700")
    parser.add_argument("--monitor", action="store_true", help="its GNSS board is in monitor mode")
    parser.add_argument("--beta", action="store_true", help="it runs an expired beta GNSS firmware")
    parser.add_argument("--low-battery", action="store_true", help="its battery is at 12%%")
    parser.add_argument("--silent", action="store_true",
                        help="it answers no command until it has been through its bootloader once")
    options = parser.parse_args()

    master, slave = pty.openpty()
    tty.setraw(slave)
    if os.path.islink(options.link):
        os.unlink(options.link)
    os.symlink(os.ttyname(slave), options.link)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    receiver = Receiver(options)
    receiver.log("%s on %s (%s)" % (receiver.product, options.link, os.ttyname(slave)))
    try:
        while True:
            select.select([master], [], [])
            data = os.read(master, 4096)
            reply = receiver.receive(data)
            if reply:
                time.sleep(0.02)
                os.write(master, reply)
    except KeyboardInterrupt:
        pass
    finally:
        os.unlink(options.link)


if __name__ == "__main__":
    main()
