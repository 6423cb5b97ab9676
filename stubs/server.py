#!/usr/bin/env python3
"""Stand-in for the central wallpaper server and the store relay, which are not to be had here.
Python's standard library only, HTTPS on 127.0.0.1, all state in memory; stores come from stores.json.
The back office's part is the /admin/... calls (see README). Usage: server.py PORT CERT KEY"""
import hashlib, json, os, re, secrets, ssl, sys, threading, time, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

STORES = json.load(open(os.path.join(os.path.dirname(os.path.abspath(__file__)), 'stores.json'), encoding='utf-8'))
enrollments = {}   # requestId -> storeId, machineName, pollSecret, expiresAt (ms), status
credentials = {}   # storeId -> its one credential, made on the first approval
devices = {}       # deviceId -> last registration and last report
reports = []
published = {}     # id, filename, version, sha256, path of the current wallpaper
relay = {'mode': 'off', 'cached': None}
fallback = {'allowed': True, 'maxDelaySeconds': 0}
lock = threading.Lock()


def store_of(handler):
    auth = handler.headers.get('Authorization', '')
    return next((s for s, c in credentials.items() if auth == 'Bearer ' + c), None)


def authorized(handler, data):
    return store_of(handler) is not None and store_of(handler) == data.get('storeId')


def stores(h, data):
    return 200, {'ok': True, 'stores': STORES}


def enroll(h, data):
    if data.get('storeId') not in [s['id'] for s in STORES]:
        return 404, {'ok': False, 'error': 'unknown store'}
    rid, secret = uuid.uuid4().hex, secrets.token_urlsafe(24)
    enrollments[rid] = dict(storeId=data['storeId'], machineName=data.get('machineName'), pollSecret=secret,
                            expiresAt=int((time.time() + 7 * 86400) * 1000), status='pending')
    return 200, {'ok': True, 'requestId': rid, 'pollSecret': secret, 'expiresAt': enrollments[rid]['expiresAt']}


def poll(h, data, rid):
    r = enrollments.get(rid)
    if r is None or not secrets.compare_digest(str(data.get('pollSecret')), r['pollSecret']):
        return 403, {'ok': False, 'error': 'unknown request or wrong secret'}
    if r['status'] == 'pending' and r['expiresAt'] < time.time() * 1000:
        return 410, {'ok': False, 'error': 'request expired'}
    answer = {'ok': True, 'approved': r['status'] == 'approved', 'rejected': r['status'] == 'rejected', 'storeId': r['storeId']}
    if answer['approved']:
        answer['credential'] = credentials[r['storeId']]
    return 200, answer


def verify(h, data):
    return (200, {'ok': True}) if authorized(h, data) else (403, {'ok': False, 'error': 'authorization is not this store\'s'})


def register(h, data):
    if not authorized(h, data):
        return 401, {'ok': False, 'error': 'unauthorized'}
    devices.setdefault(data['deviceId'], {})['registration'] = data
    return 200, {'ok': True}


def report(h, data):
    if not authorized(h, data):
        return 401, {'ok': False, 'error': 'unauthorized'}
    reports.append(data)
    devices.setdefault(data['deviceId'], {})['lastReport'] = data
    return 200, {'ok': True}


def latest(h, data):
    if not authorized(h, data):
        return 401, {'ok': False, 'error': 'unauthorized'}
    w = published or None
    has_it = w and data.get('currentVersion') == w['version'] and (data.get('currentHash') or '').lower() == w['sha256']
    return 200, {'ok': True,
                 'wallpaper': None if not w or has_it else {k: w[k] for k in ('id', 'filename', 'version', 'sha256')},
                 'relay': None if relay['mode'] == 'off' else {'metadataUrl': h.base + '/relay/%d/wallpaper' % data['storeId']},
                 'fallback': dict(fallback, downloadUrl='/api/client/wallpapers/%d/download' % w['id']) if w else None}


def download(h, data, wid):
    store = store_of(h)
    if store is None or str(store) != h.headers.get('X-Store-Id'):
        return 401, {'ok': False, 'error': 'unauthorized'}
    if not published or str(published['id']) != wid:
        return 404, {'ok': False, 'error': 'no such wallpaper'}
    with open(published['path'], 'rb') as f:
        return 200, f.read()


def relay_metadata(h, data, store):
    c = relay['cached']
    if relay['mode'] != 'ready' or c is None:
        return 200, {'ok': True, 'ready': False, 'error': 'relay is still caching'}
    return 200, {'ok': True, 'ready': True, 'wallpaper': {'version': c['version'], 'sha256': c['sha256'],
                                                          'downloadUrl': h.base + '/relay/%s/file' % store}}


def relay_file(h, data, store):
    return (200, relay['cached']['data']) if relay['cached'] else (404, {'ok': False, 'error': 'nothing cached'})


def admin_requests(h, data):
    return 200, {'ok': True, 'requests': [dict(r, requestId=i) for i, r in enrollments.items()]}


def admin_decide(h, data, rid, decision):
    r = enrollments.get(rid)
    if r is None:
        return 404, {'ok': False, 'error': 'no such request'}
    r['status'] = 'approved' if decision == 'approve' else 'rejected'
    if decision == 'approve':
        credentials.setdefault(r['storeId'], secrets.token_urlsafe(24))
    return 200, {'ok': True, 'status': r['status']}


def admin_publish(h, data):
    with open(data['path'], 'rb') as f:
        sha = hashlib.sha256(f.read()).hexdigest()
    wid = published.get('id', 0) + 1
    published.update(id=wid, filename=os.path.basename(data['path']), version=str(wid), sha256=sha, path=data['path'])
    return 200, dict(published, ok=True)


def admin_relay(h, data):
    relay['mode'] = data['mode']
    if data['mode'] == 'ready':
        with open(published['path'], 'rb') as f:
            relay['cached'] = dict(version=published['version'], sha256=published['sha256'], data=f.read())
    return 200, {'ok': True, 'mode': relay['mode']}


def admin_fallback(h, data):
    fallback.update(allowed=bool(data['allowed']), maxDelaySeconds=int(data.get('maxDelaySeconds', 0)))
    return 200, dict(fallback, ok=True)


def admin_devices(h, data):
    return 200, {'ok': True, 'devices': devices, 'reports': reports}


ROUTES = [
    ('GET', r'/api/client/stores', stores),
    ('POST', r'/api/client-enrollment', enroll),
    ('POST', r'/api/client-enrollment/([^/]+)/poll', poll),
    ('POST', r'/api/client/verify-store', verify),
    ('POST', r'/api/client/register', register),
    ('POST', r'/api/client/latest', latest),
    ('POST', r'/api/client/report', report),
    ('GET', r'/api/client/wallpapers/(\d+)/download', download),
    ('GET', r'/relay/(\d+)/wallpaper', relay_metadata),
    ('GET', r'/relay/(\d+)/file', relay_file),
    ('GET', r'/admin/requests', admin_requests),
    ('POST', r'/admin/requests/([^/]+)/(approve|reject)', admin_decide),
    ('POST', r'/admin/publish', admin_publish),
    ('POST', r'/admin/relay', admin_relay),
    ('POST', r'/admin/fallback', admin_fallback),
    ('GET', r'/admin/devices', admin_devices),
]


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        self.route('GET')

    def do_POST(self):
        self.route('POST')

    def route(self, method):
        self.base = 'https://' + self.headers.get('Host', 'localhost')
        body = self.rfile.read(int(self.headers.get('Content-Length') or 0))
        status, answer = 404, {'ok': False, 'error': 'not found'}
        for m, pattern, call in ROUTES:
            match = re.fullmatch(pattern, self.path.split('?')[0])
            if match and m == method:
                try:
                    with lock:
                        status, answer = call(self, json.loads(body or b'{}'), *match.groups())
                except (KeyError, TypeError, ValueError, OSError) as e:
                    status, answer = 400, {'ok': False, 'error': 'bad request: %r' % e}
                break
        data = answer if isinstance(answer, bytes) else json.dumps(answer, ensure_ascii=False).encode()
        self.send_response(status)
        self.send_header('Content-Type', 'application/octet-stream' if isinstance(answer, bytes) else 'application/json; charset=utf-8')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == '__main__':
    server = ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1])), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(sys.argv[2], sys.argv[3])
    server.socket = context.wrap_socket(server.socket, server_side=True)
    server.serve_forever()
