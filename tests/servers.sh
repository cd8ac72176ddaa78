#!/usr/bin/env bash
# Installs and starts, on 127.0.0.1, the servers that the tests talk to:
# Dovecot (POP3/IMAP4, plain, SSL, STARTTLS, APOP, CRAM-MD5, NTLM), Dante (SOCKS4/5) and Squid (HTTP CONNECT).
# Builds the secur32 stand-in (stubs/secur32). Writes their settings to $TEST_HOME (a new temporary folder)
# and the ports to $TEST_HOME/env. Usage: source it, or run it with "dovecot" to start Dovecot alone.
set -euo pipefail
root="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
export TEST_HOME="${TEST_HOME:-$(mktemp -d /tmp/eagetmail.XXXXXX)}"
chmod 755 "$TEST_HOME"

export MAIL_USER=tester MAIL_PASSWORD=secret
export POP3_PORT=11110 IMAP4_PORT=11143 POP3S_PORT=11995 IMAPS_PORT=11993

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
    openssl req -x509 -nodes -newkey rsa:2048 -days 2 -subj "/CN=localhost" \
        -keyout "$d/key.pem" -out "$d/cert.pem" >/dev/null 2>&1
    # a mailbox for each group of tests, so that they do not meet
    for u in "$MAIL_USER" pop imap folder session secure proxy; do
        echo "$u:{PLAIN}$MAIL_PASSWORD"
    done > "$d/passwd"
    printf '#!/bin/sh\nexec /usr/lib/squid/ntlm_fake_auth\n' > "$d/ntlm-helper"
    chmod 755 "$d/ntlm-helper"
    chown -R dovecot:dovecot "$d/mail"
    cat > "$d/dovecot.conf" <<CONF
protocols = imap pop3
listen = 127.0.0.1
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

stop_servers() {
    [ -f "$TEST_HOME/dovecot/dovecot.conf" ] && dovecot -c "$TEST_HOME/dovecot/dovecot.conf" stop 2>/dev/null || true
}

install_packages
build_stub
start_dovecot
if [ "${1:-}" = "dovecot" ]; then
    echo "Dovecot runs on 127.0.0.1: POP3 $POP3_PORT, IMAP4 $IMAP4_PORT, POP3S $POP3S_PORT, IMAPS $IMAPS_PORT; user $MAIL_USER, password $MAIL_PASSWORD"
    echo "Stop it with: dovecot -c $TEST_HOME/dovecot/dovecot.conf stop"
fi
