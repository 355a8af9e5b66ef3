#!/usr/bin/env python3
# Stand-in for a MongoDB server (a standalone mongod), as the code's MongoDB.Driver 2.30 reaches it through
# appSetting mongo_connection (mongodb://127.0.0.1:PORT): the file records of attachments, comments and the
# PDF/Excel plug-ins, collection "files" in the database named after the tenant (Obvetro.Workflow.AppService and MelreTix.TaskPlugin Files.cs). It
# speaks the MongoDB wire protocol on loopback (OP_QUERY for the driver's first handshake, OP_MSG after) and
# serves only the commands those calls make: hello/isMaster, ping, buildInfo, insert, find (equality on
# fields, null matching a missing field, $eq, $and), update ($set and $setOnInsert, upsert), delete, getMore,
# killCursors, endSessions. Anything else is refused with the server's error document. Each collection's
# documents are kept in memory and written, as BSON, to DATA_FOLDER/<database>/<collection>.bson after each
# write, and read back at start.
#   mongo_server.py PORT DATA_FOLDER
import itertools
import os
import socketserver
import struct
import sys
import threading
import time

OP_REPLY, OP_QUERY, OP_MSG = 1, 2004, 2013
lock = threading.Lock()


# ---- BSON ----
class Int64(int):
    pass


class ObjectId:
    counter = int.from_bytes(os.urandom(3), "big")
    rand = os.urandom(5)

    def __init__(self, raw=None):
        if raw is None:
            ObjectId.counter = (ObjectId.counter + 1) % 0xFFFFFF
            raw = struct.pack(">I", int(time.time())) + ObjectId.rand + ObjectId.counter.to_bytes(3, "big")
        self.raw = raw

    def __eq__(self, other):
        return isinstance(other, ObjectId) and other.raw == self.raw

    def __hash__(self):
        return hash(self.raw)


class Opaque:
    """A value kept and returned as it came (binary, datetime, timestamp, regex, decimal128...)."""

    def __init__(self, kind, raw):
        self.kind, self.raw = kind, raw

    def __eq__(self, other):
        return isinstance(other, Opaque) and (other.kind, other.raw) == (self.kind, self.raw)

    def __hash__(self):
        return hash((self.kind, self.raw))


def cstring(data, i):
    end = data.index(b"\x00", i)
    return data[i:end].decode("utf-8"), end + 1


def decode(data, i=0, array=False):
    size = struct.unpack_from("<i", data, i)[0]
    end, i, out = i + size - 1, i + 4, []
    while i < end:
        kind = data[i]
        name, i = cstring(data, i + 1)
        if kind == 0x01:
            value, i = struct.unpack_from("<d", data, i)[0], i + 8
        elif kind in (0x02, 0x0D, 0x0E):
            n = struct.unpack_from("<i", data, i)[0]
            value = data[i + 4:i + 3 + n].decode("utf-8") if kind == 0x02 else Opaque(kind, data[i:i + 4 + n])
            i += 4 + n
        elif kind in (0x03, 0x04):
            n = struct.unpack_from("<i", data, i)[0]
            value, i = decode(data, i, kind == 0x04), i + n
        elif kind == 0x05:
            n = struct.unpack_from("<i", data, i)[0]
            value, i = Opaque(kind, data[i:i + 5 + n]), i + 5 + n
        elif kind == 0x07:
            value, i = ObjectId(data[i:i + 12]), i + 12
        elif kind == 0x08:
            value, i = data[i] == 1, i + 1
        elif kind in (0x09, 0x11):
            value, i = Opaque(kind, data[i:i + 8]), i + 8
        elif kind in (0x0A, 0x06):
            value = None
        elif kind == 0x0B:
            _, j = cstring(data, i)
            _, j = cstring(data, j)
            value, i = Opaque(kind, data[i:j]), j
        elif kind == 0x10:
            value, i = struct.unpack_from("<i", data, i)[0], i + 4
        elif kind == 0x12:
            value, i = Int64(struct.unpack_from("<q", data, i)[0]), i + 8
        elif kind == 0x13:
            value, i = Opaque(kind, data[i:i + 16]), i + 16
        elif kind in (0xFF, 0x7F):
            value = Opaque(kind, b"")
        else:
            raise ValueError("BSON type 0x%02x is not read by this stand-in" % kind)
        out.append((name, value))
    return [v for _, v in out] if array else dict(out)


def encode(doc):
    items = enumerate(doc) if isinstance(doc, list) else doc.items()
    body = b"".join(element(str(k), v) for k, v in items)
    return struct.pack("<i", len(body) + 5) + body + b"\x00"


def element(name, v):
    key = name.encode("utf-8") + b"\x00"
    if isinstance(v, bool):
        return b"\x08" + key + (b"\x01" if v else b"\x00")
    if isinstance(v, Int64) or (isinstance(v, int) and not -2**31 <= v < 2**31):
        return b"\x12" + key + struct.pack("<q", v)
    if isinstance(v, int):
        return b"\x10" + key + struct.pack("<i", v)
    if isinstance(v, float):
        return b"\x01" + key + struct.pack("<d", v)
    if isinstance(v, str):
        s = v.encode("utf-8") + b"\x00"
        return b"\x02" + key + struct.pack("<i", len(s)) + s
    if isinstance(v, dict):
        return b"\x03" + key + encode(v)
    if isinstance(v, list):
        return b"\x04" + key + encode(v)
    if isinstance(v, ObjectId):
        return b"\x07" + key + v.raw
    if v is None:
        return b"\x0A" + key
    if isinstance(v, Opaque):
        return bytes([v.kind]) + key + v.raw
    raise ValueError("cannot write %r as BSON" % (v,))


def now():
    return Opaque(0x09, struct.pack("<q", int(time.time() * 1000)))


# ---- queries and updates ----
class CommandError(Exception):
    def __init__(self, code, name, message):
        super().__init__(message)
        self.code, self.name = code, name


def same(a, b):
    if isinstance(a, dict) and isinstance(b, dict):
        return list(a) == list(b) and all(same(a[k], b[k]) for k in a)
    if isinstance(a, list) and isinstance(b, list):
        return len(a) == len(b) and all(same(x, y) for x, y in zip(a, b))
    numbers = (int, float)
    if isinstance(a, numbers) and isinstance(b, numbers) and not isinstance(a, bool) and not isinstance(b, bool):
        return a == b
    return type(a) is type(b) and a == b


def lookup(doc, path):
    for part in path.split("."):
        if not isinstance(doc, dict) or part not in doc:
            return False, None
        doc = doc[part]
    return True, doc


def equals(doc, path, wanted):
    found, value = lookup(doc, path)
    if wanted is None:
        return not found or value is None
    return found and (same(value, wanted) or (isinstance(value, list) and any(same(x, wanted) for x in value)))


def matches(doc, query):
    for key, cond in query.items():
        if key == "$and":
            if not all(matches(doc, q) for q in cond):
                return False
        elif key.startswith("$"):
            raise CommandError(2, "BadValue", "query operator %s is not served by this stand-in" % key)
        elif isinstance(cond, dict) and cond and all(k.startswith("$") for k in cond):
            for op, wanted in cond.items():
                if op != "$eq":
                    raise CommandError(2, "BadValue", "query operator %s is not served by this stand-in" % op)
                if not equals(doc, key, wanted):
                    return False
        elif not equals(doc, key, cond):
            return False
    return True


def assign(doc, path, value):
    parts = path.split(".")
    for part in parts[:-1]:
        doc = doc.setdefault(part, {})
    doc[parts[-1]] = value


def equality_fields(query, into):
    for key, cond in query.items():
        if key == "$and":
            for q in cond:
                equality_fields(q, into)
        elif isinstance(cond, dict) and "$eq" in cond:
            assign(into, key, cond["$eq"])
        elif not key.startswith("$") and not (isinstance(cond, dict) and any(k.startswith("$") for k in cond)):
            assign(into, key, cond)
    return into


def apply_update(doc, update, inserting):
    if not update or not all(k.startswith("$") for k in update):
        raise CommandError(9, "FailedToParse", "only $set/$setOnInsert updates are served by this stand-in")
    for op, fields in update.items():
        if op not in ("$set", "$setOnInsert"):
            raise CommandError(9, "FailedToParse", "update operator %s is not served by this stand-in" % op)
        if op == "$set" or inserting:
            for path, value in fields.items():
                assign(doc, path, value)


# ---- storage ----
class Store:
    def __init__(self, folder):
        self.folder, self.collections, self.cursors, self.next_cursor = folder, {}, {}, 1
        for db in sorted(os.listdir(folder)) if os.path.isdir(folder) else []:
            for name in sorted(os.listdir(os.path.join(folder, db))):
                if name.endswith(".bson"):
                    with open(os.path.join(folder, db, name), "rb") as f:
                        data, docs, i = f.read(), [], 0
                    while i < len(data):
                        docs.append(decode(data, i))
                        i += struct.unpack_from("<i", data, i)[0]
                    self.collections[(db, name[:-5])] = docs

    def docs(self, db, coll):
        return self.collections.setdefault((db, coll), [])

    def save(self, db, coll):
        for part in (db, coll):
            if not part or "/" in part or part.startswith("."):
                raise CommandError(73, "InvalidNamespace", "invalid namespace %s.%s" % (db, coll))
        path = os.path.join(self.folder, db, coll + ".bson")
        os.makedirs(os.path.dirname(path), exist_ok=True)
        with open(path + ".tmp", "wb") as f:
            f.write(b"".join(encode(d) for d in self.docs(db, coll)))
        os.replace(path + ".tmp", path)

    def batch(self, cid, ns, docs, size, key):
        if size is not None and size < len(docs):
            if cid == 0:
                cid, self.next_cursor = self.next_cursor, self.next_cursor + 1
            self.cursors[cid] = (ns, docs[size:])
            docs = docs[:size]
        else:
            self.cursors.pop(cid, None)
            cid = 0
        return {"cursor": {key: docs, "id": Int64(cid), "ns": ns}, "ok": 1.0}


def hello(conn_id):
    return {"helloOk": True, "ismaster": True, "isWritablePrimary": True, "maxBsonObjectSize": 16777216,
            "maxMessageSizeBytes": 48000000, "maxWriteBatchSize": 100000, "localTime": now(),
            "logicalSessionTimeoutMinutes": 30, "connectionId": conn_id, "minWireVersion": 0,
            "maxWireVersion": 17, "readOnly": False, "ok": 1.0}


def command(store, cmd, conn_id):
    name = next(iter(cmd))
    db = cmd.get("$db", "admin")
    lname = name.lower()
    if lname in ("hello", "ismaster"):
        return hello(conn_id)
    if lname == "ping":
        return {"ok": 1.0}
    if lname == "buildinfo":
        return {"version": "6.0.0", "versionArray": [6, 0, 0, 0], "gitVersion": "stand-in", "bits": 64,
                "maxBsonObjectSize": 16777216, "ok": 1.0}
    if lname == "endsessions":
        return {"ok": 1.0}
    with lock:
        if name == "insert":
            coll = cmd["insert"]
            docs = store.docs(db, coll)
            for d in cmd.get("documents", []):
                if "_id" not in d:
                    d = dict([("_id", ObjectId())] + list(d.items()))
                docs.append(d)
            store.save(db, coll)
            return {"n": len(cmd.get("documents", [])), "ok": 1.0}
        if name == "update":
            coll = cmd["update"]
            docs, n, modified, upserted = store.docs(db, coll), 0, 0, []
            for index, u in enumerate(cmd.get("updates", [])):
                hits = [d for d in docs if matches(d, u.get("q", {}))]
                if not u.get("multi"):
                    hits = hits[:1]
                for d in hits:
                    before = encode(d)
                    apply_update(d, u["u"], False)
                    n, modified = n + 1, modified + (encode(d) != before)
                if not hits and u.get("upsert"):
                    d = equality_fields(u.get("q", {}), {})
                    apply_update(d, u["u"], True)
                    if "_id" not in d:
                        d = dict([("_id", ObjectId())] + list(d.items()))
                    docs.append(d)
                    n += 1
                    upserted.append({"index": index, "_id": d["_id"]})
            store.save(db, coll)
            reply = {"n": n, "nModified": modified}
            if upserted:
                reply["upserted"] = upserted
            reply["ok"] = 1.0
            return reply
        if name == "delete":
            coll = cmd["delete"]
            docs, n = store.docs(db, coll), 0
            for d in cmd.get("deletes", []):
                hits = [x for x in docs if matches(x, d.get("q", {}))]
                for x in hits[:1] if d.get("limit") == 1 else hits:
                    docs.remove(x)
                    n += 1
            store.save(db, coll)
            return {"n": n, "ok": 1.0}
        if name == "find":
            for option in ("sort", "projection", "collation", "min", "max", "hint"):
                if cmd.get(option):
                    raise CommandError(2, "BadValue", "find option %s is not served by this stand-in" % option)
            coll = cmd["find"]
            found = [d for d in store.docs(db, coll) if matches(d, cmd.get("filter") or {})][int(cmd.get("skip") or 0):]
            limit = int(cmd.get("limit") or 0)
            if limit:
                found = found[:abs(limit)]
            size = cmd.get("batchSize")
            if cmd.get("singleBatch") or limit < 0:
                size = None
            return store.batch(0, "%s.%s" % (db, coll), found, size, "firstBatch")
        if name == "getMore":
            cid = int(cmd["getMore"])
            if cid not in store.cursors:
                raise CommandError(43, "CursorNotFound", "cursor id %d not found" % cid)
            ns, rest = store.cursors[cid]
            return store.batch(cid, ns, rest, cmd.get("batchSize"), "nextBatch")
        if name == "killCursors":
            ids = [Int64(int(c)) for c in cmd.get("cursors", [])]
            killed = [c for c in ids if store.cursors.pop(int(c), None) is not None]
            return {"cursorsKilled": killed, "cursorsNotFound": [c for c in ids if c not in killed],
                    "cursorsAlive": [], "cursorsUnknown": [], "ok": 1.0}
    raise CommandError(59, "CommandNotFound", "no such command: '%s' (not served by this stand-in)" % name)


def run(store, cmd, conn_id):
    try:
        return command(store, cmd, conn_id)
    except CommandError as e:
        return {"ok": 0.0, "errmsg": str(e), "code": e.code, "codeName": e.name}
    except (KeyError, TypeError, ValueError) as e:
        return {"ok": 0.0, "errmsg": "bad command: %r" % (e,), "code": 9, "codeName": "FailedToParse"}


# ---- wire protocol ----
class Handler(socketserver.BaseRequestHandler):
    connections = itertools.count(1)

    def read(self, n):
        data = b""
        while len(data) < n:
            chunk = self.request.recv(n - len(data))
            if not chunk:
                raise EOFError
            data += chunk
        return data

    def send(self, request_id, op, body):
        self.request.sendall(struct.pack("<iiii", 16 + len(body), request_id + 1, request_id, op) + body)

    def handle(self):
        conn_id = next(Handler.connections)
        store = self.server.store
        try:
            while True:
                length, request_id, _, op = struct.unpack("<iiii", self.read(16))
                data = self.read(length - 16)
                if op == OP_QUERY:
                    collection, i = cstring(data, 4)  # after the flags
                    query = decode(data, i + 8)  # after numberToSkip and numberToReturn
                    query = query.get("$query", query) if "$query" in query else query
                    if not collection.endswith(".$cmd"):
                        reply = {"$err": "OP_QUERY is served for commands only", "code": 352, "ok": 0.0}
                    else:
                        query.setdefault("$db", collection[:-5])
                        reply = run(store, query, conn_id)
                    self.send(request_id, OP_REPLY, struct.pack("<iqii", 0, 0, 0, 1) + encode(reply))
                elif op == OP_MSG:
                    flags, i, cmd = struct.unpack_from("<I", data)[0], 4, None
                    end = len(data) - (4 if flags & 1 else 0)
                    sequences = []
                    while i < end:
                        kind, i = data[i], i + 1
                        if kind == 0:
                            cmd = decode(data, i)
                            i += struct.unpack_from("<i", data, i)[0]
                        else:
                            size = struct.unpack_from("<i", data, i)[0]
                            ident, j = cstring(data, i + 4)
                            docs = []
                            while j < i + size:
                                docs.append(decode(data, j))
                                j += struct.unpack_from("<i", data, j)[0]
                            sequences.append((ident, docs))
                            i += size
                    for ident, docs in sequences:
                        cmd[ident] = docs
                    reply = run(store, cmd, conn_id)
                    if not flags & 2:  # moreToCome: the client wants no reply
                        self.send(request_id, OP_MSG, struct.pack("<IB", 0, 0) + encode(reply))
                else:
                    sys.stderr.write("opcode %d is not served; closing the connection\n" % op)
                    return
        except (EOFError, ConnectionError):
            return


class Server(socketserver.ThreadingTCPServer):
    request_queue_size = 64
    daemon_threads = True
    allow_reuse_address = True


if __name__ == "__main__":
    port, folder = int(sys.argv[1]), sys.argv[2]
    os.makedirs(folder, exist_ok=True)
    server = Server(("127.0.0.1", port), Handler)
    server.store = Store(folder)
    sys.stderr.write("MongoDB stand-in on 127.0.0.1:%d, data in %s\n" % (port, folder))
    server.serve_forever()
