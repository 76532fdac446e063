#!/usr/bin/env bash
# Starts the services, then the site on https://localhost:5000 (from src/WebApplication1, its content root).
set -e
cd "$(dirname "$0")/.."
bash scripts/services.sh
# Kestrel serves https with ASP.NET Core's development certificate for localhost, made once here and
# trusted by this machine, so the https links in mails and feeds open.
crt=/usr/local/share/ca-certificates/aspnetcore-dev.crt
if ! dotnet dev-certs https --check >/dev/null || [ ! -f $crt ]; then
  dotnet dev-certs https
  dotnet dev-certs https --export-path $crt --format PEM
  update-ca-certificates >/dev/null
fi
cd src/WebApplication1
ASPNETCORE_URLS=${ASPNETCORE_URLS:-https://localhost:5000} exec dotnet run
