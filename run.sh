#!/usr/bin/env bash
# Installs what is missing and starts the service's hosts: PostgreSQL with the CashPOS database
# (made anew for the tests, kept for the service once made), RabbitMQ with myExchange and the
# queue myQueue bound by myMessage, and the SQL Server stand-in. Then `./run.sh test` builds and
# runs the tests, and `./run.sh start` builds the service and starts it under mono-service.
set -euo pipefail
cd "$(dirname "$0")"

missing=$(for p in mono-devel mono-4.0-service postgresql rabbitmq-server; do dpkg -s $p >/dev/null 2>&1 || echo $p; done)
if [ -n "$missing" ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
fi

pkill -f SqlServer.exe && while (exec 3<>/dev/tcp/localhost/1433) 2>/dev/null; do sleep 0.2; done

pg_ctlcluster 15 main status >/dev/null || pg_ctlcluster 15 main start
if [ "${1:-}" = test ] || ! runuser -u postgres -- psql -tAc "SELECT 1 FROM pg_database WHERE datname = 'cashpos'" | grep -q .; then
  runuser -u postgres -- psql -q -c "DROP DATABASE IF EXISTS cashpos WITH (FORCE)" -c "DROP ROLE IF EXISTS cashpos" \
    -c "CREATE ROLE cashpos LOGIN PASSWORD 'cashpos'" -c "CREATE DATABASE cashpos OWNER cashpos"
  PGPASSWORD=cashpos psql -q -h localhost -U cashpos -d cashpos -f src/CashPOS.sql
fi

service rabbitmq-server status >/dev/null 2>&1 || service rabbitmq-server start >/dev/null
rabbitmq-plugins enable -q rabbitmq_management >/dev/null
until rabbitmqadmin -q list exchanges >/dev/null 2>&1; do sleep 1; done
rabbitmqadmin -q declare exchange name=myExchange type=direct
rabbitmqadmin -q declare queue name=myQueue
rabbitmqadmin -q declare binding source=myExchange destination=myQueue routing_key=myMessage

dotnet build -v q -nologo stubs/SqlServer
mono stubs/SqlServer/bin/Debug/net48/SqlServer.exe "Host=localhost;Username=cashpos;Password=cashpos;Database=cashpos" \
  </dev/null >stubs/SqlServer/bin/SqlServer.log 2>&1 &
until (exec 3<>/dev/tcp/localhost/1433) 2>/dev/null; do sleep 0.2; done

export MONO_IOMAP=all MONO_EVENTLOG_TYPE=local:$PWD/src/bin/eventlog
case "${1:-}" in
  test) dotnet test tests ;;
  start)
    dotnet build -v q -nologo src
    mono-service -l:$PWD/src/bin/service.lock -d:$PWD/src/bin/Debug/net48 CashPOSMQManager.exe ;;
esac
