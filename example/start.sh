#!/usr/bin/env bash
# Builds the module, lays the example site out in example/run/site as DNN's installer would (the
# assemblies in bin/, the module's control and resources under DesktopModules/), and serves it with
# fastcgi-mono-server4 behind nginx on 127.0.0.1:$PORT (default 8080; the FastCGI server on
# 127.0.0.1:$FASTCGI_PORT, default 9001). Installs Mono, the FastCGI server and nginx where missing.
set -euo pipefail
cd "$(dirname "$0")/.."
PORT="${PORT:-8080}"
FASTCGI_PORT="${FASTCGI_PORT:-9001}"

if ! command -v mono >/dev/null || ! command -v fastcgi-mono-server4 >/dev/null || ! command -v nginx >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete mono-fastcgi-server4 nginx-light
fi

dotnet build src -c Release

run="$PWD/example/run"
site="$run/site"
module="$site/DesktopModules/DnnCachingProvider"
rm -rf "$run"
mkdir -p "$site/bin" "$module/App_LocalResources" "$run/tmp"
cp -r example/site/. "$site/"
cp src/bin/Release/net48/*.dll "$site/bin/"
cp src/Zalnonor/Dnn/CachingProvider/OutputCache/Settings.ascx "$module/"
cp src/Zalnonor/Dnn/CachingProvider/OutputCache/App_LocalResources/Settings.ascx.resx "$module/App_LocalResources/"

cat > "$run/nginx.conf" <<NGINX
daemon off;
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
        listen 127.0.0.1:$PORT;
        root $site;
        index Default.aspx;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_index Default.aspx;
            fastcgi_pass 127.0.0.1:$FASTCGI_PORT;
        }
    }
}
NGINX

fastcgi-mono-server4 /applications=/:"$site" /socket=tcp:127.0.0.1:"$FASTCGI_PORT" > "$run/fastcgi.log" 2>&1 &
nginx -c "$run/nginx.conf" &
trap 'kill $(jobs -p) 2>/dev/null' EXIT
echo "Serving the example site at http://127.0.0.1:$PORT/ (FastCGI log: $run/fastcgi.log)"
wait
