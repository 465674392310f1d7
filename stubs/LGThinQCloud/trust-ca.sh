#!/bin/sh
# Stand-in for the LG ThinQ cloud (not here): the stand-in's broker presents a certificate from
# its own authority (ca/ca.crt, limited to localhost and 127.x), which the driver checks as .NET
# does by default. This adds that authority to this machine's trust. Run as root; running it
# again changes nothing.
set -e
here=$(cd "$(dirname "$0")" && pwd)
if ! command -v update-ca-certificates >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends ca-certificates
fi
target=/usr/local/share/ca-certificates/lgthinq-cloud-stand-in.crt
if ! cmp -s "$here/ca/ca.crt" "$target" || [ ! -e /etc/ssl/certs/lgthinq-cloud-stand-in.pem ]; then
    mkdir -p /usr/local/share/ca-certificates
    cp "$here/ca/ca.crt" "$target"
    update-ca-certificates
fi
