#!/usr/bin/env python3
"""Замінник платформи Talvenix (https://app.talvenix.com) для перевірки агента на цій машині.

Лише стандартна бібліотека Python. Робить по-справжньому те, що потрібне агенту (API /api/agent/...),
і частину сторінки, яку людина робить на сайті (/page/...):
  POST /page/code {workspace, confirm}  — новий код підключення компанії (confirm — з підтвердженням);
  POST /page/confirm {code}             — код підтвердження, який показує вікно агента;
  GET  /page/documents?workspace=N      — документи компанії та їхні стани.
Документи — у data/ поруч (documents.json і файли XML). Стан — у памʼяті процесу.
Запуск: python3 stubs/platform/platform.py --port 8765  (агент — з --dev, сервер http://localhost:8765)
"""
import argparse
import base64
import json
import os
import re
import secrets
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, quote, urlparse

DATA = os.path.join(os.path.dirname(os.path.abspath(__file__)), "data")
STATES = {"1": ("delivered", "доставлено"), "2": ("accepted", "прийнято")}

lock = threading.Lock()
with open(os.path.join(DATA, "documents.json"), encoding="utf-8") as f:
    db = json.load(f)
workspaces = {w["id"]: w for w in db["workspaces"]}
documents = {d["id"]: d for d in db["documents"]}
codes = {}      # код підключення -> {workspace, confirm, used}
tokens = {}     # токен агента -> {workspace, deviceId, pending, confirm}
sent = []       # журнал відправлень
next_device = [1]


class Handler(BaseHTTPRequestHandler):
    def reply(self, status, body=None, headers=None, raw=None):
        data = raw if raw is not None else json.dumps(body if body is not None else {}, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8" if raw is None else "application/xml")
        for k, v in (headers or {}).items():
            self.send_header(k, v)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        n = int(self.headers.get("Content-Length") or 0)
        try:
            return json.loads(self.rfile.read(n) or b"{}")
        except ValueError:
            return None

    def agent(self):
        auth = self.headers.get("Authorization") or ""
        t = tokens.get(auth[6:]) if auth.startswith("Agent ") else None
        if t is None:
            self.reply(401, {"error": "Агента не підключено"})
        return t

    def document(self, t, model, id):
        d = documents.get(int(id))
        if d is None or d["workspace"] != t["workspace"] or d["model"] != model:
            self.reply(404, {"error": "Документ не знайдено"})
            return None
        return d

    def log_message(self, fmt, *args):
        pass

    def do_GET(self):
        u = urlparse(self.path)
        q = parse_qs(u.query)
        with lock:
            if u.path == "/page/documents":
                ws = int((q.get("workspace") or ["0"])[0])
                return self.reply(200, {"documents": [d for d in documents.values() if d["workspace"] == ws], "sent": sent})
            m = re.fullmatch(r"/api/agent/u/entity/(\w+)/(\d+)/(report-xml|report-package)", u.path)
            if not m:
                return self.reply(404, {"error": "Не знайдено"})
            t = self.agent()
            if t is None:
                return
            d = self.document(t, m.group(1), m.group(2))
            if d is None:
                return
            if m.group(3) == "report-package" and "file" not in q:
                return self.reply(200, {"files": [{"fileName": n} for n in d["files"]]})
            i = int((q.get("file") or ["0"])[0])
            if i < 0 or i >= len(d["files"]):
                return self.reply(404, {"error": "Немає такого файла в пакеті"})
            name = d["files"][i]
            with open(os.path.join(DATA, name), "rb") as f:
                xml = f.read()
            self.reply(200, raw=xml, headers={"Content-Disposition": 'attachment; filename="%s"' % quote(name),
                                              "X-Report-State": d["state"], "X-Report-Problems": str(d["problems"])})

    def do_POST(self):
        u = urlparse(self.path)
        p = self.body()
        if p is None:
            return self.reply(400, {"error": "Тіло запиту — не JSON"})
        with lock:
            if u.path == "/page/code":
                ws = int(p.get("workspace") or 0)
                if ws not in workspaces:
                    return self.reply(404, {"error": "Немає такої компанії"})
                code = "%s-%s" % (secrets.token_hex(2).upper(), secrets.token_hex(2).upper())
                codes[code] = {"workspace": ws, "confirm": bool(p.get("confirm")), "used": False}
                return self.reply(200, {"code": code, "companyName": workspaces[ws]["name"]})
            if u.path == "/page/confirm":
                t = next((t for t in tokens.values() if t["pending"] and t["confirm"] == str(p.get("code") or "").replace(" ", "")), None)
                if t is None:
                    return self.reply(404, {"error": "Невірний код підтвердження"})
                t["pending"] = False
                return self.reply(200, {"ok": True})
            if u.path == "/api/agent/pair":
                c = codes.get(str(p.get("code") or ""))
                if c is None or c["used"]:
                    return self.reply(410 if c else 404, {"error": "Код підключення невідомий або вже використаний"})
                c["used"] = True
                token = secrets.token_urlsafe(24)
                t = {"workspace": c["workspace"], "deviceId": next_device[0], "pending": c["confirm"],
                     "confirm": "%06d" % secrets.randbelow(1000000), "device": p.get("deviceName")}
                next_device[0] += 1
                tokens[token] = t
                w = workspaces[c["workspace"]]
                r = {"token": token, "deviceId": t["deviceId"], "workspace": {"id": w["id"], "name": w["name"]},
                     "user": {"username": w["username"]}}
                if c["confirm"]:
                    r.update(pending=True, confirm=t["confirm"])
                return self.reply(200, r)
            t = self.agent()
            if t is None:
                return
            if u.path == "/api/agent/heartbeat":
                return self.reply(409, {"error": "Підключення ще не підтверджено"}) if t["pending"] else self.reply(200, {"ok": True})
            if u.path == "/api/agent/unpair":
                tokens.pop(self.headers["Authorization"][6:], None)
                return self.reply(200, {"ok": True})
            m = re.fullmatch(r"/api/agent/u/entity/(\w+)/(\d+)/report-sent", u.path)
            if m:
                d = self.document(t, m.group(1), m.group(2))
                if d is None:
                    return
                if p.get("fileName") not in d["files"]:
                    return self.reply(400, {"error": "Це не файл цього документа"})
                sent.append(dict(p, id=d["id"]))
                d["state"] = "sent"
                return self.reply(200, {"ok": True, "state": d["state"]})
            if u.path == "/api/agent/u/receipts":
                return self.reply(200, {"results": [self.receipt(t, r) for r in p.get("receipts") or []]})
            self.reply(404, {"error": "Не знайдено"})

    def receipt(self, t, r):
        res = {"name": r.get("name"), "matched": False}
        try:
            text = base64.b64decode(r.get("data") or "").decode("cp1251")
        except ValueError:
            return dict(res, error="Квитанцію не прочитано")
        d = next((d for d in documents.values() if d["workspace"] == t["workspace"]
                  and any(n.upper() in text.upper() for n in d["files"])), None)
        if d is None:
            return dict(res, error="Не знайдено подання для цієї квитанції")
        refused = re.search(r"не прийнято|відмов|відхилено", text, re.I)
        num = re.search(r"№\s*(\d)", text)
        state, label = ("rejected", "відхилено") if refused else STATES.get(num.group(1) if num else "", ("delivered", "доставлено"))
        d["state"] = state
        return dict(res, matched=True, label="Документ #%d" % d["id"], status=label, fields=["state"], state=state)


if __name__ == "__main__":
    a = argparse.ArgumentParser()
    a.add_argument("--port", type=int, default=8765)
    port = a.parse_args().port
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    print("Talvenix platform stand-in on http://localhost:%d" % port, flush=True)
    server.serve_forever()
