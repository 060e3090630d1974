#!/usr/bin/env bash
# Builds the program, runs its self-test under Xvfb and checks each command-line mode on the
# stand-ins in stubs/. The zone in place before the run is set back at the end.
set -u
cd "$(dirname "$0")/.."
dotnet build -nologo -v q TimeZoneHelper.csproj || exit 1
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
# The window's backup and log of these runs stay out of the user's own folder.
export XDG_DATA_HOME=$work/data
temp=${TMPDIR:-/tmp}
passed=0 failed=0
check() { if [ "$2" = 0 ]; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL: $1"; fi; }
# Runs the --set-zone worker with a ZoneState's JSON; its exit code goes to $code, its result file to $reply.
set_zone() {
  local file="$temp/TimeZoneHelper-$(od -An -N16 -tx1 /dev/urandom | tr -d ' \n').json"
  stubs/run --set-zone "$(printf '%s' "$1" | base64 -w0)" "$file"; code=$?
  reply=$(cat "$file"); rm -f "$file"
}

out=$(xvfb-run -a stubs/run --self-test); code=$?
echo "$out"
check "--self-test" $([ $code = 0 ] && [[ $out == *"tests passed"* ]]; echo $?)

before=$(stubs/run --inspect)
check "--inspect prints the zone as JSON" $([[ $before == '{"Id":"'*'","DaylightDisabled":'* ]]; echo $?)

set_zone '{"Id":"Tokyo Standard Time","DaylightDisabled":true}'
check "--set-zone switches the zone" $([ $code = 0 ] && [[ $reply == '{"Ok":true,'* ]] &&
  [[ $(stubs/run --inspect) == '{"Id":"Tokyo Standard Time","DaylightDisabled":true,'* ]]; echo $?)

set_zone '{"Id":"Nowhere Standard Time","DaylightDisabled":false}'
check "--set-zone reports an unknown zone" $([ $code = 1 ] && [[ $reply == '{"Ok":false,"Error":"'*'Nowhere'* ]]; echo $?)

outside=$work/TimeZoneHelper-0123456789abcdef0123456789abcdef.json
stubs/run --set-zone "$(printf '%s' '{"Id":"UTC","DaylightDisabled":false}' | base64 -w0)" "$outside" 2>/dev/null; code=$?
check "--set-zone refuses a result path outside the temp folder" $([ $code = 1 ] && [ ! -e "$outside" ] &&
  [[ $(stubs/run --inspect) == '{"Id":"Tokyo Standard Time",'* ]]; echo $?)

stubs/run --unknown 2>/dev/null
check "an unknown argument exits 1" $([ $? = 1 ]; echo $?)

png=$work/preview.png
xvfb-run -a stubs/run --preview "$png" 2>/dev/null; code=$?
check "--preview writes a PNG of the window" $([ $code = 0 ] && [ "$(head -c 4 "$png" | tail -c 3)" = PNG ]; echo $?)

set_zone "$before"
echo "$passed passed, $failed failed"
[ $failed = 0 ]
