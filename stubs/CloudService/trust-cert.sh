#!/usr/bin/env bash
# STAND-IN helper: makes the certificate that the cloud and sign-in stand-in (stubs/CloudService) serves
# in place of Azure AD B2C's, and makes this Debian machine trust it. Run as root (or with sudo).
# Creates, if missing, a self-signed certificate for localhost (SAN DNS:localhost), its key and a pfx
# (no password) at CONNECTHUB_STUB_CERT (default $HOME/.connecthub/localhost.pfx), then installs the
# certificate into Debian's ca-certificates so that .NET's HttpClient (and MSAL) trust https://localhost.
set -euo pipefail

pfx="${CONNECTHUB_STUB_CERT:-$HOME/.connecthub/localhost.pfx}"
dir="$(dirname "$pfx")"
crt="$dir/connecthub-localhost.crt"
key="$dir/connecthub-localhost.key"
sudo=""
[ "$(id -u)" = 0 ] || sudo="sudo"

command -v openssl >/dev/null || { $sudo apt-get update -q && $sudo apt-get install -y -q openssl; }
[ -d /usr/local/share/ca-certificates ] && command -v update-ca-certificates >/dev/null \
    || { $sudo apt-get update -q && $sudo apt-get install -y -q ca-certificates; }

mkdir -p "$dir"
if [ ! -f "$crt" ] || [ ! -f "$key" ] || [ ! -f "$pfx" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 825 -subj "/CN=localhost" \
        -addext "subjectAltName=DNS:localhost" -addext "basicConstraints=critical,CA:TRUE" \
        -addext "keyUsage=critical,digitalSignature,keyEncipherment,keyCertSign" \
        -addext "extendedKeyUsage=serverAuth" \
        -keyout "$key" -out "$crt" 2>/dev/null
    openssl pkcs12 -export -in "$crt" -inkey "$key" -out "$pfx" -passout pass:
    echo "trust-cert: created $pfx"
fi

target=/usr/local/share/ca-certificates/connecthub-localhost.crt
if ! cmp -s "$crt" "$target"; then
    $sudo cp "$crt" "$target"
    $sudo update-ca-certificates >/dev/null
    echo "trust-cert: $crt is now trusted"
fi
