#!/usr/bin/env python3
"""Stand-in for the board's STM32 serial bootloader, not a device: it opens a pseudo-terminal,
links PATH to its slave side, and answers what STM32Programmer sends: the 0x7F sync, Erase 0x43
(global only), Write Memory 0x31 and Read Memory 0x11, each command byte with its complement.
The memory lives while it runs; bytes never written read as 0xFF. A line is printed for each
erase, write and read. Run it with the program's library preloaded: see the README.
Usage: stm32_bootloader.py PATH"""
import os
import pty
import sys
import tty

ACK = b'\x79'
NACK = b'\x1f'


def main(path):
    master, slave = pty.openpty()
    tty.setraw(slave)
    if os.path.lexists(path):
        os.remove(path)
    os.symlink(os.ttyname(slave), path)
    memory = {}

    def read(count):
        data = b''
        while len(data) < count:
            data += os.read(master, count - len(data))
        return data

    def checked(data):
        """The bytes before the last, when their XOR is the last byte, else None (NACK sent)."""
        xor = 0
        for byte in data[:-1]:
            xor ^= byte
        if xor != data[-1]:
            os.write(master, NACK)
            return None
        os.write(master, ACK)
        return data[:-1]

    print('STM32 bootloader stand-in on', path, flush=True)
    while True:
        command = read(1)[0]
        if command == 0x7F:
            os.write(master, ACK)
            continue
        if command not in (0x43, 0x31, 0x11) or read(1)[0] != command ^ 0xFF:
            os.write(master, NACK)
            continue
        os.write(master, ACK)
        if command == 0x43:
            if read(2) != b'\xff\x00':
                os.write(master, NACK)
                continue
            memory.clear()
            os.write(master, ACK)
            print('erase', flush=True)
            continue
        address = checked(read(5))
        if address is None:
            continue
        address = int.from_bytes(address, 'big')
        if command == 0x31:
            count = read(1)
            data = checked(count + read(count[0] + 1) + read(1))
            if data is None:
                continue
            for offset, byte in enumerate(data[1:]):
                memory[address + offset] = byte
            print('write 0x%08X %d' % (address, len(data) - 1), flush=True)
        else:
            count = read(2)
            if count[1] != count[0] ^ 0xFF:
                os.write(master, NACK)
                continue
            os.write(master, ACK)
            os.write(master, bytes(memory.get(address + offset, 0xFF) for offset in range(count[0] + 1)))
            print('read 0x%08X %d' % (address, count[0] + 1), flush=True)


if __name__ == '__main__':
    main(sys.argv[1])
