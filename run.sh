#!/usr/bin/env bash
# ./run.sh test             installs what is missing, builds, and runs the tests
# ./run.sh start [OPTIONS]  builds and starts the program against the stand-in server
#                           (OPTIONS go to the server, see stubs/server/Program.cs)
set -euo pipefail
cd "$(dirname "$0")"
mode=${1:-}
[ "$mode" = test ] || [ "$mode" = start ] || { echo "usage: ./run.sh test | start [server options]"; exit 2; }
shift

need=()
command -v mono >/dev/null || need+=(mono-complete)
command -v xvfb-run >/dev/null || need+=(xvfb)
command -v xauth >/dev/null || need+=(xauth)
command -v gcc >/dev/null || need+=(gcc)
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi

dotnet build src/RenvaTo.csproj -nologo -v q
dotnet build stubs/installer/Installer.csproj -nologo -v q -o build/installer
dotnet build stubs/server/Server.csproj -nologo -v q -o build/server

# The stand-in server picks a free port on 127.0.0.1 and prints its address first.
# A start keeps port 18080 while it is free, so addresses the program saved stay valid.
[ "$mode" = test ] && set -- --rate-limit 20 "$@"
[ "$mode" = start ] && ! (: <>/dev/tcp/127.0.0.1/18080) 2>/dev/null && set -- --port 18080 "$@"
rm -f build/server.out
build/server/RenvaToStubServer --installer build/installer/RenvaToSetup.exe "$@" > build/server.out 2>&1 &
server=$!
trap 'kill $server 2>/dev/null || true' EXIT
for _ in $(seq 100); do [ -s build/server.out ] && break; sleep 0.1; done
url=$(head -n 1 build/server.out)
[[ $url == http://* ]] || { echo "stand-in server did not start:"; cat build/server.out; exit 1; }
export RENVATO_API_URL="${url}api/"
export RENVATO_SPEECH_URL="${url/http:/ws:}consumer/speech/synthesize/readaloud/edge/v1"
export WINMM_STUB_LOG=${WINMM_STUB_LOG:-$PWD/build/winmm.log}

if [ "$mode" = test ]; then
  XDG_DATA_HOME=$(mktemp -d)
  export XDG_DATA_HOME
  timeout 1200 xvfb-run -a dotnet test tests/RenvaTo.Tests.csproj -nologo
else
  cd src/bin/Debug/net48
  if [ -n "${DISPLAY:-}" ]; then mono RenvaTo.exe; else xvfb-run -a mono RenvaTo.exe; fi
fi
