#!/bin/bash
# Starts or stops a throw-away OpenLDAP server (Debian's slapd) on 127.0.0.1 for the user directory
# connectors' example and tests: its config and data live in DIR, nothing system-wide is changed.
#   slapd.sh start DIR PORT   writes DIR/slapd.conf, starts slapd on ldap://127.0.0.1:PORT/, loads directory.ldif
#   slapd.sh stop DIR         stops the slapd started in DIR
# Directory: suffix dc=example,dc=com, admin cn=admin,dc=example,dc=com with password "secret".
set -euo pipefail
PATH="$PATH:/usr/sbin"
HERE="$(cd "$(dirname "$0")" && pwd)"
DIR="${2:?usage: slapd.sh start|stop DIR [PORT]}"

case "$1" in
start)
    PORT="${3:?usage: slapd.sh start DIR PORT}"
    mkdir -p "$DIR/data"
    DIR="$(cd "$DIR" && pwd)"
    cat > "$DIR/slapd.conf" <<CONF
include /etc/ldap/schema/core.schema
include /etc/ldap/schema/cosine.schema
include /etc/ldap/schema/inetorgperson.schema
include /etc/ldap/schema/nis.schema
modulepath /usr/lib/ldap
moduleload back_mdb
moduleload memberof
pidfile $DIR/slapd.pid
database mdb
maxsize 10485760
suffix "dc=example,dc=com"
rootdn "cn=admin,dc=example,dc=com"
rootpw secret
directory $DIR/data
overlay memberof
CONF
    slapd -f "$DIR/slapd.conf" -h "ldap://127.0.0.1:$PORT/"
    for _ in $(seq 50); do
        ldapwhoami -x -H "ldap://127.0.0.1:$PORT/" >/dev/null 2>&1 && break
        sleep 0.1
    done
    ldapadd -x -H "ldap://127.0.0.1:$PORT/" -D "cn=admin,dc=example,dc=com" -w secret -f "$HERE/directory.ldif" >/dev/null
    echo "slapd serving dc=example,dc=com on ldap://127.0.0.1:$PORT/ (pid $(cat "$DIR/slapd.pid"))"
    ;;
stop)
    if [ -f "$DIR/slapd.pid" ]; then
        PID="$(cat "$DIR/slapd.pid")"
        kill "$PID" 2>/dev/null || true
        for _ in $(seq 50); do kill -0 "$PID" 2>/dev/null || break; sleep 0.1; done
    fi
    ;;
*)
    echo "usage: slapd.sh start DIR PORT | stop DIR" >&2
    exit 2
    ;;
esac
