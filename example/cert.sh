#!/bin/sh
# Makes one self-signed certificate for localhost (once per machine, in /etc/ssl/valnovan-example),
# adds it to this machine's trust store, and installs it for Mono's HttpListener on each port
# given. Its subject carries the time it was made, so that Mono's store, which files certificates
# by subject, never confuses it with an older one.
# Usage: example/cert.sh PORT...
set -e
dir=/etc/ssl/valnovan-example
if [ ! -f "$dir/localhost.pem" ]; then
    mkdir -p "$dir"
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/O=Valnovan example $(date +%s)/CN=localhost" \
        -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" \
        -keyout "$dir/localhost.key" -out "$dir/localhost.pem" 2>/dev/null
    openssl x509 -in "$dir/localhost.pem" -outform DER -out "$dir/localhost.cer"
    openssl rsa -in "$dir/localhost.key" -outform PVK -pvk-none -out "$dir/localhost.pvk" 2>/dev/null
fi
if ! cmp -s "$dir/localhost.pem" /usr/local/share/ca-certificates/valnovan-localhost.crt; then
    cp "$dir/localhost.pem" /usr/local/share/ca-certificates/valnovan-localhost.crt
    update-ca-certificates >/dev/null 2>&1
fi
listener="$HOME/.config/.mono/httplistener"
mkdir -p "$listener"
for port in "$@"; do
    cp "$dir/localhost.cer" "$listener/$port.cer"
    cp "$dir/localhost.pvk" "$listener/$port.pvk"
done
