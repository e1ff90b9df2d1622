#!/usr/bin/env bash
# Starts the Connect Hub with the stand-ins of stubs/: builds everything, trusts the localhost certificate,
# starts the cloud and sign-in stand-in and two printer stand-ins on loopback addresses, sets the settings,
# runs the hub in the foreground (arguments go to it, e.g. --offline) and stops the stand-ins when it ends.
# Run as root (the printers answer SNMP on port 161; the certificate goes into the system store).
set -euo pipefail
cd "$(dirname "$0")"

dotnet build ConnectHub.sln -v q -nologo -clp:ErrorsOnly
bash stubs/CloudService/trust-cert.sh

logs=$(mktemp -d /tmp/connecthub-run.XXXXXX)
export CONNECTHUB_CLOUD_URL="${CONNECTHUB_CLOUD_URL:-http://localhost:5080/}"
export CONNECTHUB_B2C_HOST="${CONNECTHUB_B2C_HOST:-localhost:5443}"
export CONNECTHUB_IOTHUB_PORT="${CONNECTHUB_IOTHUB_PORT:-5090}"
export CONNECTHUB_STUB_DLL_DIR="$PWD/stubs/Plugins/out"
export CONNECTHUB_STUB_PRINTERS="${CONNECTHUB_STUB_PRINTERS:-127.0.0.2,127.0.0.3}"
hub_address="${CONNECTHUB_HUB_ADDRESS:-127.0.0.1}"

pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true; wait 2>/dev/null || true' EXIT
dotnet run --no-build --project stubs/CloudService </dev/null >"$logs/cloud.log" 2>&1 &
pids+=($!)
dotnet run --no-build --project stubs/Printer -- --address 127.0.0.2 --machineid AB12-X9_ZZ91234 --version 1.2.0 \
    --hub "$hub_address" </dev/null >"$logs/printer-2.log" 2>&1 &
pids+=($!)
dotnet run --no-build --project stubs/Printer -- --address 127.0.0.3 --machineid CD34-Y7_QQ95678 --version 2.0.1 \
    --hub "$hub_address" --endian big </dev/null >"$logs/printer-3.log" 2>&1 &
pids+=($!)

for _ in $(seq 1 60); do
    curl -fs "$CONNECTHUB_CLOUD_URL" >/dev/null && break
    sleep 1
done
echo "Stand-ins started (logs in $logs); cloud $CONNECTHUB_CLOUD_URL, sign-in https://$CONNECTHUB_B2C_HOST, printers $CONNECTHUB_STUB_PRINTERS"

dotnet run --no-build --project ConnectHub -- "$@"
