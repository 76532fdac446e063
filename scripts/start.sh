#!/usr/bin/env bash
# Starts the services, then the site on http://localhost:5000 (from src/WebApplication1, its content root).
set -e
cd "$(dirname "$0")/.."
bash scripts/services.sh
cd src/WebApplication1
ASPNETCORE_URLS=${ASPNETCORE_URLS:-http://localhost:5000} exec dotnet run
