#!/usr/bin/env python3
"""Замінник шлюзів ДПС («Єдине вікно») і Держстату: робить квитанцію на поданий файл і шле її
на пошту компанії, як шлюз.

Квитанція — короткий текст cp1251 (КВИТАНЦІЯ №1 чи №2, імʼя поданого файла, прийнято чи ні),
підписаний ключем шлюзу-замінника (stubs/out/dps|stat, організація NTRUA-43005393 чи NTRUA-37507880),
зашифрований для сертифіката ключа компанії (openssl cms) і загорнутий у блоки, які читає агент:
TRANSPORTABLE (KVT_NUM, FILENAME), UA1_CRYPT, усередині UA1_SIGN. Лист іде через порт 25 цієї машини.

  python3 stubs/gateway/gateway.py FILE.XML [--to buh@romashka.test] [--number 1|2] [--refuse ПРИЧИНА]
      [--stat] [--cert stubs/out/seal.pem] [--signer KEY_NAME]
"""
import argparse
import datetime
import os
import smtplib
import struct
import subprocess
import tempfile
from email.message import EmailMessage

OUT = os.path.join(os.path.dirname(os.path.dirname(os.path.abspath(__file__))), "out")


def block(tag, body):
    return tag.encode("ascii") + b"\0" + struct.pack("<I", len(body)) + body


def cms(args, data):
    with tempfile.NamedTemporaryFile() as f:
        f.write(data)
        f.flush()
        return subprocess.run(["openssl", "cms", "-binary", "-in", f.name, "-outform", "DER"] + args,
                              check=True, capture_output=True).stdout


def receipt(file_name, number, refuse, signer, cert):
    now = datetime.datetime.now().strftime("%d.%m.%Y %H:%M:%S")
    if refuse:
        text = "КВИТАНЦІЯ №%d\r\nДокумент %s НЕ ПРИЙНЯТО %s.\r\nПричина: %s\r\n" % (number, file_name, now, refuse)
    elif number == 1:
        text = "КВИТАНЦІЯ №1\r\nДокумент %s отримано %s.\r\n" % (file_name, now)
    else:
        text = "КВИТАНЦІЯ №2\r\nДокумент %s прийнято %s. Реєстраційний номер %s.\r\n" % (
            file_name, now, datetime.datetime.now().strftime("%y%m%d%H%M%S"))
    signed = cms(["-sign", "-nodetach", "-md", "sha256", "-signer", os.path.join(OUT, signer + ".pem"),
                  "-inkey", os.path.join(OUT, signer + ".key")], text.encode("cp1251"))
    crypt = cms(["-encrypt", "-aes256", cert], block("UA1_SIGN", signed))
    head = "KVT_NUM=%d\r\nFILENAME=%s\r\n" % (number, file_name)
    return block("TRANSPORTABLE", head.encode("cp1251")) + block("UA1_CRYPT", crypt)


def main():
    a = argparse.ArgumentParser()
    a.add_argument("file")
    a.add_argument("--to", default="buh@romashka.test")
    a.add_argument("--number", type=int, default=1)
    a.add_argument("--refuse")
    a.add_argument("--stat", action="store_true", help="Держстат замість ДПС")
    a.add_argument("--cert", default=os.path.join(OUT, "seal.pem"), help="сертифікат ключа компанії")
    a.add_argument("--signer", help="ключ, яким підписати (за замовчуванням — шлюзу)")
    a.add_argument("--sender", help="адреса відправника")
    o = a.parse_args()
    signer = o.signer or ("stat" if o.stat else "dps")
    data = receipt(o.file, o.number, o.refuse, signer, o.cert)
    m = EmailMessage()
    m["From"] = o.sender or ("zvit@ukrstat.gov.ua" if o.stat else "cabinet@tax.gov.ua")
    m["To"] = o.to
    m["Subject"] = "Квитанція №%d: %s" % (o.number, o.file)
    m.set_content("Квитанцію на документ %s додано до листа.\n" % o.file)
    m.add_attachment(data, maintype="application", subtype="octet-stream",
                     filename=os.path.splitext(o.file)[0] + ".KV%d" % o.number)
    with smtplib.SMTP("127.0.0.1", 25) as s:
        s.send_message(m)
    print("sent receipt №%d for %s to %s" % (o.number, o.file, o.to))


if __name__ == "__main__":
    main()
