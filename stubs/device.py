#!/usr/bin/env python3
"""The device stand-in: a simulated GPS tracker on a pseudo-terminal, linked as /dev/ttyUSB<N>
so that the programs list it as a serial port. Every answer is computed from what it receives
and from its command line; a command it does not know gets no answer. The program's process
needs the preload library beside it (ptyioctl.c) to open the pseudo-terminal.

    python3 stubs/device.py --type fmb --imei 356307042441013 --version 03.27.07 \
        --device-id 12 --spec-id 0 --folder build/received --port 7
"""
import argparse
import binascii
import os
import re
import select
import signal
import tty

SOH, STX, EOT, ACK, NAK = 0x01, 0x02, 0x04, 0x06, 0x15
QUERY = re.compile(r':cfg_updquery:(-?\d+),(\d+)\.(\d+)\.(\d+)(?:,(\d+))?$')


def numbers(version):
    return tuple(int(x) for x in version.split('.'))


class Device:
    def __init__(self, args, write):
        self.args = args
        self.write = write
        self.boot = None  # the transfer while in boot mode, else None

    def command(self, line):
        a = self.args
        if a.type == 'tsm':
            if line == '$SMSTA,0':
                return '$SMRSP,STA,0,%s*\r\n' % ','.join(a.version.split('.'))
            if line == '$SMSTA,1':
                return '$SMRSP,STA,1,%s*\r\n' % a.imei
            if line == '$SMRST,0,AAEE':
                self.boot = Transfer(a.folder)
            return None
        if line == '.tst_device_info':
            return 'tst:%s_device_inf:%s\r\n' % ('at' if a.type == 'at' else 'fm', a.version)
        if line == '.imei':
            return 'IMEI:%s\r' % a.imei
        if line == '.run_uart_boot_mode':
            self.boot = Transfer(a.folder)
            return None
        match = QUERY.match(line)
        if match:
            device_id, major, minor, build, spec = match.groups()
            if int(device_id) != a.device_id:
                code = -5
            elif int(spec or 0) != a.spec_id:
                code = -8
            elif (int(major), int(minor), int(build)) < numbers(a.version)[:3]:
                code = -6
            else:
                code = 0
            return '<UPDQUERY>:%d\r\n' % code
        return None

    def receive(self, data):
        """Takes received bytes, in command mode line by line, in boot mode as blocks."""
        buffer = data
        while buffer:
            if self.boot is not None:
                buffer = self.boot.receive(buffer, self.write)
                if self.boot.done:
                    self.boot = None
                    continue
                return buffer
            end = re.search(rb'[\r\n]', buffer)
            if end is None:
                return buffer
            line, buffer = buffer[:end.start()].decode('ascii', 'replace').strip(), buffer[end.end():]
            if line:
                answer = self.command(line)
                if answer:
                    self.write(answer.encode('ascii'))
        return buffer


class Transfer:
    """Receives header block 0, data blocks from 1, EOT and the empty block 0, then writes the file."""

    def __init__(self, folder):
        self.folder = folder
        self.started = False
        self.name = None
        self.size = 0
        self.data = bytearray()
        self.number = 1
        self.eot = False
        self.done = False

    def receive(self, buffer, write):
        while buffer:
            first = buffer[0]
            if first == EOT and self.name is not None:
                self.eot = True
                write(bytes([ACK, ord('C')]))
                buffer = buffer[1:]
                continue
            if first not in (SOH, STX):
                buffer = buffer[1:]  # nothing else belongs to the transfer
                continue
            self.started = True
            length = 128 if first == SOH else 1024
            if len(buffer) < length + 5:
                return buffer
            block, buffer = buffer[:length + 5], buffer[length + 5:]
            number, payload = block[1], block[3:3 + length]
            crc = (block[-2] << 8) | block[-1]
            if block[2] != 0xFF - number or binascii.crc_hqx(payload, 0) != crc:
                write(bytes([NAK]))
            elif self.name is None and number == 0:
                name, size = payload.split(b'\0')[:2]
                self.name, self.size = os.path.basename(name.decode('ascii')), int(size)
                write(bytes([ACK, ord('C')]))
            elif self.eot and number == 0:
                write(bytes([ACK]))
                with open(os.path.join(self.folder, self.name), 'wb') as f:
                    f.write(self.data[:self.size])
                print('received %s, %d bytes' % (self.name, self.size), flush=True)
                self.done = True
                return buffer
            elif self.name is not None and not self.eot and number == self.number & 0xFF:
                self.data += payload
                self.number += 1
                write(bytes([ACK]))
            else:
                write(bytes([NAK]))
        return buffer


def main():
    parser = argparse.ArgumentParser(description='Simulated GPS tracker on /dev/ttyUSB<port>.')
    parser.add_argument('--type', choices=['fm', 'at', 'fmb', 'tsm'], required=True)
    parser.add_argument('--imei', required=True)
    parser.add_argument('--version', required=True)
    parser.add_argument('--device-id', type=int, default=0)
    parser.add_argument('--spec-id', type=int, default=0)
    parser.add_argument('--folder', default='.')
    parser.add_argument('--port', type=int, default=7)
    args = parser.parse_args()

    master, slave = os.openpty()
    tty.setraw(slave)  # the slave stays open here too, so a closed program port is no error
    link = '/dev/ttyUSB%d' % args.port
    if os.path.islink(link):
        os.remove(link)
    os.symlink(os.ttyname(slave), link)
    signal.signal(signal.SIGTERM, lambda *_: exit(0))
    print('device %s on %s' % (args.type, link), flush=True)

    device = Device(args, lambda data: os.write(master, data))
    pending = b''
    try:
        while True:
            waiting = device.boot is not None and not device.boot.started
            ready, _, _ = select.select([master], [], [], 0.3 if waiting else None)
            if ready:
                pending = device.receive(pending + os.read(master, 4096))
            elif waiting:
                device.write(b'C')
    except KeyboardInterrupt:
        pass
    finally:
        os.remove(link)


if __name__ == '__main__':
    main()
