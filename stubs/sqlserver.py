#!/usr/bin/env python3
# Stand-in for Microsoft SQL Server (stub): speaks TDS 7.4 as far as the FreeTDS ODBC driver needs it
# (prelogin without encryption, login, SQL batch, RPC sp_executesql, attention) and lets SQLite store and
# compute everything, in one database in memory made at start from stubs/sqlserver.sql.
# Usage: python3 stubs/sqlserver.py <port>   (listens on 127.0.0.1 only, serves until stopped)
import os, re, socketserver, sqlite3, struct, sys, threading

COLLATION = bytes.fromhex("0904d00034")
RETURNSTATUS = b"\x79" + struct.pack("<i", 0)
INT, TEXT, BLOB = 0, 1, 2


def b_varchar(s):
    return bytes([len(s)]) + s.encode("utf-16-le")


def us_varchar(s):
    return struct.pack("<H", len(s)) + s.encode("utf-16-le")


def token(kind, body):
    return bytes([kind]) + struct.pack("<H", len(body)) + body


def done(kind=0xFD, status=0x01, count=None):
    if count is not None:
        status |= 0x10
    return bytes([kind]) + struct.pack("<HHQ", status, 0xC1, count or 0)


def message(kind, number, text, state=1, klass=0):
    return token(kind, struct.pack("<iBB", number, state, klass) + us_varchar(text)
                 + b_varchar("sqlserver-stub") + b_varchar("") + struct.pack("<i", 1))


def envchange(kind, new, old):
    return token(0xE3, bytes([kind]) + b_varchar(new) + b_varchar(old))


def plp(data):
    if data is None:
        return b"\xff" * 8
    out = struct.pack("<Q", len(data))
    if data:
        out += struct.pack("<I", len(data)) + data
    return out + b"\0\0\0\0"


def result_set(names, rows):
    """COLMETADATA and ROW tokens: integers as bigint, blobs as VARBINARY(MAX), all else NVARCHAR(MAX)."""
    kinds = []
    for i in range(len(names)):
        values = [r[i] for r in rows if r[i] is not None]
        kinds.append(BLOB if any(isinstance(v, bytes) for v in values)
                     else INT if values and all(isinstance(v, int) for v in values) else TEXT)
    meta = struct.pack("<BH", 0x81, len(names))
    for name, kind in zip(names, kinds):
        info = {INT: b"\x26\x08", TEXT: b"\xe7\xff\xff" + COLLATION, BLOB: b"\xa5\xff\xff"}[kind]
        meta += struct.pack("<IH", 0, 0x0001) + info + b_varchar(name)
    out = [meta]
    for row in rows:
        data = b"\xd1"
        for value, kind in zip(row, kinds):
            if kind == INT:
                data += b"\0" if value is None else b"\x08" + struct.pack("<q", value)
            elif kind == BLOB:
                data += plp(value)
            else:
                data += plp(None if value is None else str(value).encode("utf-16-le"))
        out.append(data)
    return b"".join(out)


def split_statements(batch):
    """One statement a line; a line break inside a quoted value stays in its statement."""
    return [s.strip() for s in re.findall(r"(?:'(?:[^']|'')*'|[^'\n])+", batch) if s.strip()]


def parse_args(text):
    args = []
    for quoted, bare in re.findall(r"'((?:[^']|'')*)'|([^,\s]+)", text):
        if bare:
            args.append(None if bare.upper() == "NULL" else int(bare) if re.fullmatch(r"-?\d+", bare) else bare)
        else:
            args.append(quoted.replace("''", "'"))
    return args


def bound(statement, args):
    """The arguments that a statement with ?1, ?2, ... takes (SQLite wants exactly that many)."""
    return args[:max([int(n) for n in re.findall(r"\?(\d+)", statement)], default=0)]


class Database:
    def __init__(self, schema_file):
        text = open(schema_file, encoding="utf-8").read()
        parts = re.split(r"^-- PROCEDURE (\S+)[ \t]*$", text, flags=re.M)
        self.db = sqlite3.connect(":memory:", isolation_level=None, check_same_thread=False)
        self.db.executescript(parts[0])
        self.procedures = {}
        for name, body in zip(parts[1::2], parts[2::2]):
            statements, current = [], ""
            for line in body.splitlines(True):
                current += line
                if sqlite3.complete_statement(current):
                    statements.append(current.strip())
                    current = ""
            self.procedures[self.key(name)] = statements
        self.lock = threading.Lock()

    @staticmethod
    def key(name):
        return re.sub(r"^dbo\.", "", name, flags=re.I).lower()

    def run(self, statement, args, kind):
        cursor = self.db.execute(statement, args)
        if cursor.description is None:
            return done(kind, count=cursor.rowcount if cursor.rowcount >= 0 else None)
        rows = cursor.fetchall()
        return result_set([d[0] for d in cursor.description], rows) + done(kind, count=len(rows))

    def execute_procedure(self, name, args):
        statements = self.procedures.get(self.key(name))
        if statements is None:
            raise sqlite3.Error("Could not find stored procedure '%s'." % name)
        if args and not any(bound(statement, args) for statement in statements):
            raise sqlite3.Error("Procedure %s has no parameters and arguments were supplied." % name)
        for statement in statements[:-1]:
            self.db.execute(statement, bound(statement, args))
        return self.run(statements[-1], bound(statements[-1], args), 0xFF) + RETURNSTATUS + done(0xFE)

    def execute_statement(self, statement, args, kind):
        call = re.match(r"EXEC(?:UTE)?\s+(\S+)\s*(.*)$", statement, re.I | re.S)
        if call:
            return self.execute_procedure(call.group(1), parse_args(call.group(2)))
        top = re.match(r"SELECT\s+TOP\s+(\d+)\s+(.*)$", statement, re.I | re.S)
        if top:
            statement = "SELECT %s LIMIT %s" % (top.group(2), top.group(1))
        return self.run(statement, args, kind)

    def execute(self, statements, args=(), rpc=False):
        """Runs the statements in order; an error rolls back and ends the batch."""
        replies = []
        with self.lock:
            try:
                for statement in statements:
                    replies.append(self.execute_statement(statement, args, 0xFF if rpc else 0xFD))
                if rpc:
                    replies.append(RETURNSTATUS + done(0xFE))
            except sqlite3.Error as e:
                if self.db.in_transaction:
                    self.db.execute("ROLLBACK")
                replies.append(message(0xAA, 50000, str(e), klass=16) + done(0xFE if rpc else 0xFD, status=0x02))
        reply = bytearray(b"".join(replies))
        reply[-12] &= 0xFE  # the last DONE of the reply has "more" cleared
        return bytes(reply)


def read_rpc_params(data):
    """sp_executesql's parameters: statement, definition, then the values (names are empty)."""
    pos, values = 0, []
    while pos < len(data):
        pos += 1 + 2 * data[pos] + 1  # name, status
        kind = data[pos]
        pos += 1
        if kind == 0x63:  # NTEXT
            pos += 4 + 5
            length = struct.unpack_from("<i", data, pos)[0]
            pos += 4
            values.append(data[pos:pos + length].decode("utf-16-le"))
            pos += length
        elif kind == 0xA5:  # VARBINARY(MAX) as PLP: total length, chunks, terminator
            pos += 2 + 8
            value = b""
            while True:
                chunk = struct.unpack_from("<I", data, pos)[0]
                pos += 4
                if chunk == 0:
                    break
                value += data[pos:pos + chunk]
                pos += chunk
            values.append(value)
        else:
            raise ValueError("RPC parameter type 0x%02X is not supported" % kind)
    return values


class Handler(socketserver.BaseRequestHandler):
    packet_size = 4096

    def receive(self):
        kind, data = None, b""
        while True:
            header = self.read(8)
            if not header:
                return None, None
            kind, status, length = struct.unpack(">BBH", header[:4])
            data += self.read(length - 8)
            if status & 0x01:
                return kind, data

    def read(self, n):
        data = b""
        while len(data) < n:
            chunk = self.request.recv(n - len(data))
            if not chunk:
                return b""
            data += chunk
        return data

    def send(self, payload):
        size = self.packet_size - 8
        for number, start in enumerate(range(0, max(len(payload), 1), size)):
            part = payload[start:start + size]
            last = start + size >= len(payload)
            self.request.sendall(struct.pack(">BBHHBB", 0x04, 1 if last else 0, len(part) + 8, 0, (number + 1) % 256, 0)
                                 + part)

    def handle(self):
        database = self.server.database
        while True:
            kind, data = self.receive()
            if kind is None:
                return
            if kind == 0x12:  # prelogin: version, no encryption, no instance, no MARS
                options = [(0, b"\x0f\x00\x07\xd0\x00\x00"), (1, b"\x02"), (2, b"\x00"), (4, b"\x00")]
                table, body, offset = b"", b"", 5 * len(options) + 1
                for option, value in options:
                    table += struct.pack(">BHH", option, offset + len(body), len(value))
                    body += value
                self.send(table + b"\xff" + body)
            elif kind == 0x10:  # login: every login is accepted
                self.send(envchange(1, "web", "master") + message(0xAB, 5701, "Changed database context to 'web'.")
                          + token(0xE3, b"\x07\x05" + COLLATION + b"\x00")
                          + envchange(2, "us_english", "") + message(0xAB, 5703, "Changed language setting to us_english.")
                          + token(0xAD, b"\x01" + bytes.fromhex("74000004") + b_varchar("sqlserver-stub") + b"\x0f\x00\x07\xd0")
                          + envchange(4, "4096", "4096") + done(status=0))
            elif kind == 0x01:  # SQL batch after ALL_HEADERS
                skip = struct.unpack_from("<I", data, 0)[0]
                self.send(database.execute(split_statements(data[skip:].decode("utf-16-le"))))
            elif kind == 0x03:  # RPC: sp_executesql with @P1, @P2, ... bound by position
                skip = struct.unpack_from("<I", data, 0)[0]
                params = read_rpc_params(data[skip + 6:])
                self.send(database.execute([params[0]], params[2:], rpc=True))
            elif kind == 0x06:  # attention
                self.send(done(status=0x20))


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True


if __name__ == "__main__":
    server = Server(("127.0.0.1", int(sys.argv[1])), Handler)
    server.database = Database(os.path.join(os.path.dirname(os.path.abspath(__file__)), "sqlserver.sql"))
    print("listening on 127.0.0.1:%s" % sys.argv[1], flush=True)
    server.serve_forever()
