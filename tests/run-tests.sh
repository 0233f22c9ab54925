#!/usr/bin/env bash
# Installs what is missing, starts MariaDB, PostgreSQL, sshd and an FTP server on 127.0.0.1 with the
# users the tests log in as, then builds the solution and runs the tests. Safe to run repeatedly.
set -euo pipefail
cd "$(dirname "$0")/.."

TEST_USER=mrdptest
TEST_PASSWORD=mrdp-test-pw
SSH_PORT=2222
FTP_PORT=2121

missing=()
for package in mariadb-server postgresql openssh-server python3-pyftpdlib; do
    dpkg -s "$package" >/dev/null 2>&1 || missing+=("$package")
done
if [ ${#missing[@]} -gt 0 ]; then
    apt-get update -q
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q "${missing[@]}"
fi

wait_for_port() {
    for _ in $(seq 1 50); do
        (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0
        sleep 0.2
    done
    echo "nothing listens on 127.0.0.1:$1" >&2
    return 1
}

# MariaDB (Debian binds it to 127.0.0.1) and PostgreSQL (localhost by default).
service mariadb start
service postgresql start
wait_for_port 3306
wait_for_port 5432
mariadb -e "CREATE DATABASE IF NOT EXISTS mrdp_test;
    CREATE USER IF NOT EXISTS 'mrdp'@'localhost' IDENTIFIED BY '$TEST_PASSWORD';
    CREATE USER IF NOT EXISTS 'mrdp'@'127.0.0.1' IDENTIFIED BY '$TEST_PASSWORD';
    GRANT ALL ON mrdp_test.* TO 'mrdp'@'localhost', 'mrdp'@'127.0.0.1';"
runuser -u postgres -- psql -qtAc "SELECT 1 FROM pg_roles WHERE rolname = 'mrdp'" | grep -q 1 \
    || runuser -u postgres -- psql -qc "CREATE ROLE mrdp LOGIN PASSWORD '$TEST_PASSWORD'"
runuser -u postgres -- psql -qtAc "SELECT 1 FROM pg_database WHERE datname = 'mrdp_test'" | grep -q 1 \
    || runuser -u postgres -- createdb -O mrdp mrdp_test

# The SSH/FTP user, whose home holds one file and one folder.
id "$TEST_USER" >/dev/null 2>&1 || useradd -m -s /bin/bash "$TEST_USER"
echo "$TEST_USER:$TEST_PASSWORD" | chpasswd
home=$(getent passwd "$TEST_USER" | cut -d: -f6)
mkdir -p "$home/docs"
echo "RDP Engine test file" > "$home/readme.txt"
echo "inside docs" > "$home/docs/notes.txt"
chown -R "$TEST_USER:" "$home"

running() { [ -f "$1" ] && kill -0 "$(cat "$1")" 2>/dev/null; }

mkdir -p /run/sshd
ssh-keygen -A >/dev/null
if ! running /run/mrdp-tests-sshd.pid; then
    /usr/sbin/sshd -p "$SSH_PORT" -o ListenAddress=127.0.0.1 -o PidFile=/run/mrdp-tests-sshd.pid \
        -o PasswordAuthentication=yes
fi
wait_for_port "$SSH_PORT"

if ! running /run/mrdp-tests-ftpd.pid; then
    # Debian's own python3 carries python3-pyftpdlib, whatever python3 comes first on PATH.
    setsid /usr/bin/python3 -m pyftpdlib -i 127.0.0.1 -p "$FTP_PORT" -u "$TEST_USER" -P "$TEST_PASSWORD" \
        -d "$home" >/tmp/mrdp-tests-ftpd.log 2>&1 < /dev/null &
    echo $! > /run/mrdp-tests-ftpd.pid
fi
wait_for_port "$FTP_PORT"

export MRDP_TEST_PASSWORD="$TEST_PASSWORD" MRDP_TEST_USER="$TEST_USER" \
    MRDP_TEST_SSH_PORT="$SSH_PORT" MRDP_TEST_FTP_PORT="$FTP_PORT"
# dotnet test builds only the test project, so the app is built with the solution first.
dotnet build Mrdp.sln
dotnet test Mrdp.sln --no-build
