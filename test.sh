#!/usr/bin/env bash
# Builds the program and its tests, then runs every test under Mono inside a network namespace of its own.
# Prints "N passed, N failed" and exits non-zero when a test failed or none ran.
set -u
cd "$(dirname "$0")"

need=()
command -v mono >/dev/null || need+=(mono-complete)
command -v ip >/dev/null || need+=(iproute2)
command -v openssl >/dev/null || need+=(openssl)
dpkg -s libgdiplus >/dev/null 2>&1 || need+=(libgdiplus)
python3 -c 'import paramiko' 2>/dev/null || /usr/bin/python3 -c 'import paramiko' 2>/dev/null || need+=(python3-paramiko)
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -q >/dev/null && DEBIAN_FRONTEND=noninteractive apt-get install -y -q "${need[@]}" >/dev/null || exit 1
fi

dotnet build tests/NVXTool.Tests/NVXTool.Tests.csproj -nologo -v q -c Debug || exit 1

runner=$(ls "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
ns=nvxtest$$
ip netns add $ns || exit 1
trap 'ip netns pids $ns 2>/dev/null | xargs -r kill 2>/dev/null; ip netns del $ns' EXIT
ip netns exec $ns sh -c 'ip link set lo up && ip link add nvx0 type veth peer name nvx1 &&
  ip addr add 10.254.0.1/24 dev nvx0 && ip link set nvx0 up && ip link set nvx1 up' || exit 1

export MONO_IOMAP=all
out=$(mktemp)
ip netns exec $ns mono "$runner" tests/NVXTool.Tests/bin/Debug/net48/NVXTool.Tests.dll -noshadow -nocolor >"$out" 2>&1
ip netns pids $ns | xargs -r kill 2>/dev/null
cat "$out"
total=$(sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$out" | tail -1)
rm -f "$out"
read -r t e f s <<<"${total:-0 1 0 0}"
echo "$((t - f - s)) passed, $((f + e)) failed"
[ "$t" -gt 0 ] && [ "$f" -eq 0 ] && [ "$e" -eq 0 ]
