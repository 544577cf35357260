#!/usr/bin/env bash
# Builds and runs all the tests, with MariaDB and the content API stand-in started for them.
set -eu
cd "$(dirname "$0")/.."
bash scripts/mariadb.sh
stub=$(bash scripts/stub.sh)
trap 'kill $stub' EXIT
MARSHAL_API_URL=http://127.0.0.1:5100/ dotnet test tests/HollywoodQuizServer.Tests
