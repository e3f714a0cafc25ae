#!/usr/bin/env python3
"""Stand-in for SQL Server, not SQL Server itself: a small TDS 7.4 server, written from the MS-TDS
open specification, that runs what ClsConexionBD's SqlClient calls send on a SQLite database file.
SQLite does the real work. It serves PRELOGIN (no encryption, no MARS), LOGIN7, SQL batches,
RPC sp_executesql, transaction manager requests and SqlBulkCopy's bulk load, and nothing more.

    python3 stubs/sqlserver.py --port 14330 --database Pruebas --user usuario --password clave --file /tmp/pruebas.db
"""
import argparse
import re
import socketserver
import sqlite3
import struct

COLLATION = bytes.fromhex('0904d00034')  # SQL_Latin1_General_CP1_CI_AS
# Column kinds sent back: bigint, float, nvarchar(max) and varbinary(max).
TYPE_INFO = {'i': b'\x26\x08', 'f': b'\x6d\x08', 's': b'\xe7\xff\xff' + COLLATION, 'b': b'\xa5\xff\xff'}
LONG_TYPES = (0x22, 0x23, 0x63)  # image, text, ntext
BYTE_LENGTH_TYPES = (0x26, 0x68, 0x6D)  # intn, bitn, floatn
UNICODE_TYPES = (0x63, 0xE7, 0xEF)  # ntext, nvarchar, nchar
ANSI_TYPES = (0x23, 0xA7, 0xAF)  # text, varchar, char
FMTONLY = re.compile(r'select @@trancount; SET FMTONLY ON select \* from (.+) SET FMTONLY OFF exec', re.I)
INSERT_BULK = re.compile(r'insert bulk (.+?) \(', re.I)


def b_varchar(text):
  data = text.encode('utf-16-le')
  return bytes([len(data) // 2]) + data


def token(kind, body):
  return bytes([kind]) + struct.pack('<H', len(body)) + body


def envchange(kind, new, old):
  return token(0xE3, bytes([kind]) + new + old)


def done(status, count=None, kind=0xFD):
  return struct.pack('<BHHQ', kind, status | (0x10 if count is not None else 0), 0, count or 0)


def error(number, severity, message):
  text = message.encode('utf-16-le')
  return token(0xAA, struct.pack('<iBBH', number, 1, severity, len(text) // 2) + text
               + b_varchar('sqlserver.py') + b_varchar('') + struct.pack('<i', 1))


def column_kind(values):
  kinds = {type(v) for v in values}
  for kind, python_type in (('b', bytes), ('s', str), ('f', float), ('i', int)):
    if python_type in kinds:
      return kind
  return 's'


def declared_kind(declared):
  # SQLite's affinity rules, in its order, with binary and image columns taken as blobs.
  for kind, pattern in (('i', 'INT'), ('s', 'CHAR|CLOB|TEXT'), ('b', 'BLOB|BINARY|IMAGE'), ('f', 'REAL|FLOA|DOUB')):
    if re.search(pattern, declared, re.I):
      return kind
  return 's'


def encode(kind, value):
  if kind in 'if':
    return b'\x00' if value is None else b'\x08' + struct.pack('<q' if kind == 'i' else '<d', value)
  if value is None:
    return b'\xff' * 8
  data = value if isinstance(value, bytes) else str(value).encode('utf-16-le' if kind == 's' else 'utf-8')
  # A PLP value: its length, one chunk and the terminator.
  return struct.pack('<QI', len(data), len(data)) + data + (b'\0' * 4 if data else b'')


def result_set(names, kinds, rows, done_kind=0xFD):
  out = b'\x81' + struct.pack('<H', len(names))
  out += b''.join(struct.pack('<IH', 0, 1) + TYPE_INFO[k] + b_varchar(n) for n, k in zip(names, kinds))
  for row in rows:
    out += b'\xd1' + b''.join(encode(k, v) for k, v in zip(kinds, row))
  return out + done(1, len(rows), done_kind)


def split(sql):
  statements, current = [], ''
  for part in sql.split(';'):
    current += part + ';'
    if sqlite3.complete_statement(current):
      statements.append(current)
      current = ''
  return [s for s in statements + [current] if s.strip('; \t\r\n')]


class Reader:
  def __init__(self, data, pos=0):
    self.data, self.pos = data, pos

  def take(self, size):
    self.pos += size
    return self.data[self.pos - size:self.pos]

  def unpack(self, fmt):
    return struct.unpack(fmt, self.take(struct.calcsize(fmt)))[0]

  def b_varchar(self):
    return self.take(2 * self.unpack('B')).decode('utf-16-le')

  def type_info(self):
    kind = self.unpack('B')
    if kind in BYTE_LENGTH_TYPES:
      return kind, self.unpack('B')
    size = self.unpack('<I' if kind in LONG_TYPES else '<H')
    if kind in UNICODE_TYPES + ANSI_TYPES:  # character types carry a collation
      self.take(5)
    return kind, size

  def value(self, kind, size):
    if kind in BYTE_LENGTH_TYPES:
      data = self.take(self.unpack('B'))
      if not data:
        return None
      if kind == 0x6D:
        return struct.unpack('<d' if len(data) == 8 else '<f', data)[0]
      return int.from_bytes(data, 'little', signed=True)
    if size == 0xFFFF:  # PLP: a total length, then chunks up to a zero-length one
      if self.unpack('<Q') == 0xFFFFFFFFFFFFFFFF:
        return None
      data = b''
      chunk = self.unpack('<I')
      while chunk:
        data += self.take(chunk)
        chunk = self.unpack('<I')
    else:
      long_type = kind in LONG_TYPES
      length = self.unpack('<I' if long_type else '<H')
      if length == (0xFFFFFFFF if long_type else 0xFFFF):
        return None
      data = self.take(length)
    if kind in UNICODE_TYPES:
      return data.decode('utf-16-le')
    return data.decode('cp1252') if kind in ANSI_TYPES else data


class Connection(socketserver.StreamRequestHandler):
  def handle(self):
    self.db = sqlite3.connect(self.server.args.file, isolation_level=None)
    self.packet_size, self.transaction, self.bulk_table = 4096, 0, None
    while True:
      message = self.receive()
      if message is None:
        break
      kind, status, data = message
      if status & 0x08 and self.db.in_transaction:  # reset connection
        self.db.execute('rollback')
      if kind == 18:
        self.send(self.prelogin())
      elif kind == 16:
        reply, ok = self.login(data)
        self.send(reply)
        if not ok:
          break
      elif kind == 7:
        self.respond(self.bulk_load, data)
      elif kind == 6:  # attention: SqlBulkCopy sends one as it ends
        self.send(done(0x20))
      else:
        body = data[struct.unpack_from('<I', data)[0]:]  # past ALL_HEADERS
        if kind == 1:
          self.respond(self.batch, body.decode('utf-16-le'))
        elif kind == 3:
          self.respond(self.rpc, body, final=0xFE)
        elif kind == 14:
          self.respond(self.transaction_request, body)
    self.db.close()

  def receive(self):
    first_status, data = None, b''
    while True:
      header = self.rfile.read(8)
      if len(header) < 8:
        return None
      kind, status, length = struct.unpack('>BBH', header[:4])
      data += self.rfile.read(length - 8)
      first_status = status if first_status is None else first_status
      if status & 1:
        return kind, first_status, data

  def send(self, data):
    step = self.packet_size - 8
    for number, start in enumerate(range(0, len(data), step)):
      chunk = data[start:start + step]
      last = start + step >= len(data)
      self.wfile.write(struct.pack('>BBHHBB', 4, last, len(chunk) + 8, 0, (number + 1) % 256, 0) + chunk)

  def respond(self, work, data, final=0xFD):
    out = []
    try:
      work(out, data)
      if final == 0xFE:
        out.append(b'\x79' + struct.pack('<i', 0))  # RETURNSTATUS
      out.append(done(0, kind=final))
    except sqlite3.Error as e:
      out += [error(50000, 16, str(e)), done(2, kind=final)]
    self.send(b''.join(out))

  def prelogin(self):
    options = [(0, bytes([16, 0, 0, 0, 0, 0])), (1, b'\x02'), (2, b'\x00'), (4, b'\x00')]
    head, data = b'', b''
    for option, value in options:
      head += struct.pack('>BHH', option, 5 * len(options) + 1 + len(data), len(value))
      data += value
    return head + b'\xff' + data

  def login(self, data):
    def field(offset):
      start, length = struct.unpack_from('<HH', data, offset)
      return data[start:start + 2 * length]
    user, database = field(40).decode('utf-16-le'), field(68).decode('utf-16-le')
    # Each password byte has its nibbles swapped and is XORed with 0xA5.
    password = bytes(((b ^ 0xA5) >> 4) | (((b ^ 0xA5) & 0x0F) << 4) for b in field(44)).decode('utf-16-le')
    args = self.server.args
    if (user, password, database) != (args.user, args.password, args.database):
      return error(18456, 14, "Login failed for user '%s'." % user) + done(2), False
    size = str(struct.unpack_from('<I', data, 8)[0])
    ack = token(0xAD, b'\x01\x74\x00\x00\x04' + b_varchar('sqlserver.py') + b'\x10\x00\x00\x00')
    reply = (envchange(1, b_varchar(database), b_varchar('master')) + envchange(7, b'\x05' + COLLATION, b'\x00')
             + ack + envchange(4, b_varchar(size), b_varchar(str(self.packet_size))) + done(0))
    self.packet_size = int(size)
    return reply, True

  def execute(self, out, sql, parameters, done_kind):
    for statement in split(sql):
      cursor = self.db.execute(statement, parameters)
      if cursor.description:
        rows = cursor.fetchall()
        names = [d[0] for d in cursor.description]
        out.append(result_set(names, [column_kind([r[i] for r in rows]) for i in range(len(names))], rows, done_kind))
      else:
        out.append(done(1, cursor.rowcount if cursor.rowcount >= 0 else None, done_kind))

  def batch(self, out, sql):
    fmtonly, insert_bulk = FMTONLY.match(sql), INSERT_BULK.match(sql)
    if fmtonly:
      # SqlBulkCopy's first batch: @@trancount, the table's columns and their collations.
      table = fmtonly.group(1)
      self.db.execute('select * from %s limit 0' % table)
      columns = self.db.execute('pragma table_info(%s)' % table).fetchall()
      out.append(result_set([''], ['i'], [(int(self.db.in_transaction),)]))
      out.append(result_set([c[1] for c in columns], [declared_kind(c[2]) for c in columns], []))
      out.append(result_set(['colid', 'name', 'tds_collation', 'collation'], ['i', 's', 'b', 's'],
                            [(c[0] + 1, c[1], None, None) for c in columns]))
    elif insert_bulk:
      self.bulk_table = insert_bulk.group(1)
    else:
      self.execute(out, sql, {}, 0xFD)

  def bulk_load(self, out, data):
    reader = Reader(data, 1)  # past the COLMETADATA token
    columns = []
    for _ in range(reader.unpack('<H')):
      reader.take(6)
      kind, size = reader.type_info()
      columns.append((reader.b_varchar(), kind, size))
    rows = []
    while reader.data[reader.pos] == 0xD1:
      reader.pos += 1
      rows.append([reader.value(kind, size) for _, kind, size in columns])
    self.db.executemany('insert into %s (%s) values (%s)' % (
      self.bulk_table, ', '.join('[%s]' % c[0] for c in columns), ', '.join('?' * len(columns))), rows)
    out.append(done(0, len(rows)))

  def rpc(self, out, data):
    reader = Reader(data)
    if reader.unpack('<H') == 0xFFFF:
      reader.take(2)  # procedure id: sp_executesql is the only one sent
    reader.take(2)
    parameters = []
    while reader.pos < len(data):
      name = reader.b_varchar()
      reader.take(1)
      parameters.append((name, reader.value(*reader.type_info())))
    self.execute(out, parameters[0][1], {n.lstrip('@'): v for n, v in parameters[2:]}, 0xFF)

  def transaction_request(self, out, data):
    request = struct.unpack_from('<H', data)[0]
    if request == 5:  # begin, with an isolation level and maybe a name
      self.db.execute('begin')
      self.transaction += 1
      out.append(envchange(8, b'\x08' + struct.pack('<Q', self.transaction), b'\x00'))
    elif request in (7, 8):  # commit, rollback
      self.db.execute('commit' if request == 7 else 'rollback')
      out.append(envchange(request + 2, b'\x00', b'\x08' + struct.pack('<Q', self.transaction)))


class Server(socketserver.ThreadingTCPServer):
  allow_reuse_address = True
  daemon_threads = True


if __name__ == '__main__':
  parser = argparse.ArgumentParser(description='SQL Server stand-in over SQLite')
  for option in ('--port', '--database', '--user', '--password', '--file'):
    parser.add_argument(option, required=True, type=int if option == '--port' else str)
  arguments = parser.parse_args()
  server = Server(('127.0.0.1', arguments.port), Connection)
  server.args = arguments
  print('listening on 127.0.0.1,%d' % arguments.port, flush=True)
  server.serve_forever()
