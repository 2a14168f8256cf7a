#!/usr/bin/env bash
# Builds and serves the RX Upload page at http://127.0.0.1:8080/upld_default.aspx until stopped,
# with the RightFax stand-in (stubs/RightFax) on localhost:8081 keeping what it receives in /tmp/rightfax/.
set -e
cd "$(dirname "$0")"
dotnet build src/RxUpload -v q -nologo
dotnet build stubs/RightFax -o stubs/RightFax/bin -v q -nologo
trap 'kill $(jobs -p) 2>/dev/null' EXIT
dotnet stubs/RightFax/bin/RightFax.dll /tmp/rightfax/ --urls http://localhost:8081 &
fastcgi-mono-server4 /applications=/:src/RxUpload /socket=tcp:127.0.0.1:9000 &
nginx -p "$PWD/" -c nginx.conf &
wait
