#!/usr/bin/env bash
# Prepares this machine for the plug-in, again and again without harm: installs Mono (Debian's mono-complete) when
# it is missing, and makes once the self-signed client certificate whose CN is the X509CertSubjectName setting,
# trusted by Mono and placed where new X509Store(StoreLocation.CurrentUser) reads (~/.config/.mono/certs/MY).
set -e
here=$(cd "$(dirname "$0")" && pwd)
if ! command -v mono >/dev/null; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete
fi
cn=$(sed -n 's/.*key="X509CertSubjectName" value="\([^"]*\)".*/\1/p' "$here/../example/PointBankHost/App.config")
store="$HOME/.config/.mono/certs/MY"
if [ ! -f "$store/$cn.cer" ]; then
  work=$(mktemp -d)
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=$cn" -keyout "$work/key.pem" -out "$work/cert.pem" 2>/dev/null
  cert-sync --user "$work/cert.pem" >/dev/null
  mkdir -p "$store"
  openssl x509 -in "$work/cert.pem" -outform der -out "$store/$cn.cer"
  rm -rf "$work"
fi
