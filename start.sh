#!/usr/bin/env bash
# Starts the worker role in the foreground through the host stand-in.
source "$(dirname "$0")/setup.sh"
mono stubs/WorkerHost/bin/Debug/net48/WaWorkerHost.exe
