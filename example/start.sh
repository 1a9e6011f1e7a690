#!/bin/sh
# Starts the example host: the Valnovan service stand-in, Mono's FastCGI server with one ASP.NET
# application per module, and nginx in front (HTTPS on BASE, plain HTTP on BASE+1).
# Usage: example/start.sh [BASE]      (default 44300; the service takes BASE+2, FastCGI BASE+3)
# Settings, from the environment: VALNOVAN_FAIL_OPEN=1, VALNOVAN_PERMIT_INSECURE=1 (trusts
# 127.0.0.1 as a proxy), VALNOVAN_DEBUG=1, VALNOVAN_NO_SERVICE=1 (the service is not started).
# Build first (dotnet build Valnovan.slnx); stop with example/stop.sh [BASE].
set -e
base=${1:-44300}
root="$(cd "$(dirname "$0")/.." && pwd)"
run="$root/run/host-$base"
service=$((base + 2))
fastcgi=$((base + 3))

"$root/example/stop.sh" "$base" 2>/dev/null || true
rm -rf "$run"
mkdir -p "$run/apps" "$run/tmp" "$run/eventlog"
"$root/example/cert.sh" "$service"

# Settings in Mono's registry, under both keys, in this host's own registry folder.
export MONO_REGISTRY_PATH="$run/registry"
export MONO_EVENTLOG_TYPE="local:$run/eventlog"
akey=$(openssl rand -hex 20)
csharp -e "
foreach (string path in new string[] { @\"SOFTWARE\MelmeRex\ValnovanIis\", @\"SOFTWARE\Valnovan Security\ValnovanRdweb\" }) {
    var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(path);
    key.SetValue(\"IKey\", \"DIEXAMPLEIKEY\");
    key.SetValue(\"SKey\", \"example-secret-key\");
    key.SetValue(\"Host\", \"localhost:$service\");
    key.SetValue(\"AKey\", \"$akey\");
    key.SetValue(\"Debug\", ${VALNOVAN_DEBUG:-0}, Microsoft.Win32.RegistryValueKind.DWord);
    key.SetValue(\"FailOpen\", ${VALNOVAN_FAIL_OPEN:-0}, Microsoft.Win32.RegistryValueKind.DWord);
    key.SetValue(\"PermitInsecureRequests\", ${VALNOVAN_PERMIT_INSECURE:-0}, Microsoft.Win32.RegistryValueKind.DWord);
    key.CreateSubKey(\"InsecureHostList\").SetValue(\"proxy\", \"127.0.0.1\");
    key.Close();
}"

# One application per module, each with the built assemblies and valnovan.aspx.
applications=""
for app in /:root /app:app /RDWeb:rdweb /owa:owa /EWS:ews /ecp:ecp /Rpc:rpc /adfs/ls:adfs /autopush:autopush /Microsoft-Server-ActiveSync:activesync /rpcproxy:rpcproxy; do
    vpath=${app%%:*}
    folder="$run/apps/${app#*:}"
    cp -r "$root/example/apps/${app#*:}" "$folder"
    mkdir -p "$folder/bin" "$folder/valnovan"
    cp "$root"/src/bin/Debug/net48/*.dll "$root"/stubs/IisSignIn/bin/Debug/net48/Valnovan.IisSignIn.dll "$folder/bin/"
    cp "$root/src/valnovan/valnovan.aspx" "$folder/valnovan/"
    applications="$applications${applications:+,}$vpath:$folder"
done

if [ "${VALNOVAN_NO_SERVICE:-0}" != 1 ]; then
    nohup mono "$root/stubs/ValnovanService/bin/Debug/net48/ValnovanService.exe" "$service" DIEXAMPLEIKEY example-secret-key \
        "$root/example/users.txt" > "$run/service.log" 2>&1 &
    echo $! > "$run/service.pid"
fi
nohup fastcgi-mono-server4 "/applications=$applications" "/socket=tcp:127.0.0.1:$fastcgi" > "$run/fastcgi.log" 2>&1 &
echo $! > "$run/fastcgi.pid"

cat > "$run/nginx.conf" <<CONF
daemon on;
pid $run/nginx.pid;
error_log $run/nginx-error.log;
events {}
http {
    access_log $run/nginx-access.log;
    client_body_temp_path $run/tmp/body;
    fastcgi_temp_path $run/tmp/fastcgi;
    proxy_temp_path $run/tmp/proxy;
    uwsgi_temp_path $run/tmp/uwsgi;
    scgi_temp_path $run/tmp/scgi;
    server {
        listen 127.0.0.1:$base ssl;
        listen 127.0.0.1:$((base + 1));
        server_name localhost;
        ssl_certificate /etc/ssl/valnovan-example/localhost.pem;
        ssl_certificate_key /etc/ssl/valnovan-example/localhost.key;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_pass 127.0.0.1:$fastcgi;
        }
    }
}
CONF
nginx -c "$run/nginx.conf" -p "$run"

for i in $(seq 1 60); do
    curl -sf -o /dev/null "http://127.0.0.1:$((base + 1))/app/public/style.txt" && break
    sleep 1
done
echo "Example host: https://localhost:$base/ (plain HTTP on port $((base + 1)))"
for app in /app/index.html /RDWeb/Pages/default.html /owa/index.html /EWS/index.html /ecp/index.html /Rpc/index.html /adfs/ls/index.aspx /autopush/index.html /Microsoft-Server-ActiveSync/index.html /rpcproxy/index.html; do
    echo "  https://localhost:$base$app"
done
echo "Valnovan service stand-in: https://localhost:$service/ (users: example/users.txt); logs in $run"
