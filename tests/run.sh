#!/usr/bin/env bash
# Installs what the tests need (Mono and MariaDB from Debian), starts MariaDB on 127.0.0.1 with the
# database and user of tests/App.config and the module's schema, then builds and runs the tests.
set -euo pipefail
cd "$(dirname "$0")/.."

if ! command -v mono >/dev/null || ! command -v mariadbd >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete mariadb-server
fi

if ! mariadb-admin -uroot ping >/dev/null 2>&1; then
    mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
    mariadbd --user=mysql --bind-address=127.0.0.1 >/tmp/mariadbd.log 2>&1 &
    for _ in $(seq 30); do mariadb-admin -uroot ping >/dev/null 2>&1 && break; sleep 1; done
fi

mariadb -uroot <<'SQL'
CREATE DATABASE IF NOT EXISTS dnncachingprovider;
CREATE USER IF NOT EXISTS 'dnncachingprovider'@'%' IDENTIFIED BY 'dnncachingprovider';
GRANT ALL ON dnncachingprovider.* TO 'dnncachingprovider'@'%';
SQL
mariadb -uroot dnncachingprovider < src/Schema.sql

dotnet test tests
