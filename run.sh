#!/usr/bin/env bash
# Serves SPSPM at http://127.0.0.1:8080/Default.aspx until Ctrl-C; "./run.sh test" runs the tests against it instead.
cd "$(dirname "$0")" && dotnet build src -nologo -v q || exit 1
service slapd stop >/dev/null 2>&1
. stubs/ldap/slapd.sh >/dev/null || exit 1
pids=$SLAPD_PID
trap 'kill $pids 2>/dev/null' EXIT
unshare -m sh -c 'mount --bind "$0" /etc/hosts && exec "$@"' "$SPSPM_HOSTS" \
	fastcgi-mono-server4 /applications=/:"$PWD/src" /socket=tcp:127.0.0.1:9000 >/tmp/spspm/mono.log 2>&1 &
pids="$pids $!"
cat > /tmp/spspm/nginx.conf <<CONF
pid /tmp/spspm/nginx.pid;
error_log /tmp/spspm/nginx.log;
events {}
http {
	access_log off;
	client_body_temp_path /tmp/spspm;
	server {
		listen 127.0.0.1:8080;
		root $PWD/src;
		index Default.aspx;
		location / {
			include /etc/nginx/fastcgi_params;
			fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
			fastcgi_param PATH_INFO "";
			fastcgi_pass 127.0.0.1:9000;
		}
	}
}
CONF
nginx -c /tmp/spspm/nginx.conf -g 'daemon off;' &
pids="$pids $!"
for i in $(seq 120); do curl -sf -o /dev/null http://127.0.0.1:8080/Default.aspx && break; sleep 1; done
if [ "$1" = test ]; then
	dotnet test tests -nologo
else
	echo "SPSPM: http://127.0.0.1:8080/Default.aspx"
	wait
fi
