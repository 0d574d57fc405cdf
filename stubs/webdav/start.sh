#!/bin/bash
# Starts the stand-in WebDAV server (Debian's apache2 + mod_dav) on 127.0.0.1:<port>, files in <dir>/dav.
# usage: start.sh <port> <dir> [user] [password]   (defaults webdav/webdav; stop: kill "$(cat <dir>/run/apache.pid)")
set -e
[ $# -ge 2 ] || { echo "usage: $0 <port> <dir> [user] [password]" >&2; exit 2; }
port=$1
dir=$(realpath -m "$2")
mkdir -p "$dir/dav" "$dir/run"
htpasswd -bc "$dir/run/htpasswd" "${3:-webdav}" "${4:-webdav}" 2>/dev/null
export WEBDAV_PORT=$port WEBDAV_DIR=$dir WEBDAV_RUN_USER=$(id -un) WEBDAV_RUN_GROUP=$(id -gn)
if [ "$(id -u)" = 0 ]; then
    # apache does not serve as root: its workers run as www-data, who must own the files
    WEBDAV_RUN_USER=www-data WEBDAV_RUN_GROUP=www-data
    chown -R www-data:www-data "$dir/dav" "$dir/run"
fi
rm -f "$dir/run/apache.pid"
apache2 -f "$(dirname "$(realpath "$0")")/apache.conf" -k start
for _ in $(seq 100); do
    if (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; then exit 0; fi
    sleep 0.1
done
echo "WebDAV server did not start; see $dir/run/error.log" >&2
exit 1
