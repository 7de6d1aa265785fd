#!/usr/bin/env bash
# Starts VALNOLIO 소통 번역기 from the build output with the stand-ins in stubs/ (./run.sh),
# or builds it and runs the tests (./run.sh test): on $DISPLAY, or on an Xvfb + openbox of its own when there is none.
set -e
cd "$(dirname "$0")"
pids=() data=
trap 'kill "${pids[@]}" 2>/dev/null; [ -z "$data" ] || rm -rf "$data"' EXIT
if [ -z "$DISPLAY" ]; then
  export DISPLAY=:$((50 + $$ % 400))
  Xvfb "$DISPLAY" -screen 0 1280x900x24 -nolisten tcp >/dev/null 2>&1 & pids+=($!)
  for i in $(seq 100); do xdpyinfo >/dev/null 2>&1 && break; sleep 0.1; done
  openbox >/dev/null 2>&1 & pids+=($!)
  for i in $(seq 100); do xprop -root _NET_SUPPORTING_WM_CHECK 2>/dev/null | grep -q window && break; sleep 0.1; done
fi
if [ "$1" = test ]; then
  data=$(mktemp -d); export XDG_DATA_HOME="$data"  # the tests' own settings.json
  dotnet test tests
else
  dotnet build src -nologo -v q
  mono src/bin/Debug/net48/Translator.exe
fi
