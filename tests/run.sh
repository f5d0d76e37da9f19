#!/usr/bin/env bash
# Builds and runs every test: starts the local servers first (tests/servers.sh).
set -euo pipefail
cd "$(dirname "$0")/.."
bash tests/servers.sh
export SSL_CERT_FILE=/tmp/pgbt/ca-bundle.pem
dotnet test tests/PgBackupService.Tests "$@"
