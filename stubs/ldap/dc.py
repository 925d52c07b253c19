# Stands in for an Active Directory domain controller's LDAP service (one domain an instance):
# simple bind, search with AD's bitwise matching rules, unbind. Usage: dc.py HOST PORT DATAFILE
import socketserver, sys


def ber(tag, body):
    n = len(body)
    size = bytes([n]) if n < 128 else bytes([0x80 | ((n.bit_length() + 7) // 8)]) + n.to_bytes((n.bit_length() + 7) // 8, 'big')
    return bytes([tag]) + size + body


def num(tag, v):
    return ber(tag, v.to_bytes(max(1, (v.bit_length() + 8) // 8), 'big', signed=True))


def tlv(b, i):
    tag, n = b[i], b[i + 1]
    i += 2
    if n & 0x80:
        k = n & 0x7f
        n = int.from_bytes(b[i:i + k], 'big')
        i += k
    return tag, b[i:i + n], i + n


def items(b):
    i, out = 0, []
    while i < len(b):
        tag, v, i = tlv(b, i)
        out.append((tag, v))
    return out


def load(path):
    # One entry a line, attr=value pairs split by ';' (an attribute repeated for more values), the
    # first being dn=...; the line account=DOMAIN\user;password=... names the account that may bind.
    account, entries = None, []
    for line in open(path, encoding='utf-8'):
        line = line.strip()
        if not line or line.startswith('#'):
            continue
        e = {}
        for pair in line.split(';'):
            k, v = pair.split('=', 1)
            e.setdefault(k.lower(), (k, []))[1].append(v)
        if 'account' in e:
            account = (e['account'][1][0].lower(), e['password'][1][0])
        else:
            entries.append(e)
    return account, entries


def values(e, attr):
    return e.get(attr.lower(), ('', []))[1]


def match(f, e):
    tag, v = f
    if tag in (0xa0, 0xa1):
        results = [match(x, e) for x in items(v)]
        return all(results) if tag == 0xa0 else any(results)
    if tag == 0xa2:
        return not match(items(v)[0], e)
    if tag == 0x87:
        return bool(values(e, v.decode()))
    if tag == 0xa3:
        attr, want = [x[1].decode() for x in items(v)]
        return any(x.lower() == want.lower() for x in values(e, attr))
    if tag == 0xa9:
        parts = {t: x.decode() for t, x in items(v)}
        rule, want = parts.get(0x81), int(parts[0x83])
        test = {'1.2.840.113556.1.4.803': lambda x: x & want == want, '1.2.840.113556.1.4.804': lambda x: x & want != 0}.get(rule, lambda x: False)
        return any(test(int(x)) for x in values(e, parts[0x82]))
    return False


def within(dn, base, scope):
    dn, base = dn.lower(), base.lower()
    parent = dn.split(',', 1)[1] if ',' in dn else ''
    return [dn == base, parent == base, not base or dn == base or dn.endswith(',' + base)][scope]


class Handler(socketserver.BaseRequestHandler):
    def handle(self):
        buf, self.bound = b'', False
        while True:
            while len(buf) < 2 or len(buf) < tlv(buf + b'\0' * 6, 0)[2]:
                data = self.request.recv(65536)
                if not data:
                    return
                buf += data
            _, msg, end = tlv(buf, 0)
            buf = buf[end:]
            parts = items(msg)
            mid, (op, body) = int.from_bytes(parts[0][1], 'big'), parts[1]
            if op == 0x42:
                return
            # Other requests (abandon) get no answer.
            reply = {0x60: self.bind, 0x63: self.search}.get(op, lambda body: [])(body)
            self.request.sendall(b''.join(ber(0x30, num(2, mid) + r) for r in reply))

    def result(self, tag, code, text=''):
        return ber(tag, num(0x0a, code) + ber(4, b'') + ber(4, text.encode()))

    def bind(self, body):
        _, name, (kind, password) = items(body)
        self.bound = kind == 0x80 and (name[1].decode().lower(), password.decode()) == ACCOUNT
        return [self.result(0x61, 0 if self.bound else 49, '' if self.bound else '80090308: LdapErr: DSID-0C09042A, data 52e')]

    def search(self, body):
        parts = items(body)
        if not self.bound:
            return [self.result(0x65, 1, '000004DC: LdapErr: DSID-0C090A5C, a successful bind must be completed')]
        base, scope, limit, f = parts[0][1].decode(), parts[1][1][0], int.from_bytes(parts[3][1], 'big'), parts[6]
        wanted = [a.decode().lower() for _, a in items(parts[7][1])]
        out = []
        for e in ENTRIES:
            if within(e['dn'][1][0], base, scope) and match(f, e):
                attrs = b''.join(ber(0x30, ber(4, k.encode()) + ber(0x31, b''.join(ber(4, x.encode()) for x in vs)))
                                 for key, (k, vs) in e.items() if key != 'dn' and (not wanted or '*' in wanted or key in wanted))
                out.append(ber(0x64, ber(4, e['dn'][1][0].encode()) + ber(0x30, attrs)))
        if limit and len(out) > limit:
            return out[:limit] + [self.result(0x65, 4)]
        return out + [self.result(0x65, 0)]


if __name__ == '__main__':
    ACCOUNT, ENTRIES = load(sys.argv[3])
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    socketserver.ThreadingTCPServer((sys.argv[1], int(sys.argv[2])), Handler).serve_forever()
