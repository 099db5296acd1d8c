#!/usr/bin/env bash
# STAND-IN setup for WhatsApp Web (tests and local runs only). Lays out a Playwright browsers folder
# (for PLAYWRIGHT_BROWSERS_PATH) whose browsers are one wrapper over Debian's Chromium that sends
# web.whatsapp.com to the stub's HTTPS port, and puts the stand-in wa-js into the agent's wa-js cache.
# Usage: stubs/whatsapp-setup.sh HTTPS_PORT [BROWSERS_DIR]
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
port=$1
dir=${2:-$here/data/playwright-browsers}

mkdir -p "$dir"
wrapper="#!/bin/sh
exec /usr/bin/chromium --host-resolver-rules=\"MAP web.whatsapp.com:443 127.0.0.1:$port\" --ignore-certificate-errors \"\$@\""
for arch in linux64 linux-arm64; do
  for exe in "chromium-1255/chrome-$arch/chrome" \
             "chromium_headless_shell-1255/chrome-headless-shell-$arch/chrome-headless-shell"; do
    mkdir -p "$dir/$(dirname "$exe")"
    printf '%s\n' "$wrapper" > "$dir/$exe"
    chmod +x "$dir/$exe"
  done
done
mkdir -p "$dir/ffmpeg-1013"
touch "$dir/chromium-1255/INSTALLATION_COMPLETE" "$dir/chromium_headless_shell-1255/INSTALLATION_COMPLETE" \
      "$dir/ffmpeg-1013/INSTALLATION_COMPLETE"

# The agent's WhatsApp user-data folder, chosen as WhatsAppService.GetUserDataDir chooses it.
if mkdir -p /var/lib/brivitec 2>/dev/null && [ -w /var/lib/brivitec ]; then
  userdata=/var/lib/brivitec/WhatsAppWeb
else
  userdata=${XDG_DATA_HOME:-$HOME/.local/share}/brivitec/WhatsAppWeb
fi
mkdir -p "$userdata"
cp "$here/wa-js.js" "$userdata/wa-js.cached.js"
echo "export PLAYWRIGHT_BROWSERS_PATH=$dir"
