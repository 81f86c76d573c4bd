#!/usr/bin/env bash
# Starts the agent over the stand-ins: a sample machine (made once, style mbr or gpt), the agent's
# window (under Xvfb when there is no display), and in this terminal the cloud stand-in, whose
# console takes the commands it lists.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
agent=$root/windows_migration_center_agent/bin/Debug
cloud=$root/stubs/Cloud/bin/Debug
export AGENT_MACHINE=${AGENT_MACHINE:-$root/stubs/run/machine}
export PATH="$root/stubs/bin:$PATH" LD_LIBRARY_PATH="$root/stubs/bin" MONO_IOMAP=all
[ -f "$AGENT_MACHINE/machine.txt" ] || bash "$root/stubs/make-machine.sh" "$AGENT_MACHINE" "${1:-mbr}"
# The agent's user config points at the stand-in service, with its key pair and port.
setting() { grep -o "\"$1\": *\"\{0,1\}[^\",]*" "$cloud/cloud.json" | sed 's/.*: *"\{0,1\}//'; }
http_port=$(setting http_port) transfer_port=$(setting transfer_port) ak=$(setting ak) sk=$(setting sk)
export TRANSFER_PORT=$transfer_port
printf '{ "host": "http://127.0.0.1", "port": "%s", "ak": "%s", "sk": "%s", "region": "local", "agent_version": "0.1.0", "url_version": "v1" }\n' \
  "$http_port" "$ak" "$sk" > "$agent/user_config.json"
cd "$root/stubs/run"
if [ -n "${DISPLAY:-}" ]; then mono "$agent/windows-migration-center-agent.exe" & else xvfb-run -a mono "$agent/windows-migration-center-agent.exe" & fi
trap 'kill %1 2>/dev/null' EXIT
mono "$cloud/Cloud.exe" "$cloud/cloud.json"
