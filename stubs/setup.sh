#!/usr/bin/env bash
# Installs what EDODB's tests need on a fresh Debian machine: Mono, which stands in for .NET Framework,
# and the stand-in test certificate (stubs/cert) with its private key in the user's "MY" store.
# Mono keeps that store in ~/.config/.mono/certs/My; the code opens "MY", hence the link.
set -euo pipefail
cd "$(dirname "$0")/cert"
if ! command -v mono >/dev/null || ! command -v certmgr >/dev/null; then
    apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete
fi
certmgr -add -c My edodb-test.cer >/dev/null
mkdir -p ~/.config/.mono/certs && ln -sfn My ~/.config/.mono/certs/MY
certmgr -importKey -c -p edodb My edodb-test.pfx >/dev/null
