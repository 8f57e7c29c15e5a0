#!/usr/bin/env bash
# ./run.sh start | stop | test   (see README.md)
set -euo pipefail
cd "$(dirname "$0")"
ROOT=$PWD RUN=$PWD/run
SITE_URL=http://127.0.0.1:8090 STANDIN_URL=http://127.0.0.1:8091
PACKAGES="mono-fastcgi-server4 nginx-light libmono-system-web-extensions4.0-cil libmono-system-web-services4.0-cil libmono-system-net-http4.0-cil ca-certificates-mono git curl"

install() {
    dpkg -s $PACKAGES >/dev/null 2>&1 || { apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q $PACKAGES; }
}

wait_for() {
    for _ in $(seq 1 120); do
        [ "$(curl -s -o /dev/null -w '%{http_code}' "$1")" = "$2" ] && return 0
        sleep 1
    done
    echo "no answer from $1" >&2
    return 1
}

start() {
    install
    dotnet build SelleZo.Sequence.AppStudio.Vsts.slnx -nologo -v q
    mkdir -p "$RUN/tmp"
    # The PAT and the GitHub token are the ones Web.config holds.
    nohup dotnet stubs/StandInServer/bin/Debug/net10.0/StandInServer.dll --urls $STANDIN_URL --Data "$RUN/standin" \
        --Pat stand-in-pat --GitHubToken stand-in-token > "$RUN/standin.log" 2>&1 &
    echo $! > "$RUN/standin.pid"
    nohup fastcgi-mono-server4 /applications=/:"$RUN/site" /socket=tcp:127.0.0.1:9090 > "$RUN/fastcgi.log" 2>&1 &
    echo $! > "$RUN/fastcgi.pid"
    nginx -p "$RUN" -c "$ROOT/nginx.conf"
    wait_for $STANDIN_URL/ 401
    wait_for "$SITE_URL/VstsPage.aspx?WorkflowId=3f2504e0-4f89-11d3-9a0c-0305e82c3301" 200
    echo "The check-in dialog of the sample workflow: $SITE_URL/VstsPage.aspx?WorkflowId=3f2504e0-4f89-11d3-9a0c-0305e82c3301"
}

stop() {
    [ -f "$RUN/nginx.pid" ] && nginx -p "$RUN" -c "$ROOT/nginx.conf" -s stop 2>/dev/null || true
    for pid in "$RUN"/standin.pid "$RUN"/fastcgi.pid; do
        [ -f "$pid" ] && kill "$(cat "$pid")" 2>/dev/null || true
        rm -f "$pid"
    done
}

case "${1:-}" in
    start) stop; start ;;
    stop) stop ;;
    test)
        stop
        rm -rf "$RUN"
        start
        trap stop EXIT
        dotnet build tests/SelleZo.Sequence.AppStudio.Vsts.Tests -nologo -v q
        mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" \
            tests/SelleZo.Sequence.AppStudio.Vsts.Tests/bin/Debug/net48/SelleZo.Sequence.AppStudio.Vsts.Tests.dll -noshadow
        ;;
    *) echo "usage: ./run.sh start | stop | test" >&2; exit 2 ;;
esac
