#!/usr/bin/env bash
# Builds the site, makes the logger stand-in's database where none exists, and serves the site on
# 127.0.0.1 with fastcgi-mono-server4 behind nginx until stopped.
# Settings: PORT (8080), FASTCGI_PORT (PORT+1), SITE_ROOT (src/Website), DATA_DIR (.run).
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
port=${PORT:-8080}
fastcgi_port=${FASTCGI_PORT:-$((port + 1))}
site=${SITE_ROOT:-$root/src/Website}
data=${DATA_DIR:-$root/.run}
mkdir -p "$data/tmp"
dotnet build -nologo -v q "$root/src/Website/Website.csproj"
dotnet build -nologo -v q "$root/stubs/MonitorLogger/MonitorLogger.csproj" -o "$data/logger"
trap 'kill $(jobs -p) 2> /dev/null' EXIT
mono "$data/logger/MonitorLogger.exe" "$root/src/Website/App_Data/schema.sql" "$data/monitor.db" --follow &
cat > "$data/nginx.conf" <<CONF
daemon off;
pid $data/nginx.pid;
error_log $data/nginx-error.log;
events { worker_connections 64; }
http {
    access_log off;
    client_body_temp_path $data/tmp/body;
    fastcgi_temp_path $data/tmp/fastcgi;
    proxy_temp_path $data/tmp/proxy;
    uwsgi_temp_path $data/tmp/uwsgi;
    scgi_temp_path $data/tmp/scgi;
    server {
        listen 127.0.0.1:$port;
        root $site;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_index Default.aspx;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_pass 127.0.0.1:$fastcgi_port;
        }
    }
}
CONF
fastcgi-mono-server4 --applications=/:"$site" --socket=tcp:127.0.0.1:$fastcgi_port &
nginx -c "$data/nginx.conf" -p "$data" &
echo "Site: http://127.0.0.1:$port/Default.aspx"
echo "Database path to type into Setup: $data/monitor.db"
wait
