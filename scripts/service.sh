#!/usr/bin/env bash
# Starts the service on http://127.0.0.1:8080/ : builds if needed, starts MariaDB with db/ loaded,
# then fastcgi-mono-server4 behind nginx-light, serving src/LordaVel/ at / and the stand-ins of
# stubs/ at /stubs/...; or stops all of them.  Usage: scripts/service.sh start|stop
set -euo pipefail
cd "$(dirname "$0")/.."
repo="$PWD"
run="$repo/run/web"
export MONO_IOMAP=all
case "${1:-}" in
  start)
    "$0" stop
    [ -f src/LordaVel/bin/LordaVel.dll ] || dotnet build src/LordaVel/LordaVel.csproj
    for d in individual corporate keys mail sms log hybrid; do mkdir -p "/tmp/lordavel/$d"; done
    bash scripts/db.sh start
    rm -rf "$run"; mkdir -p "$run/tmp"
    mkdir -p stubs/HybridTools/bin && cp src/LordaVel/bin/*.dll stubs/HybridTools/bin/ 2>/dev/null || true
    fastcgi-mono-server4 --socket=tcp:127.0.0.1:9000 \
      --applications="/:$repo/src/LordaVel,/stubs/SmsGateway:$repo/stubs/SmsGateway,/stubs/HybridTools:$repo/stubs/HybridTools" \
      >"$run/fastcgi.log" 2>&1 &
    echo $! > "$run/fastcgi.pid"
    cat > "$run/nginx.conf" <<CONF
worker_processes 1;
pid $run/nginx.pid;
error_log $run/error.log;
events { worker_connections 64; }
http {
  access_log off;
  client_body_temp_path $run/tmp/body;
  fastcgi_temp_path $run/tmp/fastcgi;
  proxy_temp_path $run/tmp/proxy;
  server {
    listen 127.0.0.1:8080;
    root $repo/src/LordaVel;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_param PATH_INFO "";
      fastcgi_read_timeout 300;
      fastcgi_pass 127.0.0.1:9000;
    }
  }
}
CONF
    nginx -c "$run/nginx.conf"
    # The first request compiles the site; wait until the service answers its description page.
    for _ in $(seq 120); do
      curl -sf "http://127.0.0.1:8080/JALNOFENService.asmx?wsdl" >/dev/null 2>&1 && break; sleep 1
    done
    echo "Service: http://127.0.0.1:8080/JALNOFENService.asmx"
    ;;
  stop)
    [ -f "$run/nginx.pid" ] && kill "$(cat "$run/nginx.pid")" 2>/dev/null || true
    [ -f "$run/fastcgi.pid" ] && kill "$(cat "$run/fastcgi.pid")" 2>/dev/null || true
    rm -f "$run/nginx.pid" "$run/fastcgi.pid"
    bash scripts/db.sh stop
    ;;
  *) echo "usage: $0 start|stop" >&2; exit 2 ;;
esac
