#!/usr/bin/env python3
"""A plain stand-in for the Quad Remote controller, a USB HID device that no machine here has.

It serves a pseudo-terminal in raw mode in place of the device path: it prints the path of the
device side, reads the 65-byte reports that the tool writes there, answers the model and version
queries from its arguments and prints one line for each other command.

    python3 stubs/quad_remote.py --model M [--save FILE] [VERSION ...]

VERSION is the answer to version flag 0, 1, ... in order.
"""
import argparse
import os
import pty
import termios
import tty

REPORT_SIZE = 65
MODEL, VERSION = 0x9E, 0xA0


def say(line):
    print(line, flush=True)


def checksum(report, length):
    return (0x100 - sum(report[1:length + 1]) % 0x100) % 0x100


def is_valid(report):
    length = report[2]
    return (report[0] == 0x00 and report[1] == 0xA9 and length + 3 < REPORT_SIZE
            and report[length + 2] == checksum(report, length) and report[length + 3] == 0x5C)


def reply(command, text):
    length = 4 + len(text)
    report = bytearray([0xFF] * REPORT_SIZE)
    report[0:6] = bytes([0x00, 0xA9, length, 0x01, 0x00, command])
    report[6:6 + len(text)] = text.encode("ascii")
    report[length + 2] = checksum(report, length)
    report[length + 3] = 0x5C
    return bytes(report)


def answer(report, args):
    """Returns the reply to a query, or None when the stand-in has none."""
    if report[5] == MODEL:
        return reply(MODEL, args.model)
    flag = report[6]
    if flag < len(args.versions):
        return reply(VERSION, args.versions[flag].replace(".", ""))
    say("no version %d" % flag)
    return None


def handle(report, args, state):
    command, flag = report[5], report[6]
    if command in (MODEL, VERSION):
        # The tool sends each query twice and reads once: the repeat gets no second answer.
        if report == state["query"]:
            state["query"] = None
            return
        termios.tcflush(state["device"], termios.TCIFLUSH)
        response = answer(report, args)
        if response:
            os.write(state["master"], response)
        state["query"] = report
    elif command == 0x9A:
        say("bootloader mode")
    elif command == 0x98:
        say("burn end" if flag else "burn start")
    elif command == 0x96:
        say("transfer end" if flag else "transfer start")
        if args.save and not flag:
            open(args.save, "wb").close()
            state["saving"] = True
    elif command == 0x97:
        size = report[6] * 256 + report[7]
        say("data %d" % size)
        if state["saving"]:
            with open(args.save, "ab") as saved:
                saved.write(report[8:8 + size])
    else:
        say("unknown command 0x%02X" % command)


def main():
    parser = argparse.ArgumentParser(description="A plain stand-in for the Quad Remote controller.")
    parser.add_argument("--model", required=True, help="the model type, one character")
    parser.add_argument("--save", help="file that gets the data blocks after a transfer start")
    parser.add_argument("versions", nargs="*", help="the version for flag 0, 1, ... in order")
    args = parser.parse_args()

    master, device = pty.openpty()
    tty.setraw(device)
    say(os.ttyname(device))
    state = {"master": master, "device": device, "query": None, "saving": False}
    pending = b""
    while True:
        pending += os.read(master, 4096)
        while len(pending) >= REPORT_SIZE:
            report, pending = pending[:REPORT_SIZE], pending[REPORT_SIZE:]
            if is_valid(report):
                handle(report, args, state)
            else:
                say("bad frame " + report.hex(" "))


if __name__ == "__main__":
    main()
