#!/usr/bin/env python3
# Stand-in for the SOAP services the WebService and Remedy plug-ins post to: a BMC Remedy
# help desk's ticket web service (operations Clarity_Submit and Clarity_Get), on loopback over HTTP.
# Clarity_Submit creates a ticket from the fields it is sent (Summary, Description, AssignedToGroup,
# Requester, ..., a base64 attachment) and answers its new Ticket_ID; Clarity_Get answers a stored
# ticket's fields. Tickets are kept as JSON files in the data folder; GET /tickets/<Ticket_ID> returns
# one as JSON. Any other operation gets a SOAP fault.
#   soap_service.py PORT DATA_FOLDER
import base64
import json
import os
import sys
import threading
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from xml.sax.saxutils import escape

SOAP11 = "http://schemas.xmlsoap.org/soap/envelope/"
lock = threading.Lock()


def split(tag):
    return tag[1:].split("}", 1) if tag.startswith("{") else ("", tag)


class Handler(BaseHTTPRequestHandler):
    def log_message(self, fmt, *args):
        sys.stderr.write("%s %s\n" % (self.address_string(), fmt % args))

    def reply(self, status, body, ctype):
        data = body.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        ticket = self.path.rstrip("/").split("/")[-1]
        path = os.path.join(self.server.data, ticket + ".json")
        if not self.path.startswith("/tickets/") or not os.path.isfile(path):
            return self.reply(404, "not found", "text/plain")
        with open(path, encoding="utf-8") as f:
            self.reply(200, f.read(), "application/json")

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        try:
            envelope = ET.fromstring(body)
            env_ns = split(envelope.tag)[0] or SOAP11
            operation = next(iter(envelope.find("{%s}Body" % env_ns)))
        except Exception as e:
            return self.fault(SOAP11, "Client", "Not a SOAP message: %s" % e)
        ns, name = split(operation.tag)
        fields = {split(child.tag)[1]: (child.text or "") for child in operation}
        if name == "Clarity_Submit":
            with lock:
                ticket = "INC%012d" % (len([f for f in os.listdir(self.server.data) if f.endswith(".json")]) + 1)
                if fields.get("Attachment_Field_attachmentData"):
                    fields["Attachment_Field_attachmentData"] = base64.b64decode(fields["Attachment_Field_attachmentData"]).decode("utf-16-le")
                fields["Ticket_ID"] = ticket
                fields.setdefault("Status", "Assigned")
                with open(os.path.join(self.server.data, ticket + ".json"), "w", encoding="utf-8") as f:
                    json.dump(fields, f)
            return self.answer(env_ns, ns, name, {"Ticket_ID": ticket, "Status": fields["Status"]})
        if name == "Clarity_Get":
            path = os.path.join(self.server.data, os.path.basename(fields.get("Ticket_ID", "")) + ".json")
            if not os.path.isfile(path):
                return self.fault(env_ns, "Client", "No ticket %s" % fields.get("Ticket_ID"))
            with open(path, encoding="utf-8") as f:
                return self.answer(env_ns, ns, name, json.load(f))
        return self.fault(env_ns, "Client", "Unknown operation %s" % name)

    def answer(self, env_ns, ns, name, values):
        items = "".join("<urn:%s>%s</urn:%s>" % (k, escape(str(v)), k) for k, v in values.items())
        self.reply(200, '<?xml version="1.0" encoding="utf-8"?><soapenv:Envelope xmlns:soapenv="%s" xmlns:urn="%s">'
                   '<soapenv:Body><urn:%sResponse>%s</urn:%sResponse></soapenv:Body></soapenv:Envelope>'
                   % (env_ns, escape(ns or "urn:Clarity"), name, items, name), "text/xml; charset=utf-8")

    def fault(self, env_ns, code, text):
        self.reply(500, '<?xml version="1.0" encoding="utf-8"?><soapenv:Envelope xmlns:soapenv="%s"><soapenv:Body>'
                   '<soapenv:Fault><faultcode>soapenv:%s</faultcode><faultstring>%s</faultstring><detail>%s</detail>'
                   '</soapenv:Fault></soapenv:Body></soapenv:Envelope>' % (env_ns, code, escape(text), escape(text)),
                   "text/xml; charset=utf-8")


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    server.data = sys.argv[2]
    os.makedirs(server.data, exist_ok=True)
    server.serve_forever()
