#!/usr/bin/env python3
# Stands in for Microsoft SQL Server: a TDS 7.4 server on loopback that runs the agent's SqlClient
# calls (batches, sp_executesql, SqlBulkCopy) on SQLite, one SQLite file per database in a folder.
import argparse
import os
import re
import socketserver
import sqlite3
import struct

COLLATION = bytes.fromhex('0904d00034')  # LCID 0x409, SQL_Latin1_General_CP1_CI_AS sort
I = re.I | re.S


def u16(b, p):
    return struct.unpack_from('<H', b, p)[0]


def bvar(s):
    return bytes([len(s)]) + s.encode('utf-16-le')


def usvar(s):
    return struct.pack('<H', len(s)) + s.encode('utf-16-le')


def done(token=0xFD, status=0, count=None):
    return struct.pack('<BHHQ', token, status | (0x10 if count is not None else 0), 0, count or 0)


def message(number, text, cls=16, token=0xAA):
    body = struct.pack('<iBB', number, 1, cls) + usvar(text) + bvar('SQLSTANDIN') + bvar('') + struct.pack('<i', 1)
    return struct.pack('<BH', token, len(body)) + body


def envchange(kind, new, old):
    body = bytes([kind]) + new + old
    return struct.pack('<BH', 0xE3, len(body)) + body


# Column types are (kind, size): 'i' integer of size bytes, 'n' nvarchar of size bytes (0xFFFF = max),
# 'b' varbinary of size bytes.
def type_of_decl(decl):
    d = (decl or '').lower()
    if 'int' in d:
        return 'i', {'tinyint': 1, 'smallint': 2, 'bigint': 8}.get(d.split('(')[0].strip(), 4)
    if 'bin' in d:
        return 'b', 8000
    m = re.search(r'\((\d+)\)', d)
    return 'n', 0xFFFF if 'max' in d or 'text' in d else int(m.group(1)) * 2 if m else 8000


def type_of_values(values):
    v = next((x for x in values if x is not None), '')
    if isinstance(v, int):
        return 'i', 4
    if isinstance(v, bytes):
        return 'b', 8000
    return 'n', 0xFFFF if any(isinstance(x, str) and len(x) > 4000 for x in values) else 8000


def typeinfo(kind, size):
    if kind == 'i':
        return bytes([0x26, size])
    return (b'\xe7' if kind == 'n' else b'\xa5') + struct.pack('<H', size) + (COLLATION if kind == 'n' else b'')


def encode(kind, size, v):
    if kind == 'i':
        return b'\0' if v is None else bytes([size]) + int(v).to_bytes(size, 'little', signed=size > 1)
    if v is None:
        return b'\xff' * (8 if size == 0xFFFF else 2)
    b = v if isinstance(v, bytes) else str(v).encode('utf-16-le')
    if size == 0xFFFF:
        return struct.pack('<Q', len(b)) + (struct.pack('<I', len(b)) + b if b else b'') + b'\0\0\0\0'
    return struct.pack('<H', len(b)) + b


def result_set(cols, rows):
    out = struct.pack('<BH', 0x81, len(cols))
    for name, kind, size in cols:
        out += struct.pack('<IH', 0, 0x0009) + typeinfo(kind, size) + bvar(name)
    for row in rows:
        out += b'\xd1' + b''.join(encode(k, s, v) for (_, k, s), v in zip(cols, row))
    return out


# TYPE_INFO and values as the client sends them (RPC parameters, bulk-load columns).
FIXED = {0x30: 1, 0x32: 1, 0x34: 2, 0x38: 4, 0x7F: 8}


def read_type(b, p):
    t = b[p]
    if t in FIXED:
        return (t, FIXED[t]), p + 1
    if t in (0x26, 0x68):
        return (t, b[p + 1]), p + 2
    if t in (0xE7, 0xEF, 0xA7, 0xAF):
        return (t, u16(b, p + 1)), p + 8
    if t in (0xA5, 0xAD):
        return (t, u16(b, p + 1)), p + 3
    raise ValueError('TDS type 0x%02x not supported' % t)


def read_value(b, p, ti):
    t, size = ti
    if t in FIXED or t in (0x26, 0x68):
        if t not in FIXED:
            size, p = b[p], p + 1
        return (int.from_bytes(b[p:p + size], 'little', signed=size > 1) if size else None), p + size
    if size == 0xFFFF:  # PLP: total length, then chunks up to a zero-length one
        if struct.unpack_from('<Q', b, p)[0] == 0xFFFFFFFFFFFFFFFF:
            return None, p + 8
        data, p = b'', p + 8
        while True:
            n = struct.unpack_from('<I', b, p)[0]
            data, p = data + b[p + 4:p + 4 + n], p + 4 + n
            if n == 0:
                break
    else:
        n, p = u16(b, p), p + 2
        if n == 0xFFFF:
            return None, p
        data, p = b[p:p + n], p + n
    if t in (0xE7, 0xEF):
        return data.decode('utf-16-le'), p
    return (data.decode('latin-1') if t in (0xA7, 0xAF) else data), p


def skip_headers(b):  # ALL_HEADERS: its total length comes first
    return struct.unpack_from('<I', b, 0)[0]


def translate(sql):
    """The T-SQL forms the agent's data layer and SqlBulkCopy send that SQLite lacks."""
    sql = re.sub(r"IF\s+OBJECT_ID\s*\(\s*N'[^']*'\s*,\s*N'U'\s*\)\s+IS\s+NULL\s+CREATE\s+TABLE",
                 'CREATE TABLE IF NOT EXISTS', sql, flags=I)
    sql = re.sub(r'\(\s*max\s*\)', ' max', sql, flags=I)
    return re.sub(r'@@trancount', '0', sql, flags=I)  # the stand-in never holds a transaction open


class Session(socketserver.BaseRequestHandler):
    def handle(self):
        self.size = 4096
        self.bulk = None
        self.fmtonly = False
        self.db = None
        try:
            while True:
                kind, status, data = self.receive()
                if kind is None:
                    return
                if status & 0x18:  # reset connection: drop the session's state
                    self.bulk, self.fmtonly = None, False
                if kind == 0x12:
                    self.send(self.prelogin(), 4)
                elif kind == 0x10:
                    if not self.login(data):
                        return
                elif kind == 0x01:
                    text = data[skip_headers(data):].decode('utf-16-le')
                    self.send(self.batch(text, {}, 0xFD))
                elif kind == 0x03:
                    self.send(self.rpc(data))
                elif kind == 0x07:
                    self.send(self.bulk_load(data))
                elif kind == 0x06:
                    self.send(done(status=0x20))
                else:
                    self.send(message(8009, 'Unsupported request %d' % kind) + done(status=2))
        except (ConnectionError, struct.error):
            return
        finally:
            if self.db:
                self.db.close()

    def receive(self):
        data, kind, status = b'', None, 0
        while True:
            head = self.read(8)
            if head is None:
                return None, 0, b''
            if kind is None:
                kind, status = head[0], head[1]
            data += self.read(struct.unpack('>H', head[2:4])[0] - 8) or b''
            if head[1] & 1:
                return kind, status, data

    def read(self, n):
        buf = b''
        while len(buf) < n:
            chunk = self.request.recv(n - len(buf))
            if not chunk:
                return None
            buf += chunk
        return buf

    def send(self, payload, kind=4):
        step = self.size - 8
        chunks = [payload[i:i + step] for i in range(0, len(payload), step)] or [b'']
        for i, chunk in enumerate(chunks):
            last = i == len(chunks) - 1
            self.request.sendall(struct.pack('>BBHHBB', kind, 1 if last else 0, len(chunk) + 8, 0, (i + 1) % 256, 0) + chunk)

    def prelogin(self):
        # VERSION 13.0.4001, ENCRYPTION not supported (no TLS), INSTOPT, THREADID, MARS off.
        options = [(0, bytes([13, 0, 0x0F, 0xA1, 0, 0])), (1, b'\x02'), (2, b'\0'), (3, b'\0\0\0\0'), (4, b'\0')]
        offset, head, body = 5 * len(options) + 1, b'', b''
        for token, value in options:
            head += struct.pack('>BHH', token, offset + len(body), len(value))
            body += value
        return head + b'\xff' + body

    def login(self, b):
        def field(at):
            off, n = struct.unpack_from('<HH', b, at)
            return b[off:off + 2 * n]
        self.size = max(512, min(struct.unpack_from('<I', b, 8)[0] or 4096, 32767))
        user = field(40).decode('utf-16-le')
        password = bytes(((x ^ 0xA5) >> 4) | (((x ^ 0xA5) & 0x0F) << 4) for x in field(44)).decode('utf-16-le')
        database = field(68).decode('utf-16-le') or 'master'
        if (user, password) != (self.server.user, self.server.password):
            self.send(message(18456, "Login failed for user '%s'." % user, 14) + done(status=2))
            return False
        if database.lower() != 'master' and not os.path.exists(self.server.path(database)):
            self.send(message(4060, 'Cannot open database "%s" requested by the login. The login failed.' % database, 11)
                      + message(18456, "Login failed for user '%s'." % user, 14) + done(status=2))
            return False
        self.db = self.server.open(database)
        name = 'Microsoft SQL Server'
        ack = b'\x01' + bytes([0x74, 0, 0, 4]) + bvar(name) + bytes([13, 0, 0x0F, 0xA1])
        size = str(self.size)
        self.send(envchange(1, bvar(database), bvar('master')) + envchange(7, b'\x05' + COLLATION, b'\0')
                  + struct.pack('<BH', 0xAD, len(ack)) + ack + envchange(4, bvar(size), bvar(size)) + done())
        return True

    def rpc(self, b):
        p = skip_headers(b)
        n = u16(b, p)
        if n == 0xFFFF:
            proc, p = {10: 'sp_executesql'}.get(u16(b, p + 2), str(u16(b, p + 2))), p + 4
        else:
            proc, p = b[p + 2:p + 2 + 2 * n].decode('utf-16-le'), p + 2 + 2 * n
        p += 2  # option flags
        params = []
        while p < len(b) and b[p] not in (0x80, 0xFE, 0xFF):
            name = b[p + 1:p + 1 + 2 * b[p]].decode('utf-16-le')
            ti, p = read_type(b, p + 2 + 2 * b[p])
            value, p = read_value(b, p, ti)
            params.append((name, value))
        if proc.lower() != 'sp_executesql':
            return message(2812, "Could not find stored procedure '%s'." % proc) + done(0xFE, 2)
        named = {k.lstrip('@'): v for k, v in params[2:]}
        return self.batch(params[0][1], named, 0xFF) + b'\x79\0\0\0\0' + done(0xFE)

    def batch(self, text, params, token):
        """Runs each statement of a batch; token is DONE (0xFD) or, inside a procedure, DONEINPROC (0xFF)."""
        out = b''
        statements = [s.strip() for part in re.split(r'(\bSET\s+FMTONLY\s+(?:ON|OFF)\b)', text, flags=I)
                      for s in re.findall(r"(?:'[^']*'|[^;'])+", part) if s.strip()]
        for i, stmt in enumerate(statements):
            more = 1 if i < len(statements) - 1 or token == 0xFF else 0
            try:
                out += self.statement(stmt, params, token, more)
            except (sqlite3.Error, ValueError) as e:
                number = 2627 if 'UNIQUE' in str(e) else 208 if 'no such table' in str(e) else 50000
                return out + message(number, str(e)) + done(token, 2 | (1 if token == 0xFF else 0))
        return out or done(token)

    def statement(self, stmt, params, token, more):
        m = re.match(r'SET\s+FMTONLY\s+(ON|OFF)$', stmt, I)
        if m:
            self.fmtonly = m.group(1).upper() == 'ON'
            return done(token, more)
        m = re.match(r'CREATE\s+DATABASE\s+\[((?:[^\]]|\]\])+)\]$', stmt, I)
        if m:
            name = m.group(1).replace(']]', ']')
            if self.server.exists(name):
                raise ValueError("Database '%s' already exists. Choose a different database name." % name)
            self.server.open(name).close()
            return done(token, more)
        m = re.match(r"EXEC\s+\S*sp_tablecollations_100\s+N'(.*)'$", stmt, I)
        if m:  # one row per column; SQLite keeps no collations, so none is named
            table = m.group(1).replace('[', '').replace(']', '').split('.')[-1]
            info = self.db.execute('PRAGMA table_info([%s])' % table).fetchall()
            cols = [('colid', 'i', 4), ('name', 'n', 256), ('tds_collation_100', 'b', 5), ('collation_100', 'n', 256)]
            return result_set(cols, [(c[0] + 1, c[1], None, None) for c in info]) + done(token, more, len(info))
        m = re.match(r'INSERT\s+BULK\s+\[?([^\s\[\](]+)\]?\s*\((.*)\)', stmt, I)
        if m:
            self.bulk = m.group(1)
            return done(token, more)
        cur = self.db.execute(translate(stmt), params if '@' in stmt else ())
        if cur.description is None:
            return done(token, more, cur.rowcount if cur.rowcount >= 0 else None)
        rows = [] if self.fmtonly else cur.fetchall()
        m = re.search(r'\bFROM\s+\[?(\w+)\]?', stmt, I)
        decl = {c[1].lower(): c[2] for c in self.db.execute('PRAGMA table_info([%s])' % m.group(1))} if m else {}
        cols = []
        for i, d in enumerate(cur.description):
            kind, size = type_of_decl(decl[d[0].lower()]) if d[0].lower() in decl else type_of_values([r[i] for r in rows])
            cols.append((d[0], kind, size))
        return result_set(cols, rows) + done(token, more, len(rows))

    def bulk_load(self, b):
        """The rows SqlBulkCopy sends after 'insert bulk': COLMETADATA, ROW tokens, DONE."""
        table, self.bulk = self.bulk, None
        if table is None or b[0] != 0x81:
            return message(4022, 'Bulk load data was expected but not sent.') + done(status=2)
        cols, p = [], 3
        for _ in range(u16(b, 1)):
            ti, p = read_type(b, p + 6)
            cols.append((b[p + 1:p + 1 + 2 * b[p]].decode('utf-16-le'), ti))
            p += 1 + 2 * b[p]
        rows = []
        while b[p] == 0xD1:
            p, row = p + 1, []
            for _, ti in cols:
                value, p = read_value(b, p, ti)
                row.append(value)
            rows.append(row)
        sql = 'INSERT INTO [%s] (%s) VALUES (%s)' % (table, ','.join('[%s]' % c[0] for c in cols), ','.join('?' * len(cols)))
        try:
            self.db.executemany(sql, rows)
        except sqlite3.Error as e:
            return message(2627 if 'UNIQUE' in str(e) else 4866, str(e)) + done(status=2)
        return done(count=len(rows))


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True

    def path(self, name):
        return os.path.join(self.folder, name + '.sqlite')

    def exists(self, name):
        return name.lower() == 'master' or os.path.exists(self.path(name))

    def db_id(self, name):
        if name is None or not self.exists(name):
            return None
        names = sorted(f[:-7].lower() for f in os.listdir(self.folder) if f.endswith('.sqlite'))
        return 1 if name.lower() == 'master' else 5 + names.index(name.lower())

    def open(self, name):
        con = sqlite3.connect(':memory:' if name.lower() == 'master' else self.path(name),
                              isolation_level=None, check_same_thread=False, timeout=30)
        con.create_function('DB_ID', 1, self.db_id)
        return con


def main():
    ap = argparse.ArgumentParser(description='SQL Server stand-in on SQLite')
    ap.add_argument('--port', type=int, default=14330)
    ap.add_argument('--data', required=True, help='folder for the databases (one SQLite file each)')
    ap.add_argument('--user', required=True)
    ap.add_argument('--password', required=True)
    a = ap.parse_args()
    os.makedirs(a.data, exist_ok=True)
    server = Server(('127.0.0.1', a.port), Session)
    server.folder, server.user, server.password = a.data, a.user, a.password
    server.serve_forever()


if __name__ == '__main__':
    main()
