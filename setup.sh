#!/usr/bin/env bash
# Installs what the build and the runs need (Debian), starts CUPS and adds the stand-in
# label printer GP-PDF (a cups-pdf queue: each label becomes a PDF, for root in /root/PDF).
# Running it twice does no harm.
set -euo pipefail
export DEBIAN_FRONTEND=noninteractive
pkgs="mono-complete libgdiplus xvfb xauth cups printer-driver-cups-pdf woff2 fonts-wqy-zenhei curl"
if ! dpkg -s $pkgs >/dev/null 2>&1; then
    apt-get update -q
    apt-get install -y -q --no-install-recommends $pkgs
fi
if ! lpstat -r >/dev/null 2>&1 || lpstat -r | grep -q "not running"; then
    mkdir -p /run/cups
    /usr/sbin/cupsd
    for i in $(seq 1 30); do lpstat -r 2>/dev/null | grep -q "is running" && break; sleep 1; done
fi
if ! lpstat -p GP-PDF >/dev/null 2>&1; then
    lpadmin -p GP-PDF -E -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd
fi
lpstat -p GP-PDF
# code128.ttf: Libre Barcode 128 from the npm registry, woff2 turned into TTF; the build copies it
# next to WebPrintTool.dll.
cd "$(dirname "$0")"
if [ ! -s fonts/code128.ttf ]; then
    tmp=$(mktemp -d)
    (cd "$tmp" && npm pack -q @fontsource/libre-barcode-128@5.2.8 >/dev/null && tar xzf ./*.tgz)
    woff2_decompress "$tmp/package/files/libre-barcode-128-latin-400-normal.woff2"
    mkdir -p fonts
    mv "$tmp/package/files/libre-barcode-128-latin-400-normal.ttf" fonts/code128.ttf
    rm -rf "$tmp"
fi
