# Shared by test.sh and start.sh: installs what is missing, builds every project, creates the agent
# database afresh in PostgreSQL and starts the SQL Azure stand-in (stopped when the calling script ends).
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v mono >/dev/null || ! command -v faketime >/dev/null || ! ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete postgresql faketime >/dev/null
fi
for project in stubs/WorkerHost stubs/SqlAzure tests/AgentWorker.Tests; do
    dotnet build -v q --nologo "$project"
done

pg_ctlcluster "$(ls /usr/lib/postgresql | sort -n | tail -1)" main start >/dev/null 2>&1 || true
until runuser -u postgres -- pg_isready -q -h 127.0.0.1; do sleep 1; done
runuser -u postgres -- psql -q -v ON_ERROR_STOP=1 <<'SQL'
DROP DATABASE IF EXISTS sqlazureagent WITH (FORCE);
DO $$ BEGIN CREATE ROLE sqlagent; EXCEPTION WHEN duplicate_object THEN END $$;
ALTER ROLE sqlagent LOGIN CREATEDB PASSWORD 'sqlagent';
CREATE DATABASE sqlazureagent OWNER sqlagent;
SQL
PGPASSWORD=sqlagent psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -U sqlagent -d sqlazureagent -f AgentWorkerModel/src/AgentModel.sql

dotnet stubs/SqlAzure/bin/Debug/net10.0/SqlAzure.dll 1433 &
stand_in=$!
trap 'kill $stand_in 2>/dev/null' EXIT
until (exec 3<>/dev/tcp/127.0.0.1/1433) 2>/dev/null; do sleep 0.2; done
