#!/usr/bin/env bash
# Starts the whole program against the stand-ins: builds, starts the KSeF API stand-in on
# https://127.0.0.1:443 (its own CA and server certificate for the KSeF API hosts and
# updates.example), maps those hosts to 127.0.0.1 in /etc/hosts once, trusts the CA in Mono's
# store, prints a KSeF token for the NIP given, and starts KSeF Client with Mono in ./run
# (under Xvfb when there is no display).
#
#   stubs/start.sh [NIP] [client arguments, e.g. /tray]
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
nip="${1:-1234567890}"
shift || true
data="$root/run/ksef-stub-data"
stub="$root/stubs/KSeFApiStub/bin/Debug/net10.0/KSeFApiStub.dll"
mkdir -p "$data/update"
# The update server's version.json (ksef-api.md §8): a version not newer than the client's, so no
# update is offered; put a newer version, its "url" and "sha256" there to offer one.
[ -f "$data/update/version.json" ] || echo '{"version":"0.0.1","notes":"KSeF API stand-in"}' > "$data/update/version.json"

dotnet build "$root/KSeFClient.slnx" -v q -nologo

SUDO=""
[ "$(id -u)" = "0" ] || SUDO="sudo"
hosts="api-test.ksef.mf.gov.pl api-demo.ksef.mf.gov.pl api.ksef.mf.gov.pl updates.example"
if ! grep -q "api-test.ksef.mf.gov.pl" /etc/hosts; then
    echo "127.0.0.1 $hosts" | $SUDO tee -a /etc/hosts >/dev/null
fi

if ! curl -s -o /dev/null --max-time 2 -k https://127.0.0.1:443/v2/security/public-key-certificates; then
    dotnet "$stub" --urls "https://127.0.0.1:443" --data "$data" > "$root/run/ksef-stub.log" 2>&1 &
    for _ in $(seq 1 50); do
        curl -s -o /dev/null --max-time 2 -k https://127.0.0.1:443/v2/security/public-key-certificates && break
        sleep 0.2
    done
fi
cert-sync --quiet --user "$data/ca.crt"

echo "KSeF token for NIP $nip (TEST):"
dotnet "$stub" token "$nip" --data "$data"

cd "$root/run"
if [ -n "${DISPLAY:-}" ]; then
    exec mono "$root/src/KSeFClient/bin/Debug/net48/KSeF_Client.exe" "$@"
else
    exec xvfb-run -a mono "$root/src/KSeFClient/bin/Debug/net48/KSeF_Client.exe" "$@"
fi
