#!/usr/bin/env bash
# Installs what is missing and starts Azurite when it is not running, then:
#   ./run.sh test                      builds and runs the tests
#   ./run.sh start                     runs the service under mono-service in storage-queue mode
#   ./run.sh start nqueue ITEMS.json   runs it in NQueue mode, with the nChannel API stand-in serving ITEMS.json
# The service stops on Ctrl+C or SIGTERM; its event log entries land under run/eventlog/.
set -euo pipefail
cd "$(dirname "$0")"
[[ "${1:-}" =~ ^(test|start)$ ]] || { sed -n '2,6s/^# //p' "$0"; exit 2; }
command -v mono-service >/dev/null || { apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y mono-devel mono-4.0-service; }
[ -x node_modules/.bin/azurite-queue ] || npm install --no-save azurite@3.35.0
mkdir -p run
listening() { (exec 3<>/dev/tcp/127.0.0.1/10001) 2>/dev/null; }
if ! listening; then
  nohup node_modules/.bin/azurite-queue --queueHost 127.0.0.1 --queuePort 10001 --inMemoryPersistence --disableTelemetry --skipApiVersionCheck </dev/null >run/azurite.log 2>&1 &
  until listening; do sleep 1; done
fi
case "${1:-}" in
  test)
    dotnet test ;;
  start)
    dotnet build src/CloudProcessor2
    rm -rf run/service && cp -r src/CloudProcessor2/bin/Debug/net48 run/service
    config=run/service/CloudProcessor2.exe.config
    setting() { sed -n "s/.*key=\"$1\" value=\"\(.*\)\".*/\1/p" "$config"; }
    if [ "${2:-}" = nqueue ]; then
      sed -i 's/key="UseNQueue" value="false"/key="UseNQueue" value="true"/' "$config"
      python3 stubs/nchannel_api.py "$(setting APIUrl)" "$(setting APIToken)" "$3" & api=$!
      trap 'kill $api' EXIT
    fi
    MONO_EVENTLOG_TYPE=local:$PWD/run/eventlog mono-service --no-daemon -l:run/service.lock run/service/CloudProcessor2.exe & service=$!
    trap 'kill -TERM $service' INT TERM
    wait $service || wait $service ;;
esac
