#!/usr/bin/env python3
# Stand-in for Microsoft SQL Server: speaks just enough TDS on 127.0.0.1 for System.Data.SqlClient
# to run DbClass's own statements against a catalogue loaded from a JSON file.
# Usage: python3 stubs/sqlserver.py stubs/databases.json PORT [VERSION]
import itertools, json, re, socket, socketserver, struct, sys, threading

dbs = json.load(open(sys.argv[1]))
ver = [int(x) for x in (sys.argv[3] if len(sys.argv) > 3 else '15.0.2000').split('.')]
conns = {}  # spid -> [database, socket]
spids = itertools.count(51)
lock = threading.Lock()
COLL = bytes.fromhex('0904d00034')


def u16(n): return struct.pack('<H', n)
def bv(s): return bytes([len(s)]) + s.encode('utf-16le')
def uv(s): return u16(len(s)) + s.encode('utf-16le')
def tok(t, body): return bytes([t]) + u16(len(body)) + body
def done(status=0, count=0): return b'\xfd' + struct.pack('<HHQ', status, 0, count)


def error(num, msg):
	return tok(0xaa, struct.pack('<iBB', num, 1, 16) + uv(msg) + bv('stub') + bv('') + struct.pack('<i', 1)) + done(2)


def result(cols, rows):
	out = b'\x81' + u16(len(cols))
	for name in cols:
		out += struct.pack('<IH', 0, 0) + (b'\xe7' + u16(256) + COLL if name == 'database_name' else b'\x38') + bv(name)
	for row in rows:
		out += b'\xd1' + b''.join(u16(2 * len(v)) + v.encode('utf-16le') if isinstance(v, str) else struct.pack('<i', v) for v in row)
	return out + done(0x10, len(rows))


def answer(sql, me, params):
	if 'from dbo.sysdatabases' in sql:
		states = set(re.findall(r"DATABASEPROPERTY\(name, N'(\w+)'\)", sql))
		return result(['database_name', 'HasProblem'], [(n, int(bool(states & set(d.get('states', []))))) for n, d in dbs.items()])
	m = re.search(r"from \[(.*)\]\.dbo\.sysobjects where name='(.*)'", sql)
	if m:
		name = m[1].replace(']]', ']')
		if name not in dbs:
			return error(911, "Database '%s' does not exist." % name)
		return result(['X'], [(dbs[name].get('objects', []).count(m[2]),)])
	if 'from master.dbo.sysprocesses where dbid = db_id(@db)' in sql:
		return result(['spid'], [(s,) for s, c in conns.items() if c[0] == params['@db']])
	m = re.fullmatch(r'kill (\d+);', sql)
	if m:
		spid = int(m[1])
		if spid == me:
			return error(6104, 'Cannot use KILL to kill your own process.')
		if spid not in conns:
			return error(6106, 'Process ID %d is not an active process ID.' % spid)
		s = conns.pop(spid)[1]
		s.shutdown(socket.SHUT_RDWR)
		s.close()
		return done()
	m = re.fullmatch(r'DROP DATABASE \[(.*)\]', sql)
	if m:
		name = m[1].replace(']]', ']')
		if name not in dbs:
			return error(3701, "Cannot drop the database '%s', because it does not exist." % name)
		if any(c[0] == name for c in conns.values()):
			return error(3702, 'Cannot drop database "%s" because it is currently in use.' % name)
		del dbs[name]
		return done()
	return error(102, 'Not supported: ' + sql)


def recv(s, n):
	b = b''
	while len(b) < n:
		c = s.recv(n - len(b))
		if not c:
			raise EOFError
		b += c
	return b


def read(s):
	data = b''
	while True:
		h = recv(s, 8)
		data += recv(s, struct.unpack('>H', h[2:4])[0] - 8)
		if h[1] & 1:
			return h[0], data


def send(s, out):
	for n, i in enumerate(range(0, len(out), 4088)):
		part = out[i:i + 4088]
		s.sendall(struct.pack('>BBHHBB', 4, i + 4088 >= len(out), len(part) + 8, 0, n + 1 & 255, 0) + part)


def prelogin():
	opts = [(0, bytes(ver[:2]) + struct.pack('>HH', ver[2], 0)), (1, b'\2'), (2, b'\0'), (4, b'\0')]
	head, body = b'', b''
	for t, v in opts:
		head += struct.pack('>BHH', t, 5 * len(opts) + 1 + len(body), len(v))
		body += v
	return head + b'\xff' + body


def rpc(data):
	i = struct.unpack_from('<I', data)[0] + 6  # ALL_HEADERS, 0xFFFF, proc id, flags
	names, vals = [], []
	while i < len(data):
		n = data[i]
		names.append(data[i + 1:i + 1 + 2 * n].decode('utf-16le'))
		i += 2 + 2 * n + 8  # status, type, max length, collation
		n = struct.unpack_from('<H', data, i)[0]
		vals.append(data[i + 2:i + 2 + n].decode('utf-16le'))
		i += 2 + n
	return vals[0], dict(zip(names, vals))


class Handler(socketserver.BaseRequestHandler):
	def handle(self):
		s, me = self.request, None
		try:
			while True:
				kind, data = read(s)
				with lock:
					if kind == 0x12:
						out = prelogin()
					elif kind == 0x10:
						off, n = struct.unpack_from('<HH', data, 68)
						db = data[off:off + 2 * n].decode('utf-16le') or 'master'
						me = next(spids)
						conns[me] = [db, s]
						out = (tok(0xe3, b'\x07\x05' + COLL + b'\0') + tok(0xe3, b'\x01' + bv(db) + bv('master'))
							+ tok(0xad, b'\x01' + struct.pack('>I', 0x74000004) + bv('stub') + bytes(ver[:2]) + struct.pack('>H', ver[2])) + done())
					elif kind == 1:
						out = answer(data[struct.unpack_from('<I', data)[0]:].decode('utf-16le'), me, {})
					else:
						sql, params = rpc(data)
						out = answer(sql, me, params)
				send(s, out)
		except (OSError, EOFError):
			pass
		finally:
			conns.pop(me, None)


server = socketserver.ThreadingTCPServer(('127.0.0.1', int(sys.argv[2])), Handler)
server.daemon_threads = True
print(server.server_address[1], flush=True)
server.serve_forever()
