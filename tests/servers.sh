#!/usr/bin/env bash
# Installs and starts, on 127.0.0.1 (Dovecot also on ::1), the servers that the tests talk to:
# Dovecot (POP3/IMAP4, plain, SSL, STARTTLS, APOP, CRAM-MD5, NTLM), Dante (SOCKS4/5) and Squid (HTTP CONNECT).
# Builds the secur32 stand-in (stubs/secur32). Writes their settings to $TEST_HOME (a new temporary folder)
# and the ports to $TEST_HOME/env. Usage: source it, or run it with "dovecot" to start Dovecot alone.
set -euo pipefail
root="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
export TEST_HOME="${TEST_HOME:-$(mktemp -d /tmp/eagetmail.XXXXXX)}"
chmod 755 "$TEST_HOME"

export MAIL_USER=tester MAIL_PASSWORD=secret
export POP3_PORT=11110 IMAP4_PORT=11143 POP3S_PORT=11995 IMAPS_PORT=11993
export SOCKS_PORT=11080 HTTP_PROXY_PORT=13128 HTTP_BASIC_PORT=13129 HTTP_NTLM_PORT=13130
export PROXY_USER=eagproxy

install_packages() {
    local missing=""
    for p in dovecot-imapd dovecot-pop3d dante-server squid openssl libssl-dev gcc; do
        dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"
    done
    if [ -n "$missing" ]; then
        apt-get update -qq
        DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
    fi
}

start_dovecot() {
    local d="$TEST_HOME/dovecot"
    mkdir -p "$d/mail" "$d/run"
    # a certificate for 127.0.0.1 alone, trusted beside the system's ones (the stand-in checks it)
    openssl req -x509 -nodes -newkey rsa:2048 -days 2 -subj "/CN=127.0.0.1" -addext "subjectAltName=IP:127.0.0.1" \
        -keyout "$d/key.pem" -out "$d/cert.pem" >/dev/null 2>&1
    cat /etc/ssl/certs/ca-certificates.crt "$d/cert.pem" > "$TEST_HOME/trusted.pem" 2>/dev/null || cp "$d/cert.pem" "$TEST_HOME/trusted.pem"
    export SSL_CERT_FILE="$TEST_HOME/trusted.pem"
    # a mailbox for each group of tests, so that they do not meet
    for u in "$MAIL_USER" pop imap folder session secure proxy; do
        echo "$u:{PLAIN}$MAIL_PASSWORD"
    done > "$d/passwd"
    printf '%s\n' 'quoted:{PLAIN}a "b" c\d' >> "$d/passwd"
    printf '#!/bin/sh\nexec /usr/lib/squid/ntlm_fake_auth\n' > "$d/ntlm-helper"
    chmod 755 "$d/ntlm-helper"
    chown -R dovecot:dovecot "$d/mail"
    cat > "$d/dovecot.conf" <<CONF
protocols = imap pop3
listen = 127.0.0.1, ::1
base_dir = $d/run
state_dir = $d/run
log_path = $d/dovecot.log
first_valid_uid = 1
ssl = yes
ssl_cert = <$d/cert.pem
ssl_key = <$d/key.pem
disable_plaintext_auth = no
auth_mechanisms = plain login cram-md5 apop ntlm
auth_use_winbind = yes
auth_winbind_helper_path = $d/ntlm-helper
passdb {
  driver = passwd-file
  args = $d/passwd
}
userdb {
  driver = static
  args = uid=dovecot gid=dovecot home=$d/mail/%u
}
mail_location = maildir:$d/mail/%u
namespace inbox {
  inbox = yes
  separator = /
}
service pop3-login {
  inet_listener pop3 {
    port = $POP3_PORT
  }
  inet_listener pop3s {
    port = $POP3S_PORT
    ssl = yes
  }
}
service imap-login {
  inet_listener imap {
    port = $IMAP4_PORT
  }
  inet_listener imaps {
    port = $IMAPS_PORT
    ssl = yes
  }
}
pop3_uidl_format = %08Xu%08Xv
CONF
    dovecot -c "$d/dovecot.conf"
}

build_stub() {
    gcc -shared -fPIC -Wno-deprecated-declarations -o "$root/stubs/secur32/secur32.dll" \
        "$root/stubs/secur32/secur32.c" -lssl -lcrypto
}

# Dante: SOCKS4 and SOCKS5, with or without the username method, checked against a system user
start_dante() {
    local d="$TEST_HOME/dante"
    mkdir -p "$d"
    id "$PROXY_USER" >/dev/null 2>&1 || useradd -M -s /usr/sbin/nologin "$PROXY_USER"
    echo "$PROXY_USER:$MAIL_PASSWORD" | chpasswd
    cat > "$d/danted.conf" <<CONF
logoutput: $d/danted.log
internal: 127.0.0.1 port = $SOCKS_PORT
external: 127.0.0.1
external: ::1
clientmethod: none
socksmethod: username none
user.privileged: root
user.unprivileged: nobody
client pass {
  from: 127.0.0.0/8 to: 0.0.0.0/0
}
socks pass {
  from: 127.0.0.0/8 to: 127.0.0.0/8
  command: connect
}
socks pass {
  from: 127.0.0.0/8 to: ::1/128
  command: connect
}
CONF
    /usr/sbin/danted -D -f "$d/danted.conf" -p "$d/danted.pid"
}

# Squid: HTTP CONNECT to 127.0.0.1, one instance with no authentication, one with Basic, one with NTLM
start_squid() {
    local name=$1 port=$2 auth=$3
    local d="$TEST_HOME/squid-$name"
    mkdir -p "$d"
    chown proxy:proxy "$d"
    cat > "$d/squid.conf" <<CONF
http_port 127.0.0.1:$port
visible_hostname localhost
pid_filename $d/squid.pid
cache_log $d/cache.log
access_log $d/access.log
coredump_dir $d
cache deny all
shutdown_lifetime 1 seconds
pinger_enable off
acl CONNECT method CONNECT
acl mailhost dst 127.0.0.1
$auth
http_access deny !CONNECT
http_access deny !mailhost
http_access allow all
CONF
    # each instance under its own service name, so that their shared memory segments do not clash
    squid -N -n "squid$name" -f "$d/squid.conf" &
}

start_proxies() {
    start_dante
    local d="$TEST_HOME/squid-basic"
    mkdir -p "$d"
    echo "$PROXY_USER:$(openssl passwd -apr1 "$MAIL_PASSWORD")" > "$d/passwd"
    chmod 644 "$d/passwd"
    start_squid plain "$HTTP_PROXY_PORT" ""
    start_squid basic "$HTTP_BASIC_PORT" "auth_param basic program /usr/lib/squid/basic_ncsa_auth $d/passwd
acl authed proxy_auth REQUIRED
http_access deny !authed"
    start_squid ntlm "$HTTP_NTLM_PORT" "auth_param ntlm program /usr/lib/squid/ntlm_fake_auth
acl authed proxy_auth REQUIRED
http_access deny !authed"
    for port in "$SOCKS_PORT" "$HTTP_PROXY_PORT" "$HTTP_BASIC_PORT" "$HTTP_NTLM_PORT"; do
        for i in $(seq 1 100); do
            (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break
            sleep 0.2
        done
    done
}

stop_servers() {
    [ -f "$TEST_HOME/dovecot/dovecot.conf" ] && dovecot -c "$TEST_HOME/dovecot/dovecot.conf" stop 2>/dev/null || true
    for pid in "$TEST_HOME"/dante/danted.pid "$TEST_HOME"/squid-*/squid.pid; do
        [ -f "$pid" ] && kill "$(cat "$pid")" 2>/dev/null || true
    done
    # Squid takes a moment to go, and removes its pid file when it has
    for i in $(seq 1 50); do
        ls "$TEST_HOME"/squid-*/squid.pid >/dev/null 2>&1 || break
        sleep 0.2
    done
}

# a message with an attachment in the Maildir of $MAIL_USER, for the example
put_message() {
    local box="$TEST_HOME/dovecot/mail/$MAIL_USER"
    mkdir -p "$box/new" "$box/cur" "$box/tmp"
    printf '%s\r\n' "From: Sender <sender@example.com>" "To: $MAIL_USER@example.com" "Subject: Hello from Dovecot" \
        "Date: Tue, 03 Dec 2024 11:03:13 +0000" "MIME-Version: 1.0" "Content-Type: multipart/mixed; boundary=b" "" \
        "--b" "Content-Type: text/plain" "" "Hello." "--b" "Content-Type: text/plain; name=notes.txt" \
        "Content-Disposition: attachment; filename=notes.txt" "" "Some notes." "--b--" > "$box/new/1733223793.example"
    chown -R dovecot:dovecot "$TEST_HOME/dovecot/mail"
}

install_packages
build_stub
if [ "${1:-}" = "dovecot" ]; then
    start_dovecot
    put_message
    echo "Dovecot runs on 127.0.0.1: POP3 $POP3_PORT, IMAP4 $IMAP4_PORT, POP3S $POP3S_PORT, IMAPS $IMAPS_PORT; user $MAIL_USER, password $MAIL_PASSWORD"
    echo "Trust its certificate with: export SSL_CERT_FILE=$SSL_CERT_FILE"
    echo "Stop it with: dovecot -c $TEST_HOME/dovecot/dovecot.conf stop"
else
    trap stop_servers EXIT
    start_dovecot
    start_proxies
fi
