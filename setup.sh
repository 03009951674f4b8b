#!/usr/bin/env bash
# Prepares this machine for the service and its tests, after 'dotnet build': starts MariaDB, makes the proxy
# database, its user and tables, and puts a settings file pointing at that database and a self-signed
# proxy.seldalix.com.pfx beside each built SeldaLix.CentralProxy.dll.
set -e
cd "$(dirname "$0")"
mysqladmin ping >/dev/null 2>&1 || service mariadb start
mariadb <<'SQL'
CREATE DATABASE IF NOT EXISTS proxy;
CREATE USER IF NOT EXISTS 'proxy'@'%' IDENTIFIED BY 'proxy-local';
GRANT ALL ON proxy.* TO 'proxy'@'%';
SQL
mariadb proxy < SeldaLix.CentralProxy/schema.sql

certificate=$(mktemp -d)
openssl req -x509 -newkey rsa:2048 -nodes -subj /CN=localhost -days 3650 \
    -keyout "$certificate/k.pem" -out "$certificate/c.pem" 2>/dev/null
openssl pkcs12 -export -legacy -in "$certificate/c.pem" -inkey "$certificate/k.pem" \
    -out "$certificate/proxy.seldalix.com.pfx" -passout 'pass:<pfx-password>'
for dll in $(find . -path '*/bin/*' -name SeldaLix.CentralProxy.dll); do
    directory=$(dirname "$dll")
    cp "$certificate/proxy.seldalix.com.pfx" "$directory/"
    echo '<settings><MySqlConnection>Server=127.0.0.1;Database=proxy;User Id=proxy;Password=proxy-local</MySqlConnection></settings>' \
        > "$directory/SeldaLix.CentralProxy.settings.xml"
done
rm -r "$certificate"
