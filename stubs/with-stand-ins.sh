#!/bin/bash
# Runs a command with this machine's stand-ins in place: where no DISPLAY is set it starts an
# X server (Xvfb, -noreset) with a tray (trayer) and stops both when the command ends; it puts
# the browser stand-in first on PATH, the null ALSA device in ALSA_CONFIG_PATH and, unless set,
# points TALBERA_PROJECT_DIR at the status-engine stand-in.
stubs="$(cd "$(dirname "$0")" && pwd)"
export PATH="$stubs/bin:$PATH"
export ALSA_CONFIG_PATH="$stubs/asound.conf"
export TALBERA_PROJECT_DIR="${TALBERA_PROJECT_DIR-$stubs/status-agent}"
pids=()
if [ -z "$DISPLAY" ]; then
    n=77
    while [ -e "/tmp/.X11-unix/X$n" ] || [ -e "/tmp/.X$n-lock" ]; do n=$((n + 1)); done
    Xvfb ":$n" -screen 0 1280x800x24 -noreset -nolisten tcp >/dev/null 2>&1 &
    pids+=($!)
    export DISPLAY=":$n"
    for _ in $(seq 100); do xdotool getdisplaygeometry >/dev/null 2>&1 && break; sleep 0.1; done
    trayer --edge bottom --align right --widthtype request --height 24 >/dev/null 2>&1 &
    pids+=($!)
    for _ in $(seq 100); do xdotool search --classname trayer >/dev/null 2>&1 && break; sleep 0.1; done
    echo "with-stand-ins: DISPLAY=$DISPLAY" >&2
fi
stop() {
    for ((i = ${#pids[@]} - 1; i >= 0; i--)); do kill "${pids[i]}" 2>/dev/null; sleep 0.2; done
}
trap stop EXIT
"$@" &
child=$!
trap 'kill $child 2>/dev/null; exit 143' INT TERM
wait $child
