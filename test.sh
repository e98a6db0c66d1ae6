#!/usr/bin/env bash
# Installs what is missing (Debian packages), starts the services the tests use, builds everything
# and runs the tests. Run as root from anywhere: bash test.sh
set -euo pipefail
cd "$(dirname "$0")"

packages="mono-devel mariadb-server rabbitmq-server libmono-messaging-rabbitmq4.0-cil python3-aiosmtpd"
missing=$(for p in $packages; do dpkg -s "$p" >/dev/null 2>&1 || echo "$p"; done)
if [ -n "$missing" ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
fi

service mariadb start >/dev/null
service rabbitmq-server start >/dev/null
mysql < tests/ELLERIX.Tests/setup.sql
mysql bi < src/Sql/UDP_BI_SAVE_DBLOG.sql

export MONO_IOMAP=all
dotnet build ELLERIX.slnx -nologo -v q -clp:ErrorsOnly

trap 'kill $(jobs -p) 2>/dev/null || true' EXIT
rm -rf /tmp/ellerix-tests && mkdir -p /tmp/ellerix-tests
mono stubs/MongoServer/bin/Debug/net48/MongoServer.exe 27117 &
mono stubs/TdsServer/bin/Debug/net48/TdsServer.exe 14330 127.0.0.1 3306 &
/usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox /tmp/ellerix-tests/mail &
for port in 27117 14330 2525; do
    for try in $(seq 100); do (echo > /dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.2; done
done

dotnet test tests/ELLERIX.Tests --no-build -nologo
