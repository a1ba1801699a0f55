#!/usr/bin/env bash
# Stand-in for %ComSpec% (Windows' cmd.exe), which these machines lack, so that Setup's own code runs here.
# Setup runs  %ComSpec% /c ""<dir>\Instalar-Jalmera.cmd" <args>"  (.NET on Linux splits that line into
# arguments). This checks that the launcher exists, appends the command line it was given to the file named
# by CMD_STUB_LOG (when set) and exits with CMD_STUB_EXIT (0 when unset). It runs neither the launcher nor
# PowerShell: nothing is installed.
line="$*"
rest="${line#/c }"
launcher="${rest%%.cmd*}.cmd"
if [ ! -f "$launcher" ]; then
  echo "cmd stand-in: no launcher at $launcher" >&2
  exit 1
fi
if [ -n "${CMD_STUB_LOG:-}" ]; then
  printf '%s\n' "$line" >> "$CMD_STUB_LOG"
fi
exit "${CMD_STUB_EXIT:-0}"
