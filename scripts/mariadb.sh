#!/usr/bin/env bash
# Installs Debian's MariaDB when missing, starts it and makes the databases and user of appsettings.json.
set -eu
if ! dpkg -s mariadb-server >/dev/null 2>&1; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server >/dev/null
fi
if ! mariadb-admin ping >/dev/null 2>&1; then
  service mariadb start >/dev/null || service mysql start >/dev/null
fi
for i in $(seq 30); do mariadb-admin ping >/dev/null 2>&1 && break; sleep 1; done
mariadb <<'SQL'
CREATE DATABASE IF NOT EXISTS hollywoodquiz;
CREATE USER IF NOT EXISTS 'hollywoodquiz'@'localhost' IDENTIFIED BY 'hollywoodquiz';
CREATE USER IF NOT EXISTS 'hollywoodquiz'@'127.0.0.1' IDENTIFIED BY 'hollywoodquiz';
GRANT ALL ON hollywoodquiz.* TO 'hollywoodquiz'@'localhost', 'hollywoodquiz'@'127.0.0.1';
GRANT ALL ON hollywoodquiz_test.* TO 'hollywoodquiz'@'localhost', 'hollywoodquiz'@'127.0.0.1';
SQL
