#!/usr/bin/env bash
# Installs (when missing) and starts what Focus needs on 127.0.0.1: MariaDB (lower-case-table-names=1)
# with a fresh `focus` database loaded from src/Focus/db/focus.sql, redis-server, and the stand-in of
# stubs/StandIn for the outside servers (config centre, SMS gateway, U8 EAI, K3 Cloud).
set -euo pipefail
cd "$(dirname "$0")"
DATA=/var/tmp/focus-mariadb
SOCK=$DATA/mysqld.sock

if ! command -v mariadbd >/dev/null || ! command -v redis-server >/dev/null; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server redis-server >/dev/null
fi

if ! mariadb-admin --socket=$SOCK -uroot ping >/dev/null 2>&1; then
  if [ ! -d $DATA/mysql ]; then
    mkdir -p $DATA
    mariadb-install-db --user=root --datadir=$DATA/db --auth-root-authentication-method=socket >/dev/null
    mkdir -p $DATA/mysql
  fi
  (mariadbd --user=root --datadir=$DATA/db --socket=$SOCK --bind-address=127.0.0.1 --port=3306 \
     --lower-case-table-names=1 --skip-name-resolve --pid-file=$DATA/mysqld.pid >$DATA/mysqld.log 2>&1 &)
  for i in $(seq 60); do mariadb-admin --socket=$SOCK -uroot ping >/dev/null 2>&1 && break; sleep 1; done
fi
mariadb --socket=$SOCK -uroot <<'SQL'
drop database if exists focus;
create database focus character set utf8mb4;
create user if not exists 'focus'@'127.0.0.1' identified by 'focus';
grant all on focus.* to 'focus'@'127.0.0.1';
SQL
mariadb --socket=$SOCK -uroot focus < src/Focus/db/focus.sql

redis-cli -h 127.0.0.1 ping >/dev/null 2>&1 || redis-server --bind 127.0.0.1 --port 6379 --save '' --appendonly no --daemonize yes >/dev/null
redis-cli -h 127.0.0.1 flushall >/dev/null

# The stand-in of this checkout replaces one that an earlier run left.
pkill -f "StandIn.dll --urls http://127.0.0.1:5099" && sleep 1
dotnet build stubs/StandIn -c Release -v q -nologo --disable-build-servers >/dev/null 2>&1
(cd stubs/StandIn/bin/Release/net10.0 && nohup dotnet StandIn.dll --urls http://127.0.0.1:5099 >/var/tmp/focus-standin.log 2>&1 &)
for i in $(seq 60); do curl -s -o /dev/null http://127.0.0.1:5099/config/get && break; sleep 1; done
echo "services: mariadb, redis and the stand-in are up on 127.0.0.1"
