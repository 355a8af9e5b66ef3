#!/usr/bin/env bash
# Starts or stops the loopback hosts the programs and tests use: MariaDB (the consumers database and
# the tenant databases) and Redis, each with a private data folder under .run/, stopped by pid.
#   scripts/hosts.sh start   creates the data folders and the schema on first use, then starts both
#   scripts/hosts.sh stop
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
run=$root/.run
db_port=${DB_PORT:-3307}
redis_port=${REDIS_PORT:-6380}
mkdir -p "$run"

alive() { [ -f "$1" ] && kill -0 "$(cat "$1")" 2>/dev/null; }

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
    --daemonize yes --save "" --appendonly no --logfile "$run/redis.log"
  for _ in $(seq 1 20); do redis-cli -p "$redis_port" ping >/dev/null 2>&1 && break; sleep 0.25; done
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
  start) start_db; start_redis ;;
  stop) stop_pid "$run/redis.pid"; stop_pid "$run/mariadb.pid" ;;
  *) echo "usage: $0 start|stop" >&2; exit 2 ;;
esac
