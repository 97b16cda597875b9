#!/usr/bin/env bash
# Builds the site, makes the database if it is missing, and serves the site on 127.0.0.1:PORT
# (first argument, 8080 by default) through fastcgi-mono-server4 behind nginx, until stopped.
set -e
cd "$(dirname "$0")"
port=${1:-8080}
site=$PWD/src
dotnet build stubs/Stubs.csproj -nologo -v q
[ -f src/App_Data/Master.db ] || sqlite3 src/App_Data/Master.db < src/App_Data/Master.sql

run=$(mktemp -d)
trap 'kill $fcgi $web 2>/dev/null; wait; rm -rf "$run"' EXIT
trap 'exit' INT TERM
cat > "$run/nginx.conf" <<CONF
daemon off;
user $(id -un);
pid $run/nginx.pid;
error_log stderr;
events {}
http {
    access_log off;
    client_body_temp_path $run/body;
    fastcgi_temp_path $run/fastcgi;
    include /etc/nginx/mime.types;
    server {
        listen 127.0.0.1:$port;
        root $site;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_param PATH_INFO "";
            fastcgi_pass unix:$run/fastcgi.sock;
        }
    }
}
CONF
fastcgi-mono-server4 /applications=/:"$site" /socket=unix /filename="$run/fastcgi.sock" &
fcgi=$!
nginx -c "$run/nginx.conf" -p "$run" &
web=$!
echo "Serving on http://127.0.0.1:$port/ (sign in: /SignIn.axd?user=&hospital=&authority=)"
wait
