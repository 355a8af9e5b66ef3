#!/usr/bin/env bash
# Starts or stops the loopback hosts the programs and tests use: MariaDB (the consumers database and
# the tenant databases), Redis, Dovecot (the IMAP/POP3 mailboxes the e-mail monitor reads) and an SMTP
# sink (aiosmtpd, the tenant's EmailServer/EmailPort), and slapd (the test directory in place of Active
# Directory, from tests/ldap), an FTP server (pyftpdlib, for FTPPush), and the SOAP and SharePoint
# stand-ins of stubs/ (for WebService/Remedy and UploadToSharePoint), each
# with a private data folder under .run/, stopped by pid.
#   scripts/hosts.sh start   creates the data folders and the schema on first use, then starts them;
#                            Dovecot, the SMTP sink, slapd and the FTP server only where installed (.ci/run installs them)
#   scripts/hosts.sh stop
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
run=$root/.run
db_port=${DB_PORT:-3307}
redis_port=${REDIS_PORT:-6380}
imap_port=${IMAP_PORT:-1143}
pop3_port=${POP3_PORT:-1110}
smtp_port=${SMTP_PORT:-2525}
ldap_port=${LDAP_PORT:-3389}
ftp_port=${FTP_PORT:-2121}
soap_port=${SOAP_PORT:-8091}
sharepoint_port=${SHAREPOINT_PORT:-8092}
mongo_port=${MONGO_PORT:-27018}
mkdir -p "$run"

alive() { [ -f "$1" ] && kill -0 "$(cat "$1")" 2>/dev/null; }
# Waits up to ten seconds for a listener on 127.0.0.1:$1.
wait_port() { for _ in $(seq 1 40); do (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null && break; sleep 0.25; done; }
# Prints the first python3 that can import the module $1; fails where none can.
python_with() { local py; for py in python3 /usr/bin/python3; do "$py" -c "import $1" 2>/dev/null && { echo "$py"; return 0; }; done; return 1; }

start_db() {
  alive "$run/mariadb.pid" && return 0
  local data=$run/mariadb
  cat > "$run/my.cnf" <<CNF
[mariadbd]
datadir=$data
socket=$run/mariadb.sock
pid-file=$run/mariadb.pid
port=$db_port
bind-address=127.0.0.1
user=$(id -un)
lower_case_table_names=1
sql_mode=ANSI_QUOTES,PIPES_AS_CONCAT,NO_ENGINE_SUBSTITUTION
character-set-server=utf8mb4
log-error=$run/mariadb.err
CNF
  local fresh=0
  if [ ! -d "$data/mysql" ]; then
    mariadb-install-db --defaults-file="$run/my.cnf" --auth-root-authentication-method=normal --skip-test-db >/dev/null
    fresh=1
  fi
  mariadbd --defaults-file="$run/my.cnf" >/dev/null 2>&1 &
  for _ in $(seq 1 60); do
    mariadb --socket="$run/mariadb.sock" -uroot -e 'select 1' >/dev/null 2>&1 && break
    sleep 0.5
  done
  if [ "$fresh" = 1 ]; then
    bash "$root/db/load.sh"
  fi
}

start_redis() {
  alive "$run/redis.pid" && return 0
  redis-server --bind 127.0.0.1 --port "$redis_port" --dir "$run" --pidfile "$run/redis.pid" \
    --daemonize yes --save "" --appendonly no --logfile "$run/redis.log" </dev/null >/dev/null 2>&1
  for _ in $(seq 1 20); do redis-cli -p "$redis_port" ping >/dev/null 2>&1 && break; sleep 0.25; done
}

# Dovecot on 127.0.0.1 (IMAP imap_port, POP3 pop3_port; no TLS, plain-text logins), its config, state,
# sockets and pid under .run/dovecot/, log .run/dovecot.log. One mailbox user, monitor / monitor
# (passwd-file .run/dovecot/users), with a maildir under .run/dovecot/mail/monitor. Run as root, the
# mail files belong to nobody (Dovecot refuses uid 0), its auth runs as root and its mail processes
# chroot into .run/dovecot/mail, so that none has to pass a private folder above the checkout; the
# login processes run as Debian's dovenull. Otherwise everything runs as the calling user.
start_mail() {
  command -v dovecot >/dev/null || { echo "dovecot not installed: no IMAP/POP3 host" >&2; return 0; }
  local d=$run/dovecot
  alive "$d/run/master.pid" && return 0
  mkdir -p "$d/run" "$d/state" "$d/mail"
  local internal internal_group login mail_uid mail_gid home=$d/mail chroot=""
  if [ "$(id -u)" = 0 ]; then
    internal=root internal_group=root login=dovenull
    mail_uid=$(id -u nobody) mail_gid=$(id -g nobody)
    chown -R "$mail_uid:$mail_gid" "$d/mail"
    home="" chroot="valid_chroot_dirs = $d/mail
mail_chroot = $d/mail"
  else
    internal=$(id -un) internal_group=$(id -gn) login=$(id -un)
    mail_uid=$(id -u) mail_gid=$(id -g)
  fi
  echo 'monitor:{PLAIN}monitor' > "$d/users"
  cat > "$d/dovecot.conf" <<CNF
instance_name = enterprise-dovecot
base_dir = $d/run
state_dir = $d/state
log_path = $run/dovecot.log
protocols = imap pop3
listen = 127.0.0.1
ssl = no
disable_plaintext_auth = no
auth_mechanisms = plain login
default_internal_user = $internal
default_internal_group = $internal_group
default_login_user = $login
first_valid_uid = 1
mail_location = maildir:~
$chroot
passdb {
  driver = passwd-file
  args = scheme=PLAIN username_format=%u $d/users
}
userdb {
  driver = static
  args = uid=$mail_uid gid=$mail_gid home=$home/%u
}
service imap-login {
  chroot =
  inet_listener imap {
    port = $imap_port
  }
  inet_listener imaps {
    port = 0
  }
}
service pop3-login {
  chroot =
  inet_listener pop3 {
    port = $pop3_port
  }
  inet_listener pop3s {
    port = 0
  }
}
service anvil {
  chroot =
}
CNF
  dovecot -c "$d/dovecot.conf" </dev/null >>"$run/dovecot.log" 2>&1
  wait_port "$imap_port"
}

# The SMTP sink on 127.0.0.1:smtp_port (aiosmtpd from Debian's python3-aiosmtpd, no TLS, no login): every
# message the programs send is stored as one file in the maildir .run/smtp/mail (new/), log .run/smtp.log,
# pid .run/smtp.pid. Only where some python3 can import aiosmtpd (.ci/run installs python3-aiosmtpd).
start_smtp() {
  alive "$run/smtp.pid" && return 0
  local py
  py=$(python_with aiosmtpd) || { echo "python3-aiosmtpd not installed: no SMTP host" >&2; return 0; }
  mkdir -p "$run/smtp/mail/new" "$run/smtp/mail/cur" "$run/smtp/mail/tmp"
  "$py" -m aiosmtpd -n -l "127.0.0.1:$smtp_port" -c aiosmtpd.handlers.Mailbox "$run/smtp/mail" \
    </dev/null >>"$run/smtp.log" 2>&1 &
  echo $! > "$run/smtp.pid"
  wait_port "$smtp_port"
}

# slapd (stands in for Active Directory) on ldap://127.0.0.1:ldap_port/, config (cn=config, slapd -F) and
# mdb data under .run/slapd/, pid .run/slapd/slapd.pid, log .run/slapd.log. Built on first use with slapadd
# from the files shipped with the tests (tests/ldap: config.ldif, the small AD schema ad.ldif, the entries
# seed.ldif); suffix dc=example,dc=org, bind cn=admin,dc=example,dc=org / admin, anonymous read. Only where
# slapd is installed (.ci/run installs slapd and ldap-utils).
start_ldap() {
  local slapd slapadd
  slapd=$(command -v slapd || echo /usr/sbin/slapd)
  slapadd=$(command -v slapadd || echo /usr/sbin/slapadd)
  [ -x "$slapd" ] && [ -x "$slapadd" ] || { echo "slapd not installed: no LDAP host" >&2; return 0; }
  local d=$run/slapd src=$root/tests/ldap
  alive "$d/slapd.pid" && return 0
  if [ ! -f "$d/ready" ]; then
    rm -rf "$d"
    mkdir -p "$d/config" "$d/data"
    sed -e "s|@RUN@|$d|g" -e "s|@SCHEMA@|/etc/ldap/schema|g" -e "s|@AD@|$src/ad.ldif|g" "$src/config.ldif" > "$d/config.ldif"
    "$slapadd" -n 0 -F "$d/config" -l "$d/config.ldif" >>"$run/slapd.log" 2>&1
    "$slapadd" -n 1 -F "$d/config" -l "$src/seed.ldif" >>"$run/slapd.log" 2>&1
    touch "$d/ready"
  fi
  "$slapd" -F "$d/config" -h "ldap://127.0.0.1:$ldap_port/" </dev/null >>"$run/slapd.log" 2>&1
  wait_port "$ldap_port"
}

# The FTP server on 127.0.0.1:ftp_port (pyftpdlib from Debian's python3-pyftpdlib; passive mode, no TLS):
# one user, transfer / transfer, with write access to the folder .run/ftp/root (it holds a folder
# incoming/); log .run/ftp.log, pid .run/ftp.pid. Only where some python3 can import pyftpdlib.
start_ftp() {
  alive "$run/ftp.pid" && return 0
  local py
  py=$(python_with pyftpdlib) || { echo "python3-pyftpdlib not installed: no FTP host" >&2; return 0; }
  mkdir -p "$run/ftp/root/incoming"
  "$py" -m pyftpdlib -i 127.0.0.1 -p "$ftp_port" -w -d "$run/ftp/root" -u transfer -P transfer \
    </dev/null >>"$run/ftp.log" 2>&1 &
  echo $! > "$run/ftp.pid"
  wait_port "$ftp_port"
}

# The stand-ins of stubs/ (python3's standard library only): the SOAP ticket service of
# stubs/SoapService on 127.0.0.1:soap_port (tickets in .run/soap/tickets, log .run/soap.log, pid
# .run/soap.pid) and the SharePoint folder of stubs/SharePoint on 127.0.0.1:sharepoint_port (user
# sharepoint / sharepoint, files in .run/sharepoint/files, log .run/sharepoint.log, pid .run/sharepoint.pid)
# and the MongoDB server of stubs/MongoServer on 127.0.0.1:mongo_port (appSetting mongo_connection; its
# databases in .run/mongo, log .run/mongo.log, pid .run/mongo.pid).
start_stub() {
  local name=$1; shift
  alive "$run/$name.pid" && return 0
  python3 "$@" </dev/null >>"$run/$name.log" 2>&1 &
  echo $! > "$run/$name.pid"
}
start_stubs() {
  start_stub soap "$root/stubs/SoapService/soap_service.py" "$soap_port" "$run/soap/tickets"
  start_stub sharepoint "$root/stubs/SharePoint/sharepoint.py" "$sharepoint_port" "$run/sharepoint/files" sharepoint sharepoint
  start_stub mongo "$root/stubs/MongoServer/mongo_server.py" "$mongo_port" "$run/mongo"
  local port
  for port in "$soap_port" "$sharepoint_port" "$mongo_port"; do
    wait_port "$port"
  done
}

stop_pid() {
  local f=$1
  if [ -f "$f" ]; then
    local pid; pid=$(cat "$f")
    kill "$pid" 2>/dev/null || true
    for _ in $(seq 1 40); do kill -0 "$pid" 2>/dev/null || break; sleep 0.25; done
    rm -f "$f"
  fi
}

case "${1:-}" in
  start) start_db; start_redis; start_mail; start_smtp; start_ldap; start_ftp; start_stubs ;;
  stop) stop_pid "$run/mongo.pid"; stop_pid "$run/sharepoint.pid"; stop_pid "$run/soap.pid"; stop_pid "$run/ftp.pid"; stop_pid "$run/slapd/slapd.pid"; stop_pid "$run/smtp.pid"; stop_pid "$run/dovecot/run/master.pid"; stop_pid "$run/redis.pid"; stop_pid "$run/mariadb.pid" ;;
  *) echo "usage: $0 start|stop" >&2; exit 2 ;;
esac
