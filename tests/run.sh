#!/usr/bin/env bash
# Builds and runs every test. The MySQL tests need a MariaDB server on this machine: it is
# installed when missing, started when not running, and given the test database and its user.
set -euo pipefail
cd "$(dirname "$0")/.."

if ! dpkg -s mariadb-server >/dev/null 2>&1; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y mariadb-server
fi
if ! mariadb-admin ping >/dev/null 2>&1; then
  service mariadb start
fi
mariadb -e "CREATE DATABASE IF NOT EXISTS persistent_test;
  CREATE USER IF NOT EXISTS 'persistent'@'localhost' IDENTIFIED BY 'persistent';
  CREATE USER IF NOT EXISTS 'persistent'@'127.0.0.1' IDENTIFIED BY 'persistent';
  GRANT ALL ON persistent_test.* TO 'persistent'@'localhost';
  GRANT ALL ON persistent_test.* TO 'persistent'@'127.0.0.1';"

dotnet test tests
