# Sourced by stubs/environment.sh: starts what the SQL Server stand-in needs, then the stand-in.
# PostgreSQL (by hand, as the postgres user) with the sample database, a throwaway Kerberos realm
# whose ticket Mono's SqlClient logs in with (Integrated Security), and the TDS stand-in on
# 127.0.0.1,$SQLSERVER_STANDIN_PORT. Everything lives in $SQLWIRE_STANDINS.
SQLSERVER_STANDIN_DIR="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
export SQLWIRE_STANDINS="${SQLWIRE_STANDINS:-/tmp/sqlwire-standins}"
export SQLSERVER_STANDIN_PORT="${SQLSERVER_STANDIN_PORT:-14330}"
export SQLSERVER_STANDIN_POSTGRES="Host=127.0.0.1;Port=54329;Username=postgres"
mkdir -p "$SQLWIRE_STANDINS"
standin_log="$SQLWIRE_STANDINS/start.log"

# PostgreSQL on 127.0.0.1:54329, trusting local connections.
pg_bin="$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -1)"
if ! runuser -u postgres -- "$pg_bin/pg_isready" -q -h 127.0.0.1 -p 54329; then
    if [ ! -f "$SQLWIRE_STANDINS/pg/PG_VERSION" ]; then
        install -d -o postgres "$SQLWIRE_STANDINS/pg"
        runuser -u postgres -- "$pg_bin/initdb" -A trust -U postgres -D "$SQLWIRE_STANDINS/pg" >>"$standin_log"
    fi
    runuser -u postgres -- "$pg_bin/pg_ctl" -D "$SQLWIRE_STANDINS/pg" -l "$SQLWIRE_STANDINS/pg/server.log" -w \
        -o "-p 54329 -k /tmp -c listen_addresses=127.0.0.1" start >>"$standin_log"
fi
# The test command sets SQLSERVER_STANDIN_RELOAD_SAMPLE for a freshly loaded sample database; the
# start command keeps it as the user left it.
if [ -n "${SQLSERVER_STANDIN_RELOAD_SAMPLE:-}" ]; then
    psql -q -h 127.0.0.1 -p 54329 -U postgres -c "DROP DATABASE IF EXISTS sample WITH (FORCE)" >>"$standin_log" 2>&1
fi
if ! psql -h 127.0.0.1 -p 54329 -U postgres -Atc "SELECT 1 FROM pg_database WHERE datname = 'sample'" | grep -q 1; then
    psql -q -h 127.0.0.1 -p 54329 -U postgres -c "CREATE DATABASE sample" >>"$standin_log"
    psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -p 54329 -U postgres -d sample -f "$SQLSERVER_STANDIN_DIR/sample.sql" >>"$standin_log"
fi
psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -p 54329 -U postgres -d sample -f "$SQLSERVER_STANDIN_DIR/catalog.sql" >>"$standin_log" 2>&1

# A new Kerberos realm each run (tickets last a day): the KDC, the stand-in's service principals
# and a ticket for the user who runs this.
krb="$SQLWIRE_STANDINS/krb5"
[ -f "$krb/kdc.pid" ] && kill "$(cat "$krb/kdc.pid")" 2>/dev/null
rm -rf "$krb" && mkdir -p "$krb"
export KRB5_CONFIG="$krb/krb5.conf" KRB5_KDC_PROFILE="$krb/kdc.conf" KRB5CCNAME="FILE:$krb/ccache"
cat >"$KRB5_CONFIG" <<CONF
[libdefaults]
    default_realm = SQLWIRE.TEST
    dns_lookup_kdc = false
    dns_lookup_realm = false
    rdns = false
[realms]
    SQLWIRE.TEST = {
        kdc = 127.0.0.1:18888
    }
CONF
cat >"$KRB5_KDC_PROFILE" <<CONF
[kdcdefaults]
    kdc_ports = 18888
    kdc_tcp_ports = 18888
[realms]
    SQLWIRE.TEST = {
        database_name = $krb/principal
        key_stash_file = $krb/stash
    }
CONF
password="$(head -c 12 /dev/urandom | base64)"
kdb5_util create -s -r SQLWIRE.TEST -P "$password" >>"$standin_log" 2>&1
for principal in "MSSQLSvc/localhost:$SQLSERVER_STANDIN_PORT" "MSSQLSvc/$(hostname):$SQLSERVER_STANDIN_PORT"; do
    kadmin.local -q "addprinc -randkey $principal" >>"$standin_log" 2>&1
done
kadmin.local -q "addprinc -pw $password $(id -un)" >>"$standin_log" 2>&1
krb5kdc -P "$krb/kdc.pid" >>"$standin_log" 2>&1
echo "$password" | kinit "$(id -un)" >>"$standin_log" 2>&1
kvno "MSSQLSvc/localhost:$SQLSERVER_STANDIN_PORT" >>"$standin_log" 2>&1

# The stand-in itself.
if ! (exec 3<>"/dev/tcp/127.0.0.1/$SQLSERVER_STANDIN_PORT") 2>/dev/null; then
    dotnet build "$SQLSERVER_STANDIN_DIR/SqlServer.csproj" -v q -nologo >>"$standin_log"
    nohup dotnet "$SQLSERVER_STANDIN_DIR/bin/Debug/net10.0/SqlServer.dll" >"$SQLWIRE_STANDINS/sqlserver.log" 2>&1 &
    for _ in $(seq 50); do (exec 3<>"/dev/tcp/127.0.0.1/$SQLSERVER_STANDIN_PORT") 2>/dev/null && break; sleep 0.2; done
fi
