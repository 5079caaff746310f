#!/usr/bin/env python3
"""A stand-in for the providers' web sites, which no longer exist; it is not their code.

One HTTP server on 127.0.0.1 that the program reaches as its HTTP proxy, so that the providers
keep their own URLs: it picks the site by the request's host, and answers CONNECT for the https
pages with the certificate it is given. Each site keeps its own accounts, sessions and sent
messages, and counts them against the month's free quota; what it doesn't serve is a 404.
Pages are sent in EUC-KR, and posted forms are read as EUC-KR.

Usage: isp_sites.py CERT KEY PORTFILE (writes the port it listens on to PORTFILE)
"""
import html
import http.cookies
import http.server
import itertools
import os
import secrets
import ssl
import sys
import threading
import urllib.parse
from datetime import datetime

# The sites' own accounts, by realm (the domain that a session is good for) and id.
ACCOUNTS = {
    'hanafos': {
        'hong': dict(password='hong1234', name='홍길동', plan='골드', quota=50,
                     contacts=[('이몽룡', '010-1111-2222', '02-555-1234', 'mong@example.com'),
                               ('성춘향', '010-3333-4444', '031-777-5678', 'chun@example.com')]),
        'online': dict(password='online1234', name='박온라', plan='온라인', quota=0, contacts=[]),
    },
}
DOMAINS = {'hanafos': '.hanafos.com'}
SITE_NAMES = {'hanafos': '하나포스'}
SESSIONS = {}
LOCK = threading.Lock()
IDS = itertools.count(1)


def page(*lines):
    return '<html>\r\n' + '\r\n'.join(lines) + '\r\n</html>\r\n'


def visitor_page(realm):
    """What a page that needs a session answers to a visitor who is not logged in."""
    return page('<head><title>%s 로그인</title></head>' % SITE_NAMES[realm],
                '<body>로그인이 필요합니다.</body>')


def this_month(account):
    now = datetime.now()
    return [m for m in account.setdefault('messages', [])
            if m['ok'] and (m['time'].year, m['time'].month) == (now.year, now.month)]


def left(account):
    return account['quota'] - len(this_month(account))


def keep_message(account, sender, recipient, text):
    """Keeps a posted message; past the month's free quota it is kept as failed."""
    message = dict(id=next(IDS), time=datetime.now(), sender=sender, recipient=recipient,
                   text=text, ok=left(account) > 0)
    account['messages'].append(message)
    return message


def sent(account, ok=True):
    return [m for m in account.get('messages', []) if m['ok'] == ok]


def when(message):
    return message['time'].strftime('%Y-%m-%d %H:%M:%S')


def escape(value):
    return html.escape(str(value))


# Hanafos

def hanafos_login(request):
    account = request.log_in('hanafos', request.field('userid'), request.field('passwd'))
    if account is None:
        return visitor_page('hanafos')
    return page('<script>location.replace("http://smszone.hanafos.com/default_msg.asp");</script>')


def hanafos_status(request, account):
    return page('<table><tr><td width="150" height="22"><strong>%s 님</strong></td>' % escape(account['name']),
                '<td>요금제 <b> %s</b></td>' % escape(account['plan']),
                '<td>남은 무료 문자 : <b>%d</b>건</td></tr></table>' % left(account))


def hanafos_send(request, account):
    recipient = request.field('var_ToNumList').split(',')[0]
    message = keep_message(account, request.field('var_FromNum'), recipient, request.field('Msg'))
    return page('<script>alert("%s");</script>' % ('전송되었습니다.' if message['ok'] else '무료 문자를 모두 사용하셨습니다.'))


def hanafos_list(ok):
    def answer(request, account):
        rows = ['<tr><td><textarea cols="16" rows="5" wrap="hard">%s</textarea></td>' % escape(m['text'])
                + '<td><input type="checkbox" name="chk" value="%d">%s</td>' % (m['id'], escape(m['recipient']))
                + ('<td><font color="#D83D00">%s</font></td></tr>' % when(m) if ok else '</tr>')
                for m in sent(account, ok)]
        return page('<table>', *rows, '</table>')
    return answer


def hanafos_address_book(request, account):
    cell = "<td class=xl25 width=80 style='border-left:none;width:60pt'>%s</td>"
    rows = ['<tr>' + ''.join(cell % escape(field) for field in contact) + '</tr>' for contact in account['contacts']]
    return page('<table>', *rows, '</table>')


# The pages by host and path: a page of a realm needs that realm's session.
PAGES = {
    ('xlogon.hanafos.com', '/signup/proc.asp'): (None, hanafos_login),
    ('smszone.hanafos.com', '/default_msg.asp'): ('hanafos', hanafos_status),
    ('smszone.hanafos.com', '/sending/SMS_process.asp'): ('hanafos', hanafos_send),
    ('smszone.hanafos.com', '/MyPage/SMS_List_Details_pop.asp'): ('hanafos', hanafos_list(True)),
    ('smszone.hanafos.com', '/MyPage/SMS_List_Details2_pop.asp'): ('hanafos', hanafos_list(False)),
    ('msnzone.hanafos.com', '/mypage/xls.asp'): ('hanafos', hanafos_address_book),
}
TLS_HOSTS = set()


class Proxy(http.server.BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'
    tunnel = None

    def do_CONNECT(self):
        host = self.path.rsplit(':', 1)[0]
        if host not in TLS_HOSTS:
            self.answer(404, 'Not Found')
            return
        self.send_response(200, 'Connection established')
        self.end_headers()
        self.connection = self.server.tls.wrap_socket(self.connection, server_side=True)
        self.rfile = self.connection.makefile('rb')
        self.wfile = self.connection.makefile('wb')
        self.tunnel = host

    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        length = int(self.headers.get('Content-Length') or 0)
        body = self.rfile.read(length).decode('ascii', 'replace')
        self.form = urllib.parse.parse_qs(body + '&' + url.query, keep_blank_values=True, encoding='euc-kr')
        self.cookies = http.cookies.SimpleCookie(self.headers.get('Cookie', ''))
        self.new_cookie = None
        realm, answer = PAGES.get((self.tunnel or url.hostname, url.path), (None, None))
        if answer is None:
            self.answer(404, 'Not Found')
            return
        with LOCK:
            if realm is None:
                text = answer(self)
            else:
                account = self.session(realm)
                text = visitor_page(realm) if account is None else answer(self, account)
        self.answer(200, text)

    do_POST = do_GET

    def answer(self, code, text):
        data = text.encode('euc-kr')
        self.send_response(code)
        self.send_header('Content-Type', 'text/html; charset=euc-kr')
        self.send_header('Content-Length', str(len(data)))
        if getattr(self, 'new_cookie', None):
            self.send_header('Set-Cookie', self.new_cookie)
        self.end_headers()
        self.wfile.write(data)

    def field(self, name):
        return self.form.get(name, [''])[0]

    def session(self, realm):
        morsel = self.cookies.get('SID')
        found = SESSIONS.get(morsel.value) if morsel else None
        return found[1] if found and found[0] == realm else None

    def start_session(self, realm, account):
        sid = secrets.token_hex(16)
        SESSIONS[sid] = (realm, account)
        self.new_cookie = 'SID=%s; Domain=%s; Path=/' % (sid, DOMAINS[realm])

    def log_in(self, realm, user_id, password):
        """Starts a session for the account when its password is right."""
        account = ACCOUNTS[realm].get(user_id)
        if account is None or account['password'] != password:
            return None
        self.start_session(realm, account)
        return account

    def log_message(self, format, *args):
        pass


def main():
    cert, key, port_file = sys.argv[1:4]
    server = http.server.ThreadingHTTPServer(('127.0.0.1', 0), Proxy)
    server.tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    server.tls.load_cert_chain(cert, key)
    with open(port_file + '.tmp', 'w') as f:
        f.write(str(server.server_address[1]))
    os.replace(port_file + '.tmp', port_file)
    server.serve_forever()


if __name__ == '__main__':
    main()
