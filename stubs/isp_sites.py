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
    'lgtelecom': {
        'lguser': dict(password='lg1234', name='이순신', quota=50, ui='U1001', mobile='0191234567'),
    },
    'megapass': {
        'megauser': dict(password='mega1234', name='강감찬', quota=100, bonus=10,
                         contacts=[('을지문덕', '010-5555-6666', '02-333-4444', 'eulji@example.com'),
                                   ('계백', '010-7777-8888', '', 'gye@example.com')]),
    },
    'xpeed': {
        'xpuser': dict(password='xp1234', name='유관순', quota=300, signed_up=True),
        'nosms': dict(password='nosms1234', name='안중근', quota=300, signed_up=False),
    },
}
DOMAINS = {'hanafos': '.hanafos.com', 'lgtelecom': '.lgtelecom.com', 'ez-i': '.ez-i.co.kr', 'megapass': '.megapass.net',
           'xpeed': '.xpeed.com'}
SITE_NAMES = {'hanafos': '하나포스', 'lgtelecom': 'LG 텔레콤', 'ez-i': 'LG 텔레콤', 'megapass': '메가패스', 'xpeed': '엑스피드'}
SESSIONS = {}
TOKENS = {}
TICKETS = {}
LOCK = threading.Lock()
IDS = itertools.count(1)


def page(*lines):
    return '<html>\r\n' + '\r\n'.join(lines) + '\r\n</html>\r\n'


def visitor_page(realm):
    """What a page that needs a session answers to a visitor who is not logged in."""
    return page('<head><title>%s 로그인</title></head>' % SITE_NAMES[realm],
                '<body>로그인이 필요합니다.</body>')


def messages(account):
    """The messages the account has sent, in the order they were posted."""
    return account.setdefault('messages', [])


def this_month(account):
    now = datetime.now()
    return [m for m in messages(account)
            if m['ok'] and (m['time'].year, m['time'].month) == (now.year, now.month)]


def left(account):
    return account['quota'] + account.get('bonus', 0) - len(this_month(account))


def keep_message(account, sender, recipient, text):
    """Keeps a posted message; past the month's free quota it is kept as failed."""
    message = dict(id=next(IDS), time=datetime.now(), sender=sender, recipient=recipient,
                   text=text, ok=left(account) > 0)
    messages(account).append(message)
    return message


def sent(account, ok=True):
    return [m for m in messages(account) if m['ok'] == ok]


def when(message):
    return message['time'].strftime('%Y-%m-%d %H:%M:%S')


def escape(value):
    return html.escape(str(value))


def alert(text):
    return page('<script>alert("%s");</script>' % text)


WRONG_REQUEST = alert('잘못된 요청입니다.')


def sent_alert(message):
    return alert('전송되었습니다.' if message['ok'] else '무료 문자를 모두 사용하셨습니다.')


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
    """Keeps the message for each number of the list, whose unused places are left empty."""
    kept = [keep_message(account, request.field('var_FromNum'), number, request.field('Msg'))
            for number in request.field('var_ToNumList').split(',') if number]
    return sent_alert(kept[-1]) if kept else WRONG_REQUEST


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


# LG Telecom: its login starts a session on lgtelecom.com, whose token and ticket start one on ez-i.co.kr.

def lgtelecom_login(request):
    if request.log_in('lgtelecom', request.field('id'), request.field('password')) is None:
        return alert('아이디 또는 비밀번호가 맞지 않습니다.')
    return page('<script>location.replace("/redirect.jsp?afterLogin=");</script>')


def lgtelecom_sms_login_command(request):
    """Gives a token for the message service in a session, and an empty one without."""
    account = request.session('lgtelecom')
    token = secrets.token_hex(8) if account else ''
    if account:
        TOKENS[token] = account
    return page('<form method="post" action="/jsp/mp/smsLogin.jsp">',
                '<input type="hidden" name="TOKEN_REQUEST" \tvalue="%s"></form>' % token,
                '<p class="name"><strong>%s님</strong></p>' % escape(account['name']) if account else '')


def lgtelecom_sms_login(request):
    account = TOKENS.pop(request.field('TOKEN_REQUEST'), None)
    if account is None:
        return WRONG_REQUEST
    ticket = secrets.token_hex(8)
    TICKETS[ticket] = account
    return page('<form method="post" action="http://lgtel.ez-i.co.kr/jsp/mp/smsPass.jsp">',
                '<input type="hidden" name="data" value="%s">' % ticket,
                '<input type="hidden" name="data" value="%s"></form>' % account['mobile'])


def ezi_pass(request):
    data = request.form.get('data', [''])
    account = TICKETS.pop(data[0], None)
    if account is None or data[1:] != [account['mobile']]:
        return WRONG_REQUEST
    request.start_session('ez-i', account)
    return page('<script>location.replace("http://cworld.ez-i.co.kr/mylgt2007/web2phone.asp");</script>')


def ezi_web_to_phone(request, account):
    return page('<form name="smsform" method="post" action="/mylgt2007/jsp/mp/SmsSendProc.asp">',
                '<input name="UI" type="hidden" value="%s">' % account['ui'],
                '<input name="MUI" type="hidden" value="%s"></form>' % account['mobile'],
                '<strong>남은건수</strong> <strong><span class="accent">%d</span></strong>' % left(account),
                '<strong>전송건수</strong> <strong><span class="accent">%d</span></strong>' % len(this_month(account)))


def ezi_owns(request, account):
    return (request.field('UI'), request.field('MUI')) == (account['ui'], account['mobile'])


def ezi_send(request, account):
    if not ezi_owns(request, account):
        return WRONG_REQUEST
    return sent_alert(keep_message(account, request.field('aliasphone'), request.field('asRphone'), request.field('message')))


def ezi_sent_list(request, account):
    if not ezi_owns(request, account):
        return WRONG_REQUEST
    cell = '<td class="t2000">%s</td>'
    rows = ['<tr>' + ''.join(cell % escape(field) for field in (m['id'], m['sender'], m['recipient'], 'SMS', when(m)))
            + '<td><a href="#" onclick="view(%d);return false">%s</a></td></tr>' % (m['id'], escape(m['text']))
            for m in sent(account)]
    return page('<table>', *rows, '</table>')


# Megapass: its login form hands the inputs on to login.megapass.net, which starts a session on megapass.net.

def form_page(action, inputs):
    return page('<form name="loginForm" method="post" action="%s">' % action,
                *['<input type="hidden" name="%s" value="%s">' % (name, escape(value)) for name, value in inputs], '</form>')


def megapass_login_form(request):
    if request.tunnel is None:  # takes the password over https only
        return WRONG_REQUEST
    return form_page('https://login.megapass.net/auth/loginauth.php',
                     [(name, request.field(name)) for name in ('wbSurl', 'ktloginid', 'password')])


def megapass_login_auth(request):
    account = request.log_in('megapass', request.field('ktloginid'), request.field('password'))
    back = 'http://megazone.megapass.net/common/login_auth.html?wbSurl=%s&method=mzLogin&wbResult=%s&wbCoop=megazone' % (
        request.field('wbSurl'), 'Y' if account else 'N')
    inputs = [('said', request.field('ktloginid'))] if account else []
    return form_page('http://withkt.ktmobile.co.kr/auth/saidlogin.php', inputs + [('returl', urllib.parse.quote(back, safe=''))])


def megapass_top(request, account):
    return page('<a href="/" class="green b">메가존</a>',
                '<p><span class="green b">%s</span>님의 이번 달 무료 문자' % escape(account['name']),
                '<span class="orange b">%d</span> / %d(+%d)' % (len(this_month(account)), account['quota'], account['bonus']),
                '</p>')


def megapass_send(request, account):
    return sent_alert(keep_message(account, request.field('myphoneno'), request.field('phoneArea0'), request.field('MsgContent')))


def megapass_sent_list(request, account):
    rows = ['<tr><td class="td2">%d</td><td class="td3">%s</td><td class="td4">%s</td>' % (m['id'], when(m), escape(m['recipient']))
            + '<td><img src="/img/state.gif" title="%s"></td>' % ('성공' if m['ok'] else '실패')
            + '<td><input type="hidden" name="msg" value="%s"></td></tr>' % escape(m['text'])
            for m in messages(account)]
    return page('<table>', *rows, '</table>')


def megapass_address_book(request, account):
    return ''.join('|'.join(fields) + '\r\n' for fields in [('이름', '휴대폰', '전화', '이메일')] + account['contacts'])


# Xpeed: its login starts a session on xpeed.com; the message service is for the accounts signed up for it.

def xpeed_login(request):
    account = request.log_in('xpeed', request.field('mbrId'), request.field('mbrPasswd'))
    reason = '' if account else '아이디 또는 비밀번호가 올바르지 않습니다.'
    return form_page(request.field('retUrl'), [('mbrId', request.field('mbrId')), ('imErrMsg', reason)])


def xpeed_login_check(request, account):
    return page("<script>location.replace('%s');</script>" % ('/imory/index.html' if account['signed_up'] else '/imory/member/'))


def xpeed_status(request, account):
    return page("<script>var remainFreeStr = '무료건수 :%d';</script>" % left(account),
                '<table><tr><td class="white"><b>%s</b>님</td></tr></table>' % escape(account['name']))


def xpeed_send(request, account):
    return sent_alert(keep_message(account, request.field('phone'), request.field('recv'), request.field('msg')))


def xpeed_sent_list(request, account):
    cell = "<td width='%d' class='line14' align='center'>%s</td>"
    rows = ['<tr>' + cell % (20, m['id']) + cell % (94, escape(m['recipient']))
            + cell % (60, '<font color="%s">%s</font>' % (('blue', '성공') if m['ok'] else ('red', '실패')))
            + cell % (114, when(m)) + '</tr>'
            for m in messages(account)]
    return page('<table>', *rows, '</table>')


# The pages by host and path: a page of a realm needs that realm's session.
PAGES = {
    ('xlogon.hanafos.com', '/signup/proc.asp'): (None, hanafos_login),
    ('smszone.hanafos.com', '/default_msg.asp'): ('hanafos', hanafos_status),
    ('smszone.hanafos.com', '/sending/SMS_process.asp'): ('hanafos', hanafos_send),
    ('smszone.hanafos.com', '/MyPage/SMS_List_Details_pop.asp'): ('hanafos', hanafos_list(True)),
    ('smszone.hanafos.com', '/MyPage/SMS_List_Details2_pop.asp'): ('hanafos', hanafos_list(False)),
    ('msnzone.hanafos.com', '/mypage/xls.asp'): ('hanafos', hanafos_address_book),
    ('www.lgtelecom.com', '/siteminderagent/forms/lgtlogin.fcc'): (None, lgtelecom_login),
    ('www.lgtelecom.com', '/SmsLoginCmd.lgtservice'): (None, lgtelecom_sms_login_command),
    ('www.lgtelecom.com', '/jsp/mp/smsLogin.jsp'): (None, lgtelecom_sms_login),
    ('lgtel.ez-i.co.kr', '/jsp/mp/smsPass.jsp'): (None, ezi_pass),
    ('cworld.ez-i.co.kr', '/mylgt2007/web2phone.asp'): ('ez-i', ezi_web_to_phone),
    ('cworld.ez-i.co.kr', '/mylgt2007/jsp/mp/SmsSendProc.asp'): ('ez-i', ezi_send),
    ('cworld.ez-i.co.kr', '/mylgt2007/jsp/mp/mylgt_sendlist.asp'): ('ez-i', ezi_sent_list),
    ('megazone.megapass.net', '/common/login_form.html'): (None, megapass_login_form),
    ('login.megapass.net', '/auth/loginauth.php'): (None, megapass_login_auth),
    ('withkt.ktmobile.co.kr', '/auth/saidlogin.php'): (None, lambda request: page('')),
    ('megazone.megapass.net', '/common/login_auth.html'): (None, lambda request: page('')),
    ('megazone.megapass.net', '/top/index.html'): ('megapass', megapass_top),
    ('mzsms.megapass.net', '/MegaSms/mobile/sms/sms_sending.html'): ('megapass', megapass_send),
    ('mzsms.megapass.net', '/MegaSms/mobile/sms/send_list.html'): ('megapass', megapass_sent_list),
    ('mzsms.megapass.net', '/MegaSms/mobile/sms/address_downloader.html'): ('megapass', megapass_address_book),
    ('www.xpeed.com', '/xpeed/ImoryLogin.pcj'): (None, xpeed_login),
    ('imory.xpeed.com', '/imory/login/loginCheck.html'): ('xpeed', xpeed_login_check),
    ('imory.xpeed.com', '/imory/sms/mobile/mobile2.php'): ('xpeed', xpeed_status),
    ('imory.xpeed.com', '/imory/sms/mobile/msg_send.php'): ('xpeed', xpeed_send),
    ('imory.xpeed.com', '/imory/sms/mobile/s_sendlist_new1.php'): ('xpeed', xpeed_sent_list),
}
TLS_HOSTS = {'www.lgtelecom.com', 'megazone.megapass.net', 'login.megapass.net'}


class Proxy(http.server.BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'
    tunnel = None
    new_cookie = None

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
        if self.new_cookie:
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
