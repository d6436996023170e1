#!/bin/bash
# Runs the built installer under Mono as a user would, each case with its own fresh HOME and TMPDIR.
set -u
cd "$(dirname "$0")/.."
exe=bin/Debug/net48/Installer.exe
passed=0 failed=0
root=$(mktemp -d)
trap 'rm -rf "$root"' EXIT

check() {
    if "$@"; then passed=$((passed + 1)); echo "ok: $1"; else failed=$((failed + 1)); echo "FAILED: $1"; fi
}

fresh() {
    export HOME=$(mktemp -d -p "$root") TMPDIR=$(mktemp -d -p "$root")
    plugins=$HOME/.config/TS3Client/plugins
}

no_staging() {
    ! ls -d "$plugins"/.barkasse-* >/dev/null 2>&1
}

installed() {
    cmp "$plugins/barkasse_voice_win32.dll" stubs/barkasse_voice_win32.dll &&
        cmp "$plugins/barkasse_voice_win64.dll" stubs/barkasse_voice_win64.dll && no_staging
}

self_test() {
    fresh
    mono $exe --self-test && ! ls -d "$TMPDIR"/barkasse-voice-test-* >/dev/null 2>&1
}

quiet_installs_and_replaces() {
    fresh
    mono $exe --quiet && installed || return 1
    echo older > "$plugins/barkasse_voice_win32.dll"
    echo older > "$plugins/barkasse_voice_win64.dll"
    mono $exe --quiet && installed
}

refuses_while_client_runs() {
    fresh
    cp "$(command -v sleep)" "$TMPDIR/ts3client_win64"
    "$TMPDIR/ts3client_win64" 30 &
    local client=$!
    mono $exe --quiet
    local code=$?
    kill $client
    [ $code -eq 1 ] && [ ! -e "$plugins" ]
}

rolls_back_failed_commit() {
    fresh
    mkdir -p "$plugins/barkasse_voice_win64.dll"
    echo older > "$plugins/barkasse_voice_win32.dll"
    mono $exe --quiet
    [ $? -eq 1 ] && [ "$(cat "$plugins/barkasse_voice_win32.dll")" = older ] && no_staging
}

check self_test
check quiet_installs_and_replaces
check refuses_while_client_runs
check rolls_back_failed_commit
echo "$passed passed, $failed failed"
[ $failed -eq 0 ]
