#!/usr/bin/env bash
# Builds the site and runs the tests, against the database of appsettings.json with "_test"
# added to its name, loaded fresh from schema.sql.
set -e
cd "$(dirname "$0")/.."
conn=$(python3 -c "import json;print(json.load(open('src/WebApplication1/appsettings.json'))['ConnectionStrings']['Default'])")
export ConnectionStrings__Default=$(echo "$conn" | sed 's/database=\([^;]*\)/database=\1_test/')
db=$(echo "$ConnectionStrings__Default" | tr ';' '\n' | sed -n 's/^database=//p')
bash scripts/services.sh
mariadb -e "DROP DATABASE IF EXISTS \`$db\`"
bash scripts/services.sh "$db"
dotnet test tests "$@"
