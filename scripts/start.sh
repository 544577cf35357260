#!/usr/bin/env bash
# Starts MariaDB, the content API stand-in and the server in Development on http://127.0.0.1:5000.
set -eu
cd "$(dirname "$0")/.."
bash scripts/mariadb.sh
stub=$(bash scripts/stub.sh)
trap 'kill $stub' EXIT
export MARSHAL_API_URL=http://127.0.0.1:5100/
cd src && ASPNETCORE_ENVIRONMENT=Development dotnet run --urls http://127.0.0.1:5000
