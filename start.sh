#!/usr/bin/env bash
# Builds Email Desk and starts it. On Linux it runs under Mono, with the stand-ins for what
# Windows has (see README) put beside EmailDesk.exe, and under xvfb-run when there is no display.
set -e
cd "$(dirname "$0")"
dotnet build src/EmailDesk.csproj -nologo -v q -clp:NoSummary
exe=src/bin/Debug/net48/EmailDesk.exe
if [ "$(uname)" = Linux ]; then
  export MONO_IOMAP=all
  if [ -z "$DISPLAY" ]; then exec xvfb-run -a mono "$exe" "$@"; fi
  exec mono "$exe" "$@"
fi
exec "$exe" "$@"
