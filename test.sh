#!/usr/bin/env bash
# Builds the whole solution and runs all tests. The FTP/SFTP tests start their own vsftpd and
# sshd on loopback; as root this script installs them and the test user when they are missing.
set -euo pipefail
cd "$(dirname "$0")"
if [ "$(id -u)" = 0 ]; then
  missing=""
  [ -x /usr/sbin/vsftpd ] || missing="$missing vsftpd"
  [ -x /usr/sbin/sshd ] || missing="$missing openssh-server"
  if [ -n "$missing" ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq --no-install-recommends $missing >/dev/null
  fi
  id neofiles >/dev/null 2>&1 || useradd -m -s /bin/bash neofiles
  echo 'neofiles:neofiles-test' | chpasswd
fi
# dotnet test builds only the test project and what it references, so the WPF program is built first.
dotnet build NeoFiles.sln
dotnet test NeoFiles.sln --no-build
