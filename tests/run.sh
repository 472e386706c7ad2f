#!/usr/bin/env bash
# The README's test command: installs and starts what the tests need (PostgreSQL, Dovecot, the
# stand-ins in stubs/), builds, runs the tests and stops what it started.
set -eu
cd "$(dirname "$0")/.."
apt-get update -qq
DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql dovecot-imapd dovecot-pop3d unixodbc \
    odbc-postgresql libcurl4-openssl-dev openssl make gcc >/dev/null
dotnet build -v q --nologo src/quaneVik.csproj
make -s -C stubs
dotnet build -v q --nologo tests/quaneVik.Tests
install -D -m 644 stubs/accMibPatternDef.xml /usr/share/quane/accserver/server/pmd/pool/accMibPatternDef.xml

t=$(mktemp -d /tmp/quanevik-tests.XXXXXX)
chmod 755 "$t"
pgbin=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)
cleanup() {
    kill $(jobs -p) 2>/dev/null || true
    dovecot -c "$t/dovecot.conf" stop 2>/dev/null || true
    runuser -u postgres -- "$pgbin/pg_ctl" -D "$t/pg" -m fast -w stop >/dev/null 2>&1 || true
    rm -rf "$t"
}
trap cleanup EXIT

# PostgreSQL with the server tables, reached through the DSN qvtest
mkdir "$t/pg" && chown postgres "$t/pg"
runuser -u postgres -- "$pgbin/initdb" -D "$t/pg" -A trust -U postgres >/dev/null
runuser -u postgres -- "$pgbin/pg_ctl" -D "$t/pg" -l "$t/pg/log" -w \
    -o "-p 55432 -k $t/pg -c listen_addresses=127.0.0.1" start >/dev/null
psql -q -h 127.0.0.1 -p 55432 -U postgres -c "CREATE DATABASE accserver"
psql -q -h 127.0.0.1 -p 55432 -U postgres -d accserver -f src/accserver.sql
printf '[qvtest]\nDriver=PostgreSQL Unicode\nServername=127.0.0.1\nPort=55432\nDatabase=accserver\n' > "$t/odbc.ini"

# A test CA and a certificate for 127.0.0.1, localhost and the sign-in host
openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj "/CN=quaneVik test CA" -keyout "$t/ca.key" -out "$t/ca.pem" \
    -addext basicConstraints=critical,CA:TRUE -addext keyUsage=keyCertSign,cRLSign 2>/dev/null
openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout "$t/server.key" -out "$t/server.csr" 2>/dev/null
printf 'subjectAltName=DNS:localhost,DNS:login.microsoftonline.com,IP:127.0.0.1\n' > "$t/san.ext"
openssl x509 -req -days 2 -in "$t/server.csr" -CA "$t/ca.pem" -CAkey "$t/ca.key" -CAcreateserial \
    -extfile "$t/san.ext" -out "$t/server.pem" 2>/dev/null
cat /etc/ssl/certs/ca-certificates.crt "$t/ca.pem" > "$t/ca-bundle.pem" 2>/dev/null || cp "$t/ca.pem" "$t/ca-bundle.pem"
chmod 644 "$t/server.key"

# Dovecot: user mailer with password secret, or with a token that the sign-in stand-in issued
mkdir -p "$t/mail" "$t/dovecot" && chown dovecot:dovecot "$t/mail"
echo 'mailer:{PLAIN}secret::::::' > "$t/dovecot/users"
printf 'introspection_mode = post\nintrospection_url = http://127.0.0.1:18080/introspect\nusername_attribute = username\nactive_attribute = active\nactive_value = true\n' \
    > "$t/dovecot/oauth2.conf.ext"
cat > "$t/dovecot.conf" <<CONF
base_dir = $t/dovecot/run
state_dir = $t/dovecot/state
log_path = $t/dovecot/dovecot.log
protocols = imap pop3
listen = 127.0.0.1
ssl = yes
ssl_cert = <$t/server.pem
ssl_key = <$t/server.key
disable_plaintext_auth = no
auth_mechanisms = plain login xoauth2
mail_location = maildir:$t/mail/%u
first_valid_uid = 1
pop3_uidl_format = %08Xu%08Xv
passdb {
  driver = passwd-file
  args = $t/dovecot/users
}
passdb {
  driver = oauth2
  mechanisms = xoauth2
  args = $t/dovecot/oauth2.conf.ext
}
userdb {
  driver = static
  args = uid=dovecot gid=dovecot home=$t/mail/%u
}
service imap-login {
  inet_listener imap {
    port = 10143
  }
  inet_listener imaps {
    port = 10993
    ssl = yes
  }
}
service pop3-login {
  inet_listener pop3 {
    port = 10110
  }
  inet_listener pop3s {
    port = 10995
    ssl = yes
  }
}
CONF
dovecot -c "$t/dovecot.conf"

# The stand-ins for the Evatic web service and the Entra ID sign-in service
mkdir "$t/evatic"
dotnet stubs/EvaticService/bin/Debug/net10.0/EvaticService.dll 18090 evatic evpass "$t/evatic" > "$t/evatic.log" &
dotnet stubs/EntraIdProxy/bin/Debug/net10.0/EntraIdProxy.dll 18080 mailer "$t/server.pem" "$t/server.key" > "$t/entraid.log" &
sleep 2

export ODBCINI="$t/odbc.ini" SSL_CERT_FILE="$t/ca-bundle.pem" QV_EVATIC_STORE="$t/evatic" \
       HTTPS_PROXY=http://127.0.0.1:18080 NO_PROXY=127.0.0.1,localhost
mkdir "$t/tmp"
TMPDIR="$t/tmp" dotnet test --no-build --nologo tests/quaneVik.Tests
