#!/usr/bin/env python3
"""Stand-in for SQL Server: listens on 127.0.0.1:1433, speaks as much TDS as Mono's SqlClient uses and hands the SQL to SQLite.

Usage: sqlserver.py DATABASE_FILE SCRIPT.sql... The T-SQL scripts are split on GO; their tables are created where the
database file is new, and each CREATE PROCEDURE is kept as its name and body, which a call runs with its parameters."""
import datetime, os, re, socketserver, sqlite3, struct, sys, uuid

sqlite3.register_converter("bit", lambda value: bool(int(value)))
sqlite3.register_converter("uniqueidentifier", lambda value: uuid.UUID(value.decode()))
PROCEDURES = {}
COLLATION = bytes.fromhex("0904d00034")
# Column TYPE_INFO for each Python type SQLite gives back: bit, uniqueidentifier, bigint, float, nvarchar(4000).
TYPE_INFO = {bool: b"\x68\x01", uuid.UUID: b"\x24\x10", int: b"\x26\x08", float: b"\x6d\x08", str: b"\xe7\x40\x1f" + COLLATION}


def token(kind, body):
    return struct.pack("<BH", kind, len(body)) + body


def b_varchar(text):
    return bytes([len(text)]) + text.encode("utf-16-le")


def done(status, count=0):
    return struct.pack("<BHHQ", 0xFD, status, 0xC1, count)


def error(message):
    return token(0xAA, struct.pack("<iBBH", 50000, 1, 16, len(message)) + message.encode("utf-16-le")
                 + b_varchar("sqlserver") + b_varchar("") + struct.pack("<i", 1)) + done(0x02)


# PRELOGIN options VERSION, ENCRYPTION (0x02: not supported, so no TLS) and MARS (off), then their values.
PRELOGIN = bytes.fromhex("000010000601001600010400170001ff" "0f0007d00000" "02" "00")
LOGIN = (token(0xE3, b"\x07\x05" + COLLATION + b"\x00")
         + token(0xAD, b"\x01" + bytes.fromhex("74000004") + b_varchar("SQL Server") + bytes([15, 0, 7, 208])) + done(0))


def read_value(data, pos):
    """Reads one RPC parameter's TYPE_INFO and value; gives the value as SQLite stores it, and the position after it."""
    kind = data[pos]
    if kind == 0xE7:
        maxlen = struct.unpack_from("<H", data, pos + 1)[0]
        pos += 8
        if maxlen != 0xFFFF:
            length = struct.unpack_from("<H", data, pos)[0]
            if length == 0xFFFF:
                return None, pos + 2
            return data[pos + 2:pos + 2 + length].decode("utf-16-le"), pos + 2 + length
        if struct.unpack_from("<Q", data, pos)[0] == 0xFFFFFFFFFFFFFFFF:
            return None, pos + 8
        pos, raw = pos + 8, b""
        while True:
            length = struct.unpack_from("<I", data, pos)[0]
            raw, pos = raw + data[pos + 4:pos + 4 + length], pos + 4 + length
            if not length:
                return raw.decode("utf-16-le"), pos
    pos += 4 if kind in (0x6A, 0x6C) else 2
    scale, length = data[pos - 1], data[pos]
    raw, pos = data[pos + 1:pos + 1 + length], pos + 1 + length
    if not length:
        return None, pos
    if kind == 0x24:
        return str(uuid.UUID(bytes_le=raw)), pos
    if kind in (0x6A, 0x6C):
        return (1 if raw[0] else -1) * int.from_bytes(raw[1:], "little") / 10 ** scale, pos
    if kind == 0x6F:
        days, ticks = struct.unpack("<iI", raw)
        return (datetime.datetime(1900, 1, 1) + datetime.timedelta(days=days, milliseconds=ticks * 10 / 3)).isoformat(" "), pos
    return int.from_bytes(raw, "little", signed=True), pos


def encode(value, kind):
    if kind is str:
        if value is None:
            return b"\xff\xff"
        raw = str(value).encode("utf-16-le")
        return struct.pack("<H", len(raw)) + raw
    if value is None:
        return b"\x00"
    raw = {bool: lambda: bytes([value]), uuid.UUID: lambda: value.bytes_le, int: lambda: struct.pack("<q", value),
           float: lambda: struct.pack("<d", value)}[kind]()
    return bytes([len(raw)]) + raw


def result_set(description, rows):
    kinds = []
    for column in range(len(description)):
        types = {type(row[column]) for row in rows if row[column] is not None}
        kinds.append(float if float in types else types.pop() if len(types) == 1 and types <= TYPE_INFO.keys() else str)
    data = struct.pack("<BH", 0x81, len(kinds))
    for (name, *_), kind in zip(description, kinds):
        data += struct.pack("<IH", 0, 1) + TYPE_INFO[kind] + b_varchar(name)
    for row in rows:
        data += b"\xd1" + b"".join(encode(value, kind) for value, kind in zip(row, kinds))
    return data + done(0x10, len(rows))


class Connection(socketserver.StreamRequestHandler):
    def handle(self):
        self.db = sqlite3.connect(sys.argv[1], isolation_level=None, detect_types=sqlite3.PARSE_DECLTYPES, timeout=30)
        while True:
            kind, data = self.receive()
            if kind is None:
                return
            if kind == 0x12:
                self.send(PRELOGIN)
            elif kind == 0x10:
                self.send(LOGIN)
            elif kind == 0x01:
                self.send(self.run(data[struct.unpack_from("<I", data)[0]:].decode("utf-16-le"), {}))
            elif kind == 0x03:
                self.send(self.call(data))
            elif kind == 0x06:
                self.send(done(0x20))

    def receive(self):
        data = b""
        while True:
            header = self.rfile.read(8)
            if len(header) < 8:
                return None, None
            kind, status, length = struct.unpack(">BBH", header[:4])
            data += self.rfile.read(length - 8)
            if status & 1:
                return kind, data

    def send(self, data):
        for start in range(0, max(len(data), 1), 4088):
            part = data[start:start + 4088]
            self.wfile.write(struct.pack(">BBHHBB", 4, start + 4088 >= len(data), len(part) + 8, 0, 1, 0) + part)

    def call(self, data):
        """Runs an RPC: a kept procedure with its parameters, or sp_executesql (statement, declarations, values)."""
        pos = struct.unpack_from("<I", data)[0]
        length = struct.unpack_from("<H", data, pos)[0]
        if length == 0xFFFF:
            name, pos = "sp_executesql" if struct.unpack_from("<H", data, pos + 2)[0] == 10 else "", pos + 6
        else:
            name, pos = data[pos + 2:pos + 2 + 2 * length].decode("utf-16-le"), pos + 4 + 2 * length
        parameters = []
        while pos < len(data):
            length = data[pos]
            key, status = data[pos + 1:pos + 1 + 2 * length].decode("utf-16-le").lstrip("@"), data[pos + 1 + 2 * length]
            value, pos = read_value(data, pos + 2 + 2 * length)
            parameters.append((key, None if status & 0x02 else value))
        name = name.lower().split(".")[-1]
        if name == "sp_executesql":
            return self.run(parameters[0][1], dict(parameters[2:]))
        if name not in PROCEDURES:
            return error("Could not find stored procedure '%s'." % name)
        return self.run(PROCEDURES[name], dict(parameters))

    def run(self, sql, values):
        try:
            cursor = self.db.execute(sql, {key: values.get(key) for key in re.findall(r"@(\w+)", sql)})
            if cursor.description:
                return result_set(cursor.description, cursor.fetchall())
            return done(0x10, max(cursor.rowcount, 0))
        except sqlite3.Error as e:
            return error(str(e))


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True


if __name__ == "__main__":
    new = not os.path.exists(sys.argv[1])
    db = sqlite3.connect(sys.argv[1], isolation_level=None)
    for path in sys.argv[2:]:
        for batch in re.split(r"^\s*GO\s*$", open(path).read(), flags=re.M | re.I):
            procedure = re.search(r"CREATE\s+PROC(?:EDURE)?\s+(?:dbo\.)?(\w+).*?\bAS\b(.*)", batch, re.S | re.I)
            if procedure:
                PROCEDURES[procedure.group(1).lower()] = procedure.group(2).strip()
            elif new:
                db.executescript(batch)
    Server(("127.0.0.1", 1433), Connection).serve_forever()
