#!/usr/bin/env python3
# Stand-in for the SMS gateway: an HTTP server on 127.0.0.1:PORT that takes the form post of
# FrigoAlarm's alarm (RESELID, REPASS, FUNCTION, SMSFROM, SENDTO, SMSTEXT). With USER and PASSWORD
# it appends "number<TAB>text" to RECORD and answers "OK <message number>"; otherwise it refuses.
# usage: sms-gateway.py PORT USER PASSWORD RECORD
import sys, urllib.parse
from http.server import BaseHTTPRequestHandler, HTTPServer

port, user, password, record = int(sys.argv[1]), sys.argv[2], sys.argv[3], sys.argv[4]
sent = 0


class Gateway(BaseHTTPRequestHandler):
    def do_POST(self):
        global sent
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8")
        form = {k: v[0] for k, v in urllib.parse.parse_qs(body, keep_blank_values=True).items()}
        if form.get("RESELID") == user and form.get("REPASS") == password:
            sent += 1
            with open(record, "a", encoding="utf-8") as f:
                f.write("%s\t%s\n" % (form.get("SENDTO", ""), form.get("SMSTEXT", "")))
            answer = "OK %d" % sent
        else:
            answer = "ERROR wrong user or password"
        print(answer, flush=True)
        data = answer.encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "text/plain; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


HTTPServer(("127.0.0.1", port), Gateway).serve_forever()
