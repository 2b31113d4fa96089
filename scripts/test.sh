#!/usr/bin/env bash
# Builds and runs all tests. Installs Azurite (npm) and runs its table service on
# 127.0.0.1:10002 for the multi-tenant tests, which run in their own process.
set -euo pipefail
cd "$(dirname "$0")/.."
npm ci --no-audit --no-fund
data=$(mktemp -d)
node_modules/.bin/azurite-table --tableHost 127.0.0.1 --tablePort 10002 --location "$data" --silent &
azurite=$!
trap 'kill $azurite 2>/dev/null; rm -rf "$data"' EXIT
for i in $(seq 1 50); do (echo > /dev/tcp/127.0.0.1/10002) 2>/dev/null && break; sleep 0.2; done
dotnet test tests/QnAMakerRuntime.Tests
dotnet test tests/QnAMakerRuntime.MultiTenant.Tests
