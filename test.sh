#!/usr/bin/env bash
# Builds NVR.sln, then runs the tests inside a private network namespace (lo up, a veth pair with
# a private address, multicast routed on it), so no test traffic, such as the discovery probe that
# multicasts on every non-loopback interface, leaves the machine. Needs root.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build NVR.sln

ns="nvrtest$$"
trap 'ip netns del "$ns" 2>/dev/null || true' EXIT
ip netns add "$ns"
ip -n "$ns" link set lo up
ip -n "$ns" link add nvr0 type veth peer name nvr1
ip -n "$ns" addr add 10.213.0.1/24 dev nvr0
ip -n "$ns" link set nvr0 up
ip -n "$ns" link set nvr1 up
ip -n "$ns" route add 224.0.0.0/4 dev nvr0
ip netns exec "$ns" dotnet test NVR.sln --no-build "$@"
