#!/usr/bin/env bash
# Installs what the build, the tests and the programs need on a fresh Debian 12 machine.
set -euo pipefail
MONO_VERSION=6.8.0.105+dfsg-3.3+deb12u1
pkgs=(
  mono-complete=$MONO_VERSION
  libmono-system-messaging4.0-cil=$MONO_VERSION
  libmono-messaging-rabbitmq4.0-cil=$MONO_VERSION
  libmono-rabbitmq4.0-cil=$MONO_VERSION
  libsqlite3-0
  rabbitmq-server=3.10.8-1.1+deb12u1
  mosquitto=2.0.11-1.2+deb12u2
  mosquitto-clients=2.0.11-1.2+deb12u2
)
missing=()
for p in "${pkgs[@]}"; do
  dpkg -s "${p%%=*}" >/dev/null 2>&1 || missing+=("$p")
done
if [ ${#missing[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
fi
bash "$(dirname "$0")/../stubs/mongodb/install.sh"
(cd "$(dirname "$0")/azurite" && [ -d node_modules/azurite ] || npm ci --no-audit --no-fund --silent)
dotnet restore "$(dirname "$0")/../Backend.sln" >/dev/null
