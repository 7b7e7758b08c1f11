#!/usr/bin/python3
"""STAND-IN for a Gertec G2 S price-check terminal: connects to the price server, sends each barcode
("#<code>") and prints the answer ("#<description>|<price>" or "#nfound").
Usage: terminal_gertec.py HOST PORT CODE [CODE ...]"""
import socket, sys

host, port = sys.argv[1], int(sys.argv[2])
with socket.create_connection((host, port), timeout=15) as terminal:
    for codigo in sys.argv[3:]:
        terminal.sendall(("#" + codigo).encode("ascii"))
        print(codigo, terminal.recv(256).decode("latin-1"), flush=True)
