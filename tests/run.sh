#!/usr/bin/env bash
# Runs the built node as its users do, on loopback only.
cd "$(dirname "$0")/.." && dotnet build -v q >&2 || exit 1
export LUCYGRID_DISCOVERY=127.0.0.1:47070
n="dotnet bin/Debug/net10.0/LucyGridNode.dll" l=bin p=0 f=0
$n SERVER 127.0.0.1:47071 >$l/s & s=$!
sleep 1
$n WORKER 127.0.0.1:47071 >$l/a & a=$!
$n WORKER '*' >$l/b & b=$!
$n WORKER x >$l/c; c=$?
sleep 4; kill -0 $a; up=$?; kill $s; wait $s
wait $a; ra=$?; wait $b; rb=$?
check() { if eval "$2"; then p=$((p+1)); else f=$((f+1)); echo "FAIL: $1"; fi; }
check "server attaches both" '[ $(grep -c attached $l/s) = 2 ]'
check "worker stays while answered" '[ $up$ra = 00 ] && grep -q "not answering" $l/a'
check "worker * finds server" '[ $rb = 0 ] && grep -q "47071 not answering" $l/b'
check "bad endpoint" '[ $c = 255 ] && grep -q "Error executing" $l/c'
echo "$p passed, $f failed"
[ $f = 0 ]
