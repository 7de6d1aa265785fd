#!/usr/bin/env bash
# Installs the Debian packages that building, testing and running VALNOLIO 소통 번역기 need here (run as root).
set -e
apt-get update -q
DEBIAN_FRONTEND=noninteractive apt-get install -y -q --no-install-recommends \
  mono-complete gcc libc6-dev libx11-dev libxtst-dev libxres-dev \
  xvfb xauth x11-utils openbox xterm xdotool fonts-noto-cjk xdg-utils \
  chromium python3 openssl ca-certificates
