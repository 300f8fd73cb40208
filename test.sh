#!/bin/bash
# Builds qslib and runs its tests under Mono against real MariaDB and memcached servers,
# installing and starting them from Debian's packages when they are missing.
set -e
cd "$(dirname "$0")"

need=""
command -v mono >/dev/null || need="$need mono-devel"
[ -x /usr/sbin/mariadbd ] || need="$need mariadb-server"
[ -x /usr/bin/memcached ] || need="$need memcached"
if [ -n "$need" ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y $need
fi

if ! mariadb-admin -uroot ping >/dev/null 2>&1; then
    service mariadb start
fi
if ! (echo > /dev/tcp/127.0.0.1/11211) 2>/dev/null; then
    memcached -d -u memcache -l 127.0.0.1 -p 11211
fi

mariadb -uroot <<'SQL'
CREATE DATABASE IF NOT EXISTS qslib_test;
CREATE USER IF NOT EXISTS 'qslib'@'localhost' IDENTIFIED BY 'qslib_pass';
CREATE USER IF NOT EXISTS 'qslib'@'127.0.0.1' IDENTIFIED BY 'qslib_pass';
GRANT ALL ON qslib_test.* TO 'qslib'@'localhost';
GRANT ALL ON qslib_test.* TO 'qslib'@'127.0.0.1';
SQL

dotnet test tests
