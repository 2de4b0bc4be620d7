#!/usr/bin/env bash
# Stops the stand-ins that stubs/start-stubs.sh WORKDIR started.
kill $(cat "$1/pids") 2>/dev/null || true
