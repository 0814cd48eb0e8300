#!/usr/bin/env bash
# Installs what is missing, then starts Envialo's FTP server and database on this machine
# with the user, password and port of src/Envialo.ini. The FTP folder is /tmp/envialo-ftp.
set -e
cd "$(dirname "$0")"
setting() { sed -n "s/^$1=//p" src/Envialo.ini; }
ftp_up() { (echo >/dev/tcp/127.0.0.1/"$(setting Port)") 2>/dev/null; }

packages="mono-devel libmono-system-windows-forms4.0-cil xvfb xauth mariadb-server python3-pyftpdlib"
if ! dpkg -s $packages >/dev/null 2>&1; then
	apt-get update -q
	DEBIAN_FRONTEND=noninteractive apt-get install -y -q $packages >/dev/null
fi

mysqladmin ping >/dev/null 2>&1 || service mariadb start
mysql -e "CREATE DATABASE IF NOT EXISTS envialo;
	CREATE USER IF NOT EXISTS '$(setting User)'@'localhost' IDENTIFIED BY '$(setting Password)';
	GRANT ALL ON envialo.* TO '$(setting User)'@'localhost';"
mysql envialo < src/envios.sql

if ! ftp_up; then
	mkdir -p /tmp/envialo-ftp
	nohup /usr/bin/python3 -m pyftpdlib -i 127.0.0.1 -p "$(setting Port)" -w -u "$(setting User)" \
		-P "$(setting Password)" -d /tmp/envialo-ftp >/tmp/envialo-ftp.log 2>&1 &
	for i in $(seq 50); do
		ftp_up && break
		sleep 0.2
	done
fi
