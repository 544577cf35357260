#!/usr/bin/env bash
# Builds and starts, in the background, the stand-in for the outside question content API
# (stubs/MarshalApi) on 127.0.0.1:5100, its log in marshal-api.log; prints its process id.
set -eu
cd "$(dirname "$0")/.."
dotnet build stubs/MarshalApi -v q -nologo >/dev/null
dotnet stubs/MarshalApi/bin/Debug/net10.0/MarshalApi.dll --urls http://127.0.0.1:5100 \
  --Logging:LogLevel:Microsoft.AspNetCore=Warning >marshal-api.log 2>&1 &
echo $!
for i in $(seq 30); do curl -sf http://127.0.0.1:5100/random-id >/dev/null && exit 0; sleep 1; done
echo "content API stand-in did not start" >&2; exit 1
