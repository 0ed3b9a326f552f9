#!/usr/bin/python3
# Stand-in for Microsoft SQL Server, for the project's tests and runs (MainLibrary.GetMssqlData,
# Login). It speaks the part of TDS (MS-TDS) that Mono's System.Data.SqlClient uses and hands each
# SQL batch to SQLite, which does the real work. Every result column comes back as nullable NVARCHAR.
# Start (stdlib only, Debian's python):
#   /usr/bin/python3 stubs/SqlServer/sqlserver.py --port 14330 --db /tmp/vault.db \
#       --schema MainLibrary/sql/schema.sql
# Connection string: Data Source=127.0.0.1,14330;User ID=sa;Password=x;Initial Catalog=vault;
# (any user/password is accepted; no encryption).
import argparse, os, re, socket, sqlite3, struct, sys, threading

COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])  # SQL_Latin1_General_CP1_CI_AS
DONE_MORE, DONE_ERROR, DONE_COUNT, DONE_ATTN = 0x01, 0x02, 0x10, 0x20
VERBOSE = False
CURCMD = {'SELECT': 0xC1, 'INSERT': 0xC3, 'DELETE': 0xC4, 'UPDATE': 0xC5}


def bvar(s):   # B_VARCHAR: 1-byte char count + UTF-16LE
    return bytes([len(s)]) + s.encode('utf-16-le')


def usvar(s):  # US_VARCHAR: 2-byte char count + UTF-16LE
    return struct.pack('<H', len(s)) + s.encode('utf-16-le')


class Conn:
    def __init__(self, sock, dbpath):
        self.sock, self.dbpath = sock, dbpath
        self.db = None
        self.tds = 0x74000004
        self.pktsize = 4096
        self.database = 'master'

    def recv(self, n):
        buf = b''
        while len(buf) < n:
            chunk = self.sock.recv(n - len(buf))
            if not chunk:
                raise EOFError
            buf += chunk
        return buf

    def read_message(self):
        """Reassemble one message from packets until the EOM status bit; returns (type, status, data)."""
        data, first = b'', None
        while True:
            typ, status, length = struct.unpack('>BBH', self.recv(4))
            self.recv(4)  # SPID, packet id, window
            data += self.recv(length - 8)
            if first is None:
                first = (typ, status)
            if status & 0x02:  # client abandoned this message (ignore bit)
                data, first = b'', None
            elif status & 0x01 or typ == 6:
                return first[0], first[1], data

    def send(self, payload, typ=4):
        size = max(512, self.pktsize) - 8
        chunks = [payload[i:i + size] for i in range(0, len(payload), size)] or [b'']
        out = bytearray()
        for n, c in enumerate(chunks):
            last = n == len(chunks) - 1
            out += struct.pack('>BBHHBB', typ, 1 if last else 0, len(c) + 8, 0, (n + 1) & 0xFF, 0) + c
        self.sock.sendall(bytes(out))

    # --- tokens ---
    def done(self, status, count=0, curcmd=0, token=0xFD):
        cnt = struct.pack('<Q' if self.tds >= 0x72000000 else '<I', max(count, 0))
        return struct.pack('<BHH', token, status, curcmd) + cnt

    def envchange(self, typ, new, old):
        body = bytes([typ]) + bvar(new) + bvar(old)
        return struct.pack('<BH', 0xE3, len(body)) + body

    def message(self, token, number, cls, text, state=1):
        line = struct.pack('<i' if self.tds >= 0x72000000 else '<H', 1)
        body = (struct.pack('<iBB', number, state, cls) + usvar(text[:4000]) + bvar('sqlserver.py')
                + bvar('') + line)
        return struct.pack('<BH', token, len(body)) + body

    def colmetadata(self, names):
        out = bytearray(struct.pack('<BH', 0x81, len(names)))
        utype = '<I' if self.tds >= 0x72000000 else '<H'
        for name in names:
            out += struct.pack(utype, 0) + struct.pack('<H', 0x0009)  # nullable, updateable unknown
            out += struct.pack('<BH', 0xE7, 8000)
            if self.tds >= 0x71000000:
                out += COLLATION
            out += bvar(name[:128])
        return bytes(out)

    def row(self, values):
        out = bytearray(b'\xD1')
        for v in values:
            if v is None:
                out += b'\xFF\xFF'
            else:
                if isinstance(v, bytes):
                    v = v.hex().upper()
                b = str(v)[:4000].encode('utf-16-le')
                out += struct.pack('<H', len(b)) + b
        return bytes(out)

    # --- messages ---
    def prelogin(self, data):
        opts = [(0, bytes([11, 0, 0x08, 0x34, 0, 0])),  # VERSION 11.0.2100
                (1, b'\x02'),                          # ENCRYPTION: ENCRYPT_NOT_SUP
                (2, b'\x00'),                          # INSTOPT: instance matches
                (3, b''),                              # THREADID
                (4, b'\x00')]                          # MARS off
        off = 5 * len(opts) + 1
        head, body = bytearray(), bytearray()
        for tok, val in opts:
            head += struct.pack('>BHH', tok, off + len(body), len(val))
            body += val
        self.send(bytes(head) + b'\xFF' + bytes(body))

    def login(self, data):
        ver, pkt = struct.unpack_from('<II', data, 4)
        self.tds = min(ver, 0x74000004) if ver >= 0x70000000 else 0x74000004
        if pkt:
            self.pktsize = max(512, min(pkt, 32767))
        ib, cch = struct.unpack_from('<HH', data, 68)
        db = data[ib:ib + 2 * cch].decode('utf-16-le') if cch else ''
        self.database = db or 'master'
        self.db = sqlite3.connect(self.dbpath, timeout=30, isolation_level=None, check_same_thread=False)
        out = bytearray()
        out += self.envchange(1, self.database, 'master')
        out += self.message(0xAB, 5701, 0, "Changed database context to '%s'." % self.database)
        if self.tds >= 0x71000000:
            body = b'\x07' + bytes([5]) + COLLATION + b'\x00'
            out += struct.pack('<BH', 0xE3, len(body)) + body
        out += self.envchange(2, 'us_english', '')
        prog = bvar('Microsoft SQL Server')
        body = b'\x01' + struct.pack('>I', self.tds) + prog + bytes([11, 0, 0x08, 0x34])
        out += struct.pack('<BH', 0xAD, len(body)) + body
        out += self.envchange(4, str(self.pktsize), '4096')
        out += self.done(0)
        self.send(bytes(out))

    def batch(self, data):
        if self.tds >= 0x72000000 and len(data) >= 4:
            total = struct.unpack_from('<I', data)[0]
            if 4 <= total <= len(data):
                data = data[total:]
        sql = data.decode('utf-16-le', 'replace')
        stmts = split_sql(sql)
        out = bytearray()
        if not stmts:
            out += self.done(0)
        for i, st in enumerate(stmts):
            more = DONE_MORE if i < len(stmts) - 1 else 0
            word = (re.match(r'\s*(\w+)', st) or re.match('', '')).group(0).strip().upper()
            if word == 'SET':  # T-SQL session options (SET NOCOUNT ON, ...): nothing for SQLite to do
                out += self.done(more)
                continue
            try:
                cur = self.db.execute(st)
                if cur.description is not None:
                    names = [d[0] for d in cur.description]
                    rows = cur.fetchall()
                    out += self.colmetadata(names)
                    for r in rows:
                        out += self.row(r)
                    out += self.done(more | DONE_COUNT, len(rows), 0xC1)
                elif cur.rowcount >= 0 and word in CURCMD:
                    out += self.done(more | DONE_COUNT, cur.rowcount, CURCMD[word])
                else:
                    out += self.done(more)
            except Exception as e:  # sqlite3.Error, OverflowError, ...
                out += self.message(0xAA, 50000, 16, str(e))
                out += self.done(DONE_ERROR)
                break
        self.send(bytes(out))

    def serve(self):
        try:
            while True:
                typ, status, data = self.read_message()
                if VERBOSE:
                    print('msg type=%d status=%#x len=%d' % (typ, status, len(data)), file=sys.stderr, flush=True)
                if typ == 0x12:
                    self.prelogin(data)
                elif typ == 0x10:
                    self.login(data)
                elif typ == 0x01:
                    self.batch(data)  # status 0x08/0x10 (reset connection): nothing kept between batches
                elif typ == 0x06:
                    self.send(self.done(DONE_ATTN))
                else:
                    self.send(self.message(0xAA, 50000, 16, 'sqlserver.py: TDS message type %d not supported' % typ)
                              + self.done(DONE_ERROR))
        except (EOFError, OSError):
            pass
        except Exception as e:  # malformed input: drop this connection only
            print('sqlserver.py: connection dropped: %r' % e, file=sys.stderr, flush=True)
        finally:
            if self.db is not None:
                self.db.close()
            self.sock.close()


def split_sql(sql):
    """Split a batch into statements at ';' that end a complete SQL statement."""
    stmts, cur = [], ''
    for ch in sql:
        cur += ch
        if ch == ';' and sqlite3.complete_statement(cur):
            if cur.strip(' \t\r\n;'):
                stmts.append(cur)
            cur = ''
    if cur.strip(' \t\r\n;'):
        stmts.append(cur)
    return stmts


def main():
    ap = argparse.ArgumentParser(description='SQL Server (TDS) stand-in backed by SQLite')
    ap.add_argument('--port', type=int, required=True)
    ap.add_argument('--db', required=True)
    ap.add_argument('--schema')
    ap.add_argument('--verbose', action='store_true', help='log each TDS message to stderr')
    a = ap.parse_args()
    global VERBOSE
    VERBOSE = a.verbose
    if a.schema and (not os.path.exists(a.db) or os.path.getsize(a.db) == 0):
        with open(a.schema, encoding='utf-8') as f, sqlite3.connect(a.db) as db:
            db.executescript(f.read())
    srv = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
    srv.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    srv.bind(('127.0.0.1', a.port))
    srv.listen(50)
    print('sqlserver.py listening on 127.0.0.1:%d db=%s' % (a.port, a.db), flush=True)
    try:
        while True:
            s, _ = srv.accept()
            s.setsockopt(socket.IPPROTO_TCP, socket.TCP_NODELAY, 1)
            threading.Thread(target=Conn(s, a.db).serve, daemon=True).start()
    except KeyboardInterrupt:
        pass


if __name__ == '__main__':
    main()
