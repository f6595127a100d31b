#!/usr/bin/env bash
# Start script: runs the updater on this machine against the update server stand-in (stubs/server,
# served by python3 -m http.server) and the client stand-in (stubs/xfire_client.c). Its folders stay in stubs/run.
set -e
cd "$(dirname "$0")/.."
run=$PWD/stubs/run
port=${PORT:-8765}
exe=src/bin/Debug/net48/xfire_updater.exe
[ -f "$exe" ] || dotnet build src
mkdir -p "$run/install" "$run/data" "$run/registry/LocalMachine/software/xfire"
[ -f "$run/install/Xfire.exe" ] || cc -o "$run/install/Xfire.exe" stubs/xfire_client.c
cat > "$run/registry/LocalMachine/software/xfire/values.xml" <<XML
<values>
<value name="" type="string">$run/install</value>
<value name="CommonDataPath" type="string">$run/data</value>
</values>
XML
python3 -m http.server "$port" --bind 127.0.0.1 --directory stubs/server >/dev/null 2>&1 &
server=$!
trap 'kill $server' EXIT
until (: </dev/tcp/127.0.0.1/$port) 2>/dev/null; do kill -0 $server; sleep 0.2; done
sed -i "s#<value>http://[^<]*/xf/#<value>http://127.0.0.1:$port/xf/#" "$exe.config"
export MONO_REGISTRY_PATH=$run/registry
if [ -n "$DISPLAY" ]; then mono "$exe"; else xvfb-run -a mono "$exe"; fi
cat "$(ls -t "${XDG_CONFIG_HOME:-$HOME/.config}"/zenvetia_updater/*.log | head -1)"
