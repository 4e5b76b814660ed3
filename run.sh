#!/bin/bash
# Builds the application and serves it at http://127.0.0.1:8080/ until it is interrupted or ended.
cd "$(dirname "$0")"
dotnet build src/CFileUploadCodeplex || exit 1
mkdir -p .run
fastcgi-mono-server4 /applications=/:src/CFileUploadCodeplex /socket=tcp:127.0.0.1:9000 &
mono=$!
nginx -p "$PWD" -c "$PWD/nginx.conf" &
web=$!
trap 'kill $web $mono' EXIT
trap exit INT TERM
echo "Serving http://127.0.0.1:8080/"
wait
