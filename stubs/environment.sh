# Sourced by the start command and the test command: what the stand-ins need on this machine.
source "$(dirname "${BASH_SOURCE[0]}")/SqlServer/start.sh"
# An X display for the clipboard (Xvfb when none is set).
if [ -z "${DISPLAY:-}" ]; then
    export DISPLAY=:57
    pgrep -f "Xvfb $DISPLAY" >/dev/null || (Xvfb "$DISPLAY" -nolisten tcp >/dev/null 2>&1 &)
    sleep 1
fi
# The LAN address lookup probes this machine's own first address instead of a public one.
export SQLDEBUG_LAN_PROBE_ADDRESS="${SQLDEBUG_LAN_PROBE_ADDRESS:-$(hostname -I | awk '{print $1}')}"
