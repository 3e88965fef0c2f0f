#!/usr/bin/env bash
# Starts or stops the local strongSwan responder for the tunnel tests (stubs/strongswan).
#   charon.sh start [esp_proposals]   start charon on 127.0.0.1, load the config; ESP proposals default to swanctl.conf's
#   charon.sh stop                    stop it
# State (vici socket, log, pid) goes to $TORDAREN_STRONGSWAN_STATE (default /tmp/tordaren-strongswan).
# Needs root (ports 500/4500, the ipsec0 TUN device).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
state=${TORDAREN_STRONGSWAN_STATE:-/tmp/tordaren-strongswan}
charon=/usr/lib/ipsec/charon
# The server's address inside the tunnel, also the DNS server the pool hands out.
inner_addr=10.99.0.53/24

stop() {
    if [ -f "$state/charon.pid" ]; then
        kill "$(cat "$state/charon.pid")" 2>/dev/null || true
        for _ in $(seq 50); do kill -0 "$(cat "$state/charon.pid")" 2>/dev/null || break; sleep 0.1; done
        rm -f "$state/charon.pid"
    fi
}

start() {
    stop
    mkdir -p "$state"
    rm -rf "$state/swanctl" && cp -r "$here/swanctl" "$state/swanctl"
    if [ -n "${1:-}" ]; then
        sed -i "s/esp_proposals = .*/esp_proposals = $1/" "$state/swanctl/swanctl.conf"
    fi
    sed "s#\${STATE_DIR}#$state#g" "$here/strongswan.conf" > "$state/strongswan.conf"
    : > "$state/charon.log"
    rm -f "$state/charon.vici"
    STRONGSWAN_CONF="$state/strongswan.conf" setsid "$charon" > "$state/charon.out" 2>&1 < /dev/null &
    echo $! > "$state/charon.pid"
    for _ in $(seq 100); do [ -S "$state/charon.vici" ] && break; sleep 0.1; done
    for attempt in $(seq 20); do
        swanctl --load-all --file "$state/swanctl/swanctl.conf" --uri "unix://$state/charon.vici" \
            > "$state/swanctl.out" 2>&1 && break
        [ "$attempt" = 20 ] && { cat "$state/swanctl.out" >&2; exit 1; }
        sleep 0.2
    done
    # ESP from the client comes out of ipsec0; an address there lets the kernel answer it back into the tunnel.
    for _ in $(seq 50); do ip link show ipsec0 >/dev/null 2>&1 && break; sleep 0.1; done
    ip addr replace "$inner_addr" dev ipsec0
    ip link set ipsec0 up
}

case "${1:-}" in
    start) shift; start "$@" ;;
    stop) stop ;;
    *) echo "usage: $0 start [esp_proposals] | stop" >&2; exit 2 ;;
esac
