#!/usr/bin/env bash
# Starts the local servers the tests use (as root, Debian packages installed by .ci/run):
# PostgreSQL, MariaDB, sshd on 127.0.0.1:2222, vsftpd on 127.0.0.1:2121 (FTP and explicit FTPS),
# moto_server (S3) on 127.0.0.1:5000, aiosmtpd on 127.0.0.1:2525 and stubs/CloudStub on
# 127.0.0.1:443. Keys, certificates and server state go to /tmp/pgbt. Safe to run again.
set -euo pipefail
LAB=/tmp/pgbt
PW=Secret_pw1
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
mkdir -p "$LAB"
up() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
wait_port() { for _ in $(seq 60); do up "$1" && return 0; sleep 0.5; done; echo "port $1 did not open" >&2; return 1; }

# PostgreSQL
pg_ctlcluster 15 main status >/dev/null 2>&1 || pg_ctlcluster 15 main start
wait_port 5432
su postgres -c "psql -q -c \"ALTER USER postgres PASSWORD '$PW'\""

# MariaDB: root reachable over TCP with a password
up 3306 || (service mariadb start || service mysql start) >/dev/null
wait_port 3306
mysql -u root --protocol=socket -e "ALTER USER root@localhost IDENTIFIED VIA mysql_native_password USING PASSWORD('$PW') OR unix_socket;
  CREATE USER IF NOT EXISTS root@'127.0.0.1' IDENTIFIED BY '$PW'; GRANT ALL ON *.* TO root@'127.0.0.1' WITH GRANT OPTION;"

# The SFTP/FTP user, with a password and a key (passphrase "keypass")
id bkuser >/dev/null 2>&1 || useradd -m -s /bin/bash bkuser
echo "bkuser:$PW" | chpasswd
[ -f "$LAB/id_test" ] || ssh-keygen -q -t ed25519 -N keypass -f "$LAB/id_test"
install -d -o bkuser -m 700 /home/bkuser/.ssh
install -o bkuser -m 600 "$LAB/id_test.pub" /home/bkuser/.ssh/authorized_keys

# sshd (SFTP and the SSH tunnel)
[ -f "$LAB/host_ed25519" ] || ssh-keygen -q -t ed25519 -N '' -f "$LAB/host_ed25519"
cat > "$LAB/sshd_config" <<CONF
ListenAddress 127.0.0.1
Port 2222
HostKey $LAB/host_ed25519
PidFile $LAB/sshd.pid
PasswordAuthentication yes
KbdInteractiveAuthentication no
UsePAM no
AllowTcpForwarding yes
Subsystem sftp internal-sftp
CONF
mkdir -p /run/sshd
up 2222 || /usr/sbin/sshd -f "$LAB/sshd_config"
wait_port 2222

# vsftpd: plain FTP and explicit FTPS on one port; its certificate goes into the bundle below
mkdir -p /var/run/vsftpd/empty
if [ ! -f "$LAB/ftps.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=127.0.0.1 -keyout "$LAB/ftps.key" -out "$LAB/ftps.pem" \
    -addext "subjectAltName=IP:127.0.0.1" -addext basicConstraints=critical,CA:TRUE 2>/dev/null
fi
cat > "$LAB/vsftpd.conf" <<CONF
listen=YES
listen_address=127.0.0.1
listen_port=2121
background=YES
anonymous_enable=NO
local_enable=YES
write_enable=YES
local_umask=022
pasv_enable=YES
pasv_min_port=40000
pasv_max_port=40100
secure_chroot_dir=/var/run/vsftpd/empty
seccomp_sandbox=NO
ssl_enable=YES
allow_anon_ssl=NO
force_local_logins_ssl=NO
force_local_data_ssl=NO
require_ssl_reuse=NO
rsa_cert_file=$LAB/ftps.pem
rsa_private_key_file=$LAB/ftps.key
CONF
up 2121 || /usr/sbin/vsftpd "$LAB/vsftpd.conf"
wait_port 2121

# moto_server for S3, with flask_cors from Debian on its path, and the test bucket
mkdir -p "$LAB/pylib"
ln -sfn /usr/lib/python3/dist-packages/flask_cors "$LAB/pylib/flask_cors"
up 5000 || (PYTHONPATH="$LAB/pylib" nohup moto_server -H 127.0.0.1 -p 5000 >"$LAB/moto.log" 2>&1 &)
wait_port 5000
AWS_ACCESS_KEY_ID=test AWS_SECRET_ACCESS_KEY=test aws --endpoint-url http://127.0.0.1:5000 --region us-east-1 \
  s3 mb s3://pgbt >/dev/null 2>&1 || true

# SMTP server that prints each mail it receives
up 2525 || (nohup /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 >"$LAB/smtp.log" 2>&1 &)
wait_port 2525

# stubs/CloudStub on 127.0.0.1:443 under the cloud services' host names, trusted through a bundle
# of the system CAs plus its and vsftpd's certificates (SSL_CERT_FILE, exported by tests/run.sh)
HOSTS="api.dropboxapi.com content.dropboxapi.com www.googleapis.com oauth2.googleapis.com graph.microsoft.com login.microsoftonline.com api.solnelor.example"
grep -q "api.solnelor.example" /etc/hosts || echo "127.0.0.1 $HOSTS" >> /etc/hosts
if [ ! -f "$LAB/stub.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=cloudstub -keyout "$LAB/stub.key" -out "$LAB/stub.pem" \
    -addext "subjectAltName=$(echo $HOSTS | sed 's/\([^ ]*\)/DNS:\1/g; s/ /,/g')" -addext basicConstraints=critical,CA:TRUE 2>/dev/null
fi
cat /etc/ssl/certs/ca-certificates.crt "$LAB/stub.pem" "$LAB/ftps.pem" > "$LAB/ca-bundle.pem"
if ! up 443; then
  dotnet build "$ROOT/stubs/CloudStub" -c Release -o "$LAB/cloudstub" >"$LAB/cloudstub-build.log"
  (CLOUDSTUB_DATA="$LAB/cloud" CLOUDSTUB_CERT="$LAB/stub.pem" CLOUDSTUB_KEY="$LAB/stub.key" \
    CLOUDSTUB_REFRESH_TOKENS=rt-dropbox,rt-google,rt-onedrive nohup dotnet "$LAB/cloudstub/CloudStub.dll" >"$LAB/cloudstub.log" 2>&1 &)
fi
wait_port 443
