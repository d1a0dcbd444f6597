"""Stand-in for SQL Server: python3 stubs/sqlserver.py PORT DBFILE. A TDS 7.4 server on 127.0.0.1 for
the SqlClient calls of SynRet; SQLite runs the SQL, one connection per client (#temp tables are SQLite
temp tables); IF, BEGIN..END, TRY..CATCH, transactions and variables run here. Datetimes are
'yyyy-mm-dd hh:mi:ss' text.
"""
import re
import socketserver
import sqlite3
import struct
import sys

COLLATION = b'\x09\x04\xd0\x00\x34'
TOKEN = re.compile(r"\s+|--[^\n]*|/\*.*?\*/|([Nn]?'(?:[^']|'')*'|\[[^\]]*\]|@@?\w+|#\w+|[\w.]+|<>|[<>!]=|.)", re.S)
STARTERS = {'SELECT', 'INSERT', 'UPDATE', 'DELETE', 'CREATE', 'DROP', 'IF', 'BEGIN', 'END', 'COMMIT',
            'ROLLBACK', 'DECLARE', 'SET', 'RAISERROR', 'EXEC'}
TRAN = ('TRAN', 'TRANSACTION')
SYS_OBJECTS = ("(SELECT name AS object_id, 'U' AS type FROM sqlite_master WHERE type = 'table' "
               "UNION ALL SELECT name, 'U' FROM sqlite_temp_master WHERE type = 'table')")
REPLACED = {'SYS.OBJECTS': SYS_OBJECTS, 'ISNULL': 'IFNULL', '@@TRANCOUNT': 'TRANCOUNT()'}


def split(sql):
    """Cuts a batch into statements: each starts at a keyword outside parentheses and literals."""
    statements, depth = [[]], 0
    for tok in filter(None, TOKEN.findall(sql)):
        if tok == ';' or depth == 0 and tok.upper() in STARTERS and not (
                tok.upper() == 'SELECT' and words(statements[-1])[0] == 'INSERT'):
            statements.append([])
        if tok != ';':
            statements[-1].append(tok)
        depth += (tok == '(') - (tok == ')')
    return [s for s in statements if s]


def words(statement):
    return [w.upper() for w in statement[:2]] + ['', '']


def b_varchar(text):
    return bytes([len(text)]) + text.encode('utf-16le')


def done(status, count=0):
    return b'\xfd' + struct.pack('<HHQ', status, 0, count)


def error(message):
    body = struct.pack('<iBBH', 50000, 1, 16, len(message)) + message.encode('utf-16le') + b'\0\0' + struct.pack('<i', 1)
    return b'\xaa' + struct.pack('<H', len(body)) + body + done(2)


def is_int(values):
    """INT for a column of 32-bit integers; all else, reals too, goes as NVARCHAR(4000) text."""
    values = [v for v in values if v is not None]
    return values and all(type(v) is int and -2 ** 31 <= v < 2 ** 31 for v in values)


def value_bytes(integer, value):
    if value is None:
        return b'\0' if integer else b'\xff\xff'
    if integer:
        return b'\x04' + struct.pack('<i', value)
    text = str(value).encode('utf-16le')
    return struct.pack('<H', len(text)) + text


class Reader:
    def __init__(self, data, pos):
        self.data, self.pos = data, pos

    def take(self, n):
        self.pos += n
        return self.data[self.pos - n:self.pos]

    def number(self, fmt):
        return struct.unpack('<' + fmt, self.take(struct.calcsize(fmt)))[0]

    def b_varchar(self):
        return self.take(2 * self.number('B')).decode('utf-16le')

    def type_info(self):
        kind = self.number('B')
        if kind == 0x26:
            self.take(1)
        elif kind in (0xe7, 0xef) and self.number('H') != 0xffff:
            self.take(5)
        else:
            raise sqlite3.OperationalError('Unsupported TDS type 0x%02x' % kind)
        return kind

    def value(self, kind):
        if kind == 0x26:
            size = self.number('B')
            return int.from_bytes(self.take(size), 'little', signed=True) if size else None
        size = self.number('H')
        return None if size == 0xffff else self.take(size).decode('utf-16le')


class Session(socketserver.StreamRequestHandler):
    def handle(self):
        self.db = sqlite3.connect(sys.argv[2], isolation_level=None, timeout=30)
        for name, args, function in (('CONVERT', -1, lambda kind, value, *style: value),
                                     ('OBJECT_ID', 1, self.object_id), ('TRANCOUNT', 0, lambda: self.trancount),
                                     ('ERROR_MESSAGE', 0, lambda: self.last_error),
                                     ('ERROR_SEVERITY', 0, lambda: 16), ('ERROR_STATE', 0, lambda: 1)):
            self.db.create_function(name, args, function)
        self.trancount, self.last_error, self.fmtonly, self.nocount, self.bulk_table = 0, None, False, False, None
        while True:
            kind, data, status = None, b'', 0
            while not status & 1:
                header = self.rfile.read(8)
                if len(header) < 8:
                    return
                kind, status, length = struct.unpack('>BBH', header[:4])
                data += self.rfile.read(length - 8)
            try:
                if kind == 0x12:
                    reply = struct.pack('>BHHBHH', 0, 11, 6, 1, 17, 1) + b'\xff' + bytes([15, 0, 7, 208, 0, 0, 2])
                elif kind == 0x10:
                    ack = b'\x01\x74\x00\x00\x04' + b_varchar('SQL stand-in') + bytes([15, 0, 7, 208])
                    reply = b'\xe3\x08\x00\x07\x05' + COLLATION + b'\0\xad' + struct.pack('<H', len(ack)) + ack + done(0)
                elif kind == 0x06:
                    reply = done(0x20)
                elif kind == 0x07:
                    reply = self.bulk_load(Reader(data, 1))
                elif kind == 0x03:
                    reply = self.rpc(Reader(data, struct.unpack('<I', data[:4])[0]))
                else:
                    reply = self.batch(data[struct.unpack('<I', data[:4])[0]:].decode('utf-16le'), {})
            except sqlite3.Error as e:
                reply = error(str(e))
            for start in range(0, len(reply), 4088):
                chunk = reply[start:start + 4088]
                self.wfile.write(struct.pack('>BBHI', 4, start + 4088 >= len(reply), len(chunk) + 8, 0) + chunk)

    def rpc(self, reader):
        if reader.number('H') != 0xffff or reader.number('H') != 10:
            raise sqlite3.OperationalError('Only sp_executesql is supported')
        reader.take(2)
        values = []
        while reader.pos < len(reader.data):
            name = reader.b_varchar()
            reader.take(1)
            values.append((name.lstrip('@'), reader.value(reader.type_info())))
        return self.batch(values[0][1], dict(values[2:]))

    def bulk_load(self, reader):
        columns = []
        for _ in range(reader.number('H')):
            reader.take(6)
            columns.append((reader.type_info(), '[%s]' % reader.b_varchar().replace(']', ']]')))
        rows = []
        while reader.number('B') == 0xd1:
            rows.append([reader.value(kind) for kind, _ in columns])
        self.db.executemany('INSERT INTO %s (%s) VALUES (%s)' % (
            self.bulk_table, ', '.join(name for _, name in columns), ', '.join('?' * len(columns))), rows)
        return done(0x10, len(rows))

    def batch(self, sql, variables):
        self.out, self.variables = bytearray(), variables
        statements = split(sql)
        try:
            self.run(statements, 0, len(statements))
        except sqlite3.Error as e:
            return bytes(self.out) + error(str(e))
        return bytes(self.out) + done(0)

    def end(self, statements, i):
        """Index after the statement at i, taking in the body of an IF and a whole BEGIN..END block."""
        first, second = words(statements[i])[:2]
        if first == 'IF':
            return self.end(statements, i + 1)
        depth = 0
        for j in range(i, len(statements)):
            first, second = words(statements[j])[:2]
            depth += (first == 'BEGIN' and second not in TRAN) - (first == 'END')
            if depth == 0:
                return j + 1

    def run(self, statements, i, stop):
        while i < stop:
            first, second = words(statements[i])[:2]
            after = self.end(statements, i)
            if first == 'IF':
                if self.query('SELECT CASE WHEN %s THEN 1 ELSE 0 END' % self.sql(statements[i][1:])).fetchone()[0]:
                    self.run(statements, i + 1, after)
            elif first == 'BEGIN' and second == 'TRY':
                catch_end = self.end(statements, after)
                try:
                    self.run(statements, i + 1, after - 1)
                except sqlite3.Error as e:
                    self.last_error = str(e)
                    self.run(statements, after + 1, catch_end - 1)
                after = catch_end
            elif first == 'BEGIN' and second not in TRAN:
                self.run(statements, i + 1, after - 1)
            else:
                self.statement(statements[i], first, second)
            i = after

    def statement(self, tokens, first, second):
        if first == 'SET':
            setattr(self, second.lower(), tokens[2].upper() == 'ON')
        elif first == 'BEGIN':
            if self.trancount == 0:
                self.db.execute('BEGIN')
            self.trancount += 1
        elif first == 'COMMIT':
            self.trancount -= 1
            if self.trancount == 0:
                self.db.execute('COMMIT')
        elif first == 'ROLLBACK':
            if self.db.in_transaction:
                self.db.execute('ROLLBACK')
            self.trancount = 0
        elif first == 'DECLARE':
            self.variables[tokens[1][1:]] = None
        elif first == 'RAISERROR':
            raise sqlite3.OperationalError(self.query('SELECT ' + self.sql(tokens[2:-1])).fetchone()[0])
        elif first == 'EXEC':
            if not second.endswith('SP_TABLECOLLATIONS_100'):
                raise sqlite3.OperationalError('Could not find stored procedure ' + tokens[1])
            table = tokens[2].strip("Nn'").split('.')[-1].strip('[]')
            self.result(self.db.execute('SELECT cid, name, NULL, NULL FROM pragma_table_info(?)', (table,)))
        elif first == 'INSERT' and second == 'BULK':
            self.bulk_table = tokens[2]
        elif first == 'SELECT' and tokens[2:3] == ['=']:
            parts, depth = [[]], 0
            for tok in tokens[1:]:
                if tok == ',' and depth == 0:
                    parts.append([])
                else:
                    parts[-1].append(tok)
                depth += (tok == '(') - (tok == ')')
            row = self.query('SELECT ' + ', '.join(self.sql(part[2:]) for part in parts)).fetchone()
            self.variables.update((part[0][1:], value) for part, value in zip(parts, row))
        else:
            upper = [tok.upper() for tok in tokens]
            if first == 'SELECT' and 'INTO' in upper:
                k = upper.index('INTO')
                tokens = ['CREATE'] + ['TEMP'] * (tokens[k + 1][0] == '#') + ['TABLE', tokens[k + 1], 'AS'] + tokens[:k] + tokens[k + 2:]
            cursor = self.query(self.sql(tokens))
            if cursor.description:
                self.result(cursor)
            elif not self.nocount:
                self.out += done(0x11, max(cursor.rowcount, 0))

    def query(self, sql):
        return self.db.execute(sql, self.variables)

    def sql(self, tokens):
        """T-SQL tokens as SQLite text: N'..' literals, #temp names, ISNULL, @@trancount, sys.objects, and
        the type that opens CONVERT, which SQLite takes as a string."""
        out, i = [], 0
        while i < len(tokens):
            tok, word = tokens[i], tokens[i].upper()
            if word == 'CONVERT' and tokens[i + 1:i + 2] == ['(']:
                comma = tokens.index(',', i)
                out += [tok, '(', "'%s'" % ''.join(tokens[i + 2:comma])]
                i = comma
                continue
            out.append('[%s]' % tok if tok[0] == '#' else tok[1:] if word[:2] == "N'" else REPLACED.get(word, tok))
            i += 1
        return ' '.join(out)

    def object_id(self, name):
        row = self.db.execute('SELECT object_id FROM %s WHERE object_id = ? COLLATE NOCASE' % SYS_OBJECTS,
                              (name.split('.')[-1].strip('[]'),)).fetchone()
        return row and row[0]

    def result(self, cursor):
        rows = [] if self.fmtonly else cursor.fetchall()
        ints = [is_int([row[i] for row in rows]) for i in range(len(cursor.description))]
        self.out += b'\x81' + struct.pack('<H', len(ints))
        for column, integer in zip(cursor.description, ints):
            info = b'\x26\x04' if integer else b'\xe7\x40\x1f' + COLLATION
            self.out += struct.pack('<IH', 0, 9) + info + b_varchar(column[0])
        for row in rows:
            self.out += b'\xd1' + b''.join(value_bytes(integer, value) for integer, value in zip(ints, row))
        self.out += done(0x11, len(rows))


if __name__ == '__main__':
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    socketserver.ThreadingTCPServer.daemon_threads = True
    socketserver.ThreadingTCPServer(('127.0.0.1', int(sys.argv[1])), Session).serve_forever()
