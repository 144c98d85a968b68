#!/usr/bin/env bash
# Готує цю машину (Debian 12, root) до запуску й перевірки Talvenix Агента:
#  - пакети: Mono, Xvfb і трей (trayer), postfix і dovecot, openssl;
#  - stubs/out/: ключі й сертифікати-замінники (openssl): тестовий ЦСК, ключі компанії
#    ТОВ «Ромашка» (PKCS#12), прострочений ключ, ключі шлюзів ДПС і Держстату;
#  - справжні поштові сервери на localhost: postfix (25 без входу лише для цієї машини,
#    465 TLS і 587 STARTTLS із входом через dovecot) і dovecot (IMAP 993 TLS) зі скриньками
#    buh@romashka.test, zvit@sta.gov.ua, elzvit@mail.sez.ukrstat.gov.ua; пароль усіх — Zvit2026.
#    Сертифікат localhost додано до довірених системи й Mono (cert-sync).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
out=$here/out
pass=Zvit2026

if [ "${SKIP_APT:-}" != 1 ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends \
    mono-devel mono-runtime ca-certificates-mono libmono-system-windows-forms4.0-cil \
    libmono-system-web-extensions4.0-cil libmono-system-security4.0-cil libmono-system-net-http4.0-cil \
    libmono-i18n4.0-all xvfb xauth trayer xdotool imagemagick \
    postfix dovecot-imapd dovecot-core openssl ca-certificates gcc libc6-dev python3 curl
fi

# ---- ключі й сертифікати ----
mkdir -p "$out/ca/new"
cd "$out"
if [ ! -f ca.pem ]; then
  : > ca/index.txt
  echo 1000 > ca/serial
  cat > ca/ca.cnf <<CNF
[ca]
default_ca = test
[test]
dir = $out/ca
database = \$dir/index.txt
serial = \$dir/serial
new_certs_dir = \$dir/new
certificate = $out/ca.pem
private_key = $out/ca.key
default_md = sha256
policy = any
unique_subject = no
copy_extensions = none
x509_extensions = user
[any]
commonName = supplied
[user]
basicConstraints = CA:FALSE
keyUsage = digitalSignature, nonRepudiation, keyEncipherment, dataEncipherment
CNF
  openssl req -x509 -newkey rsa:2048 -nodes -utf8 -days 3650 -keyout ca.key -out ca.pem \
    -subj "/O=Тестовий ЦСК/CN=Тестовий ЦСК (замінник)/C=UA" 2>>openssl.log
  # name subject start end [p12-name]
  make_key() {
    openssl req -new -newkey rsa:2048 -nodes -utf8 -keyout "$1.key" -out "$1.csr" -subj "$2" 2>>openssl.log
    openssl ca -batch -config ca/ca.cnf -utf8 -preserveDN -notext -startdate "$3" -enddate "$4" -in "$1.csr" -out "$1.pem" 2>/dev/null
    openssl pkcs12 -export -inkey "$1.key" -in "$1.pem" -certfile ca.pem -passout "pass:$pass" -out "$1.p12"
    rm -f "$1.csr"
  }
  from=$(date -u -d '-30 days' +%Y%m%d%H%M%SZ); to=$(date -u -d '+730 days' +%Y%m%d%H%M%SZ)
  org="/O=ТОВ «Ромашка»/organizationIdentifier=NTRUA-12345678/C=UA"
  make_key director "/CN=Іваненко Олена Петрівна/title=Директор/serialNumber=TINUA-2345678901$org" "$from" "$to"
  make_key accountant "/CN=Коваль Ірина Миколаївна/title=Головний бухгалтер/serialNumber=TINUA-3456789012$org" "$from" "$to"
  make_key seal "/CN=ТОВ «Ромашка»$org" "$from" "$to"
  make_key expired "/CN=Іваненко Олена Петрівна/title=Директор/serialNumber=TINUA-2345678901$org" \
    "$(date -u -d '-400 days' +%Y%m%d%H%M%SZ)" "$(date -u -d '-35 days' +%Y%m%d%H%M%SZ)"
  make_key dps "/CN=ДПС України (шлюз, замінник)/O=Державна податкова служба України/organizationIdentifier=NTRUA-43005393/C=UA" "$from" "$to"
  make_key stat "/CN=Держстат (шлюз, замінник)/O=Державна служба статистики України/organizationIdentifier=NTRUA-37507880/C=UA" "$from" "$to"
fi
cd "$here"

# ---- поштові сервери ----
mkdir -p /etc/talvenix-mail
m=/etc/talvenix-mail
if [ ! -f $m/localhost.pem ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -keyout $m/mail-ca.key -out $m/mail-ca.pem -subj "/CN=Talvenix test mail CA" 2>/dev/null
  openssl req -new -newkey rsa:2048 -nodes -keyout $m/localhost.key -out $m/localhost.csr -subj "/CN=localhost" 2>/dev/null
  printf 'subjectAltName=DNS:localhost,IP:127.0.0.1\nextendedKeyUsage=serverAuth\n' > $m/ext.cnf
  openssl x509 -req -in $m/localhost.csr -CA $m/mail-ca.pem -CAkey $m/mail-ca.key -CAcreateserial -days 3650 -extfile $m/ext.cnf -out $m/localhost.pem
  chmod 644 $m/localhost.key
fi
cp $m/mail-ca.pem /usr/local/share/ca-certificates/talvenix-mail.crt
update-ca-certificates >/dev/null
cert-sync --quiet /etc/ssl/certs/ca-certificates.crt

id vmail >/dev/null 2>&1 || useradd -r -u 5000 -U -d /var/mail/vhosts -s /usr/sbin/nologin vmail
mkdir -p /var/mail/vhosts && chown vmail:vmail /var/mail/vhosts
: > $m/users
# Скриньки будь-якого домену доставляються сюди ж, а не назовні.
: > /etc/postfix/talvenix-mailboxes
for u in buh@romashka.test zvit@sta.gov.ua elzvit@mail.sez.ukrstat.gov.ua; do
  echo "$u:{PLAIN}$pass" >> $m/users
  echo "$u ${u#*@}/${u%@*}/Maildir/" >> /etc/postfix/talvenix-mailboxes
done
chmod 644 $m/users

cat > /etc/dovecot/dovecot.conf <<CONF
protocols = imap
listen = 127.0.0.1
ssl = required
ssl_cert = <$m/localhost.pem
ssl_key = <$m/localhost.key
auth_mechanisms = plain login
passdb {
  driver = passwd-file
  args = scheme=PLAIN username_format=%u $m/users
}
userdb {
  driver = static
  args = uid=vmail gid=vmail home=/var/mail/vhosts/%d/%n
}
mail_location = maildir:/var/mail/vhosts/%d/%n/Maildir
service imap-login {
  inet_listener imap {
    port = 0
  }
  inet_listener imaps {
    port = 993
    ssl = yes
  }
}
service auth {
  unix_listener /var/spool/postfix/private/auth {
    mode = 0660
    user = postfix
    group = postfix
  }
}
log_path = /var/log/dovecot.log
CONF

echo '/./ OK' > /etc/postfix/talvenix-domains
postconf -e "myhostname = mail.localhost" "mydestination =" "inet_interfaces = loopback-only" "inet_protocols = ipv4" \
  "mynetworks = 127.0.0.0/8" "relayhost =" "alias_maps =" "alias_database =" "local_recipient_maps =" \
  "virtual_mailbox_domains = regexp:/etc/postfix/talvenix-domains" \
  "virtual_mailbox_maps = texthash:/etc/postfix/talvenix-mailboxes" \
  "virtual_mailbox_base = /var/mail/vhosts" "virtual_uid_maps = static:5000" "virtual_gid_maps = static:5000" \
  "smtpd_tls_cert_file = $m/localhost.pem" "smtpd_tls_key_file = $m/localhost.key" "smtpd_tls_security_level = may" \
  "smtpd_sasl_type = dovecot" "smtpd_sasl_path = private/auth" \
  "smtpd_relay_restrictions = permit_mynetworks permit_sasl_authenticated reject_unauth_destination" \
  "maillog_file = /var/log/postfix.log"
postconf -M "submission/inet=submission inet n - n - - smtpd" "smtps/inet=smtps inet n - n - - smtpd"
for s in submission smtps; do
  postconf -P "$s/inet/smtpd_sasl_auth_enable=yes" "$s/inet/smtpd_client_restrictions=permit_sasl_authenticated,reject"
done
postconf -P "submission/inet/smtpd_tls_security_level=encrypt" "smtps/inet/smtpd_tls_wrappermode=yes"
postconf -F '*/*/chroot = n'

# Без systemd: зупинити, якщо працюють, і запустити знову.
doveadm stop >/dev/null 2>&1 || true
postfix stop >/dev/null 2>&1 || true
sleep 1
dovecot </dev/null >/dev/null 2>&1
postfix start </dev/null >/dev/null 2>&1
for p in 25 465 587 993; do
  for i in $(seq 1 30); do (exec 3<>/dev/tcp/127.0.0.1/$p) 2>/dev/null && break; sleep 0.5; done
done
echo "stubs: ключі в $out, пошта на localhost (25, 465, 587, 993) готова"
