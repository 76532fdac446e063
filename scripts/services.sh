#!/usr/bin/env bash
# Starts what the site needs on this machine: MariaDB with the site's database and user (named in
# appsettings.json, schema.sql loaded into a new database) and the mail stand-in (aiosmtpd with
# STARTTLS on 127.0.0.1:587; each mail lands as a file in /var/mail/site/new).
set -e
cd "$(dirname "$0")/.."
need=""
[ -x /usr/sbin/mariadbd ] || need="mariadb-server"
/usr/bin/python3 -c "import aiosmtpd" 2>/dev/null || need="$need python3-aiosmtpd"
if [ -n "$need" ]; then
  apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q $need openssl ca-certificates
fi
mariadb-admin ping >/dev/null 2>&1 || service mariadb start

# The database (the first argument, else the one in appsettings.json) and the site's user; schema.sql
# is loaded into a new database.
conn=$(python3 -c "import json;print(json.load(open('src/WebApplication1/appsettings.json'))['ConnectionStrings']['Default'])")
field() { echo "$conn" | tr ';' '\n' | sed -n "s/^$1=//p"; }
db=${1:-$(field database)}
mariadb -e "CREATE USER IF NOT EXISTS '$(field user)'@'localhost' IDENTIFIED BY '$(field password)';
  GRANT ALL ON \`$db\`.* TO '$(field user)'@'localhost';"
if [ -z "$(mariadb -N -e "SHOW DATABASES LIKE '$db'")" ]; then
  mariadb -e "CREATE DATABASE \`$db\`" && mariadb "$db" < src/WebApplication1/schema.sql
fi

# Mail stand-in with a self-signed certificate for localhost that the machine trusts.
if ! (exec 3<>/dev/tcp/127.0.0.1/587) 2>/dev/null; then
  mkdir -p /var/mail/site/{new,cur,tmp} /etc/site-mail
  if [ ! -f /etc/site-mail/cert.pem ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost -addext subjectAltName=DNS:localhost \
      -keyout /etc/site-mail/key.pem -out /etc/site-mail/cert.pem 2>/dev/null
    cp /etc/site-mail/cert.pem /usr/local/share/ca-certificates/site-mail.crt && update-ca-certificates >/dev/null
  fi
  nohup /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:587 --tlscert /etc/site-mail/cert.pem --tlskey /etc/site-mail/key.pem \
    -c aiosmtpd.handlers.Mailbox /var/mail/site >/var/log/site-mail.log 2>&1 &
  for i in $(seq 20); do (exec 3<>/dev/tcp/127.0.0.1/587) 2>/dev/null && break; sleep 0.5; done
fi
