#!/usr/bin/env bash
# Starts VALNOLIO 소통 번역기 from the build output with the stand-ins in stubs/ (./run.sh),
# or builds it and runs the tests (./run.sh test): on $DISPLAY, or on an Xvfb + openbox of its own when there is none.
set -e
cd "$(dirname "$0")"
pids=() work=
trap 'kill "${pids[@]}" 2>/dev/null; [ -z "$work" ] || rm -rf "$work"' EXIT
if [ -z "$DISPLAY" ]; then
  export DISPLAY=:$((50 + $$ % 400))
  Xvfb "$DISPLAY" -screen 0 1280x900x24 -nolisten tcp >/dev/null 2>&1 & pids+=($!)
  for i in $(seq 100); do xdpyinfo >/dev/null 2>&1 && break; sleep 0.1; done
  openbox >/dev/null 2>&1 & pids+=($!)
  for i in $(seq 100); do xprop -root _NET_SUPPORTING_WM_CHECK 2>/dev/null | grep -q window && break; sleep 0.1; done
fi
# translate.google.com stand-in (stubs/google-translate), given to the browser in place of the real host
work=$(mktemp -d)
python3 stubs/google-translate/server.py "$work/port" & pids+=($!)
for i in $(seq 100); do [ -s "$work/port" ] && break; sleep 0.1; done
export WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS="--host-resolver-rules=\"MAP translate.google.com 127.0.0.1:$(cat "$work/port")\" --ignore-certificate-errors --disable-background-networking --disable-component-update --disable-sync --disable-quic"
if [ "$1" = test ]; then
  export XDG_DATA_HOME="$work"  # the tests' own settings.json
  dotnet test tests
else
  dotnet build src -nologo -v q
  mono src/bin/Debug/net48/Translator.exe
fi
