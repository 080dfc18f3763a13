#!/bin/bash
# Starts the handler: the SQL Server stand-in on a database file (the first argument, quickweb.db if none; created from
# the schema files where it is new), fastcgi-mono-server4 serving src/, and nginx on 127.0.0.1:8080 passing to it.
cd "$(dirname "$0")"
run=$(mktemp -d)
trap 'kill $(jobs -p) 2>/dev/null; rm -rf "$run"' EXIT
python3 stubs/sqlserver.py "${1:-quickweb.db}" src/QuickWebPayment.sql stubs/platform.sql &
TZDIR="$PWD/stubs/zoneinfo" fastcgi-mono-server4 --applications=/:"$PWD/src" --socket=tcp:127.0.0.1:9000 &
cat > "$run/nginx.conf" <<CONF
daemon off;
pid $run/nginx.pid;
error_log stderr;
events {}
http {
  access_log off;
  server {
    listen 127.0.0.1:8080;
    root $PWD/src;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_pass 127.0.0.1:9000;
    }
  }
}
CONF
nginx -p "$run" -c "$run/nginx.conf" &
echo "Serving http://127.0.0.1:8080/QuickWebPayment.ashx"
wait
