#!/usr/bin/env python3
"""Device stand-in: plays the device behind a Silicon Labs CP210x USB-to-UART bridge on a machine
that has neither. Run as root in the folder the program runs in:

    python3 solo_device.py COM3 [--bootloader] [--no-echo]

Plugging in opens a raw pseudo-terminal, links /dev/ttyUSB-COM3 (listed by Mono's GetPortNames) and
./COM3 (opened by SerialPort.Open) to it, and registers its PnP entity for the WMI stand-in.
Ctrl-C or SIGTERM unplugs it. It answers the program's request lines from its own state, and after
the reset request (or at once with --bootloader) it plays the bootloader and keeps the flashed image
in COM3.img. With --no-echo its bootloader takes the pages without echoing them, as a failing
device would."""
import os
import pty
import select
import signal
import sys
import tty

PAGE_SIZE = 256
WMI = "/tmp/wmi"
ENTITIES = os.path.join(WMI, "root/cimv2/Win32_PnPEntity")
BRIDGE = "Silicon Labs CP210x USB to UART Bridge"

port = sys.argv[1]
links = ["/dev/ttyUSB-" + port, port]
entity = os.path.join(ENTITIES, port)
image = os.path.abspath(port + ".img")
state = {"SERIAL": "SN0042", "SSID": "Solo_SN0042", "PW": "solo0042", "IP": "10.0.0.1",
         "PORT": "5000", "FW": "1.4.2", "HW": "2.1", "SERVICE": "off", "CW": "off"}


def plug():
    master, slave = pty.openpty()
    tty.setraw(slave)
    for link in links:
        remove(link)
        os.symlink(os.ttyname(slave), link)
    os.makedirs(ENTITIES, exist_ok=True)
    registering = os.path.join(WMI, port + ".new")
    with open(registering, "w") as f:
        f.write(f"Description={BRIDGE}\nName={BRIDGE} ({port})\n")
    os.replace(registering, entity)
    return master, slave


def remove(path):
    if os.path.lexists(path):
        os.remove(path)


def unplug(*_):
    for path in links + [entity]:
        remove(path)
    sys.exit(0)


def read_byte(master):
    return os.read(master, 1)[0]


def answer(line):
    command, _, field = line.partition(" ")
    if command == "GET" and field in ("SERVICE", "CW"):
        return f"{field} Mode {state[field]}"
    if command == "GET" and field in state:
        return f"{field}:{state[field]}"
    name, colon, value = field.partition(":")
    if command == "SET" and colon and name in state:
        state[name] = value
        return "got it"
    return None


def bootloader(master):
    # Once a second: a gap longer than the port's 500 ms read timeout, so that a line read meanwhile
    # times out as it would on Windows, where Mono's times out only between bytes.
    while not select.select([master], [], [], 1)[0] or read_byte(master) != ord("p"):
        os.write(master, b"\xd9")
    os.write(master, b"\x80")
    flashed = bytearray()
    while True:
        for _ in range(PAGE_SIZE):
            flashed.append(read_byte(master))
            if "--no-echo" not in sys.argv:
                os.write(master, flashed[-1:])
        command = read_byte(master)
        while command not in b"oB":
            command = read_byte(master)
        if command == ord("B"):
            break
        os.write(master, b"\x16")
    with open(image, "wb") as f:
        f.write(flashed)
    os.write(master, b"\x63")
    print(f"{port}: flashed {len(flashed)} bytes into {image}", flush=True)


def run(master, start_in_bootloader):
    if start_in_bootloader:
        bootloader(master)
    buffer = b""
    while True:
        buffer += os.read(master, 1024)
        while b"\n" in buffer:
            line, buffer = buffer.split(b"\n", 1)
            line = line.decode(errors="replace").strip()
            if line == "RESET":
                bootloader(master)
                buffer = b""
                continue
            reply = answer(line)
            if reply is not None:
                os.write(master, reply.encode() + b"\r\n")


signal.signal(signal.SIGTERM, unplug)
signal.signal(signal.SIGINT, unplug)
master, _slave = plug()
print(f"{port} plugged in; image file: {image}", flush=True)
run(master, "--bootloader" in sys.argv)
