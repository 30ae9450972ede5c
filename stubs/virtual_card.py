#!/usr/bin/env python3
"""Stand-in for a card in vsmartcard-vpcd's virtual reader while this runs.
Usage: virtual_card.py id GIVEN SURNAME | vehicle REGNO | other"""
import socket, sys

kind, args, aids, files, file = sys.argv[1], [a.encode() for a in sys.argv[2:]], [], {}, None
if kind == 'id':
    aids = ['F381000002534552494401']
    data = b''.join(t.to_bytes(2, 'little') + len(v).to_bytes(2, 'little') + v for t, v in ((1560, args[0]), (1559, args[1])))
    files = {'0F03': bytes(2) + len(data).to_bytes(2, 'little') + data}
elif kind == 'vehicle':
    aids = ['A00000007701080007000000FE0000ADF2']
    n = len(args[0])
    files = {'D001': bytes([0x71, n + 2, 0x81, n]) + args[0]}
sock = socket.create_connection(('127.0.0.1', 35963))
f = sock.makefile('rb')
while head := f.read(2):
    msg = f.read(int.from_bytes(head, 'big'))
    if len(msg) == 1:  # 4: send the ATR
        reply = bytes.fromhex('3B80800101') if msg[0] == 4 else None
    elif msg[1] == 0xA4:
        name = msg[5:5 + msg[4]].hex().upper()
        file = files.get(name, file)
        reply = b'\x90\x00' if name in aids or name in files else b'\x6A\x82'
    else:
        offset = msg[2] << 8 | msg[3]
        reply = file[offset:offset + msg[4]] + b'\x90\x00' if file and offset < len(file) else b'\x6B\x00'
    if reply:
        sock.sendall(len(reply).to_bytes(2, 'big') + reply)
