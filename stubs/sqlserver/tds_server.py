#!/usr/bin/env python3
"""Stand-in for SQL Server: speaks the part of TDS 7.4 that System.Data.SqlClient uses for plain
statements and sp_executesql (PRELOGIN without TLS, LOGIN7, SQL batch, RPC with NVARCHAR
parameters), on 127.0.0.1 only, and hands every statement to SQLite on DATABASE_FILE, attached
again as schema dbo. Results come back as NVARCHAR columns.

Usage: tds_server.py DATABASE_FILE [PORT]    PORT 0 (the default) takes a free port; the first
line printed names the port it listens on."""
import socketserver
import sqlite3
import struct
import sys

COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])


def b_varchar(text):
    return bytes([len(text)]) + text.encode('utf-16-le')


def token(kind, body):
    return struct.pack('<BH', kind, len(body)) + body


def done(status, count=0):
    return struct.pack('<BHHQ', 0xFD, status, 0, count)


class Handler(socketserver.StreamRequestHandler):
    def handle(self):
        self.db = sqlite3.connect(sys.argv[1], isolation_level=None)
        self.db.execute('ATTACH DATABASE ? AS dbo', (sys.argv[1],))
        while True:
            kind, data = self.read_message()
            if kind == 0x12:  # PRELOGIN: VERSION, then ENCRYPTION 0x02 (not supported)
                self.send(bytes([0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 2]))
            elif kind == 0x10:  # LOGIN7: every login is accepted
                self.send(token(0xE3, bytes([7, 5]) + COLLATION + b'\0')
                          + token(0xE3, b'\1' + b_varchar('master') + b_varchar('master'))
                          + token(0xAD, bytes([1, 0x74, 0, 0, 4]) + b_varchar('tds_server') + bytes(4))
                          + done(0))
            elif kind == 1:  # SQL batch: ALL_HEADERS, then the statement
                self.run(data[struct.unpack_from('<I', data)[0]:].decode('utf-16-le'), {})
            elif kind == 3:  # RPC: sp_executesql by id, its parameters all NVARCHAR
                pos, values = struct.unpack_from('<I', data)[0] + 6, []
                while pos < len(data):
                    name = data[pos + 1:pos + 1 + 2 * data[pos]].decode('utf-16-le')
                    pos += 2 * data[pos] + 10
                    size = struct.unpack_from('<H', data, pos)[0]
                    value = None if size == 0xFFFF else data[pos + 2:pos + 2 + size].decode('utf-16-le')
                    pos += 2 if value is None else 2 + size
                    values.append((name, value))
                self.run(values[0][1], {name[1:]: value for name, value in values[2:]})
            else:
                return

    def read_message(self):
        kind, status, data = None, 0, b''
        while not status & 1:
            head = self.rfile.read(8)
            if len(head) < 8:
                return None, None
            kind, status, length = struct.unpack_from('>BBH', head)
            data += self.rfile.read(length - 8)
        return kind, data

    def send(self, data):
        for start in range(0, len(data), 4088):
            chunk = data[start:start + 4088]
            last = start + 4088 >= len(data)
            self.wfile.write(struct.pack('>BBHHBB', 4, last, len(chunk) + 8, 0, 1, 0) + chunk)

    def run(self, sql, params):
        try:
            cursor = self.db.execute(sql, params)
            rows = cursor.fetchall()
        except sqlite3.Error as error:
            message = str(error).encode('utf-16-le')
            self.send(token(0xAA, struct.pack('<IBBH', 50000, 1, 16, len(message) // 2) + message
                            + b_varchar('tds_server') + b_varchar('') + struct.pack('<I', 1)) + done(2))
            return
        if not cursor.description:
            self.send(done(0x10, max(cursor.rowcount, 0)))
            return
        out = struct.pack('<BH', 0x81, len(cursor.description))
        for column in cursor.description:
            out += struct.pack('<IHBH', 0, 1, 0xE7, 8000) + COLLATION + b_varchar(column[0])
        for row in rows:
            out += b'\xD1'
            for value in row:
                text = None if value is None else str(value).encode('utf-16-le')
                out += b'\xFF\xFF' if text is None else struct.pack('<H', len(text)) + text
        self.send(out + done(0x10, len(rows)))


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True


if __name__ == '__main__':
    server = Server(('127.0.0.1', int(sys.argv[2]) if len(sys.argv) > 2 else 0), Handler)
    print('listening on 127.0.0.1:%d' % server.server_address[1], flush=True)
    server.serve_forever()
