#!/usr/bin/env bash
# Builds every project and runs the tests against the real host, the stand-in and PostgreSQL.
source "$(dirname "$0")/setup.sh"
dotnet test --no-build tests/AgentWorker.Tests
