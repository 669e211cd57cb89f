#!/bin/sh
# Stand-in for the Photoshop COM diagnostic: there is no COM on this machine, so no Photoshop COM
# server can be reached; it writes a short, timestamped report that says so on the user's desktop.
desktop="$HOME/Desktop"
mkdir -p "$desktop"
report="$desktop/Photoshop-COM-Diagnostic-$(date +%Y%m%d-%H%M%S).txt"
{
  echo "Photoshop COM diagnostic, $(date '+%Y-%m-%d %H:%M:%S')"
  echo "Photoshop.Application COM server: not reachable (no COM on this machine)"
} > "$report"
echo "$report"
