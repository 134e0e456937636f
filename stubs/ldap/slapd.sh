# Stands in for Active Directory for SPSPM: seeds and starts slapd; exports SLAPD_PID and SPSPM_HOSTS.
D=/tmp/spspm; rm -rf $D && mkdir -p $D || return 1 2>/dev/null || exit 1
echo '127.0.0.1 localhost RootDSE CN=Partitions,CN=Configuration,DC=corp,DC=local' > $D/hosts
(cd "$(dirname "${BASH_SOURCE[0]}")/../.." && slapadd -q -f stubs/ldap/slapd.conf -l stubs/ldap/seed.ldif &&
 slapd -f stubs/ldap/slapd.conf -h ldap://127.0.0.1:389/) || return 1 2>/dev/null || exit 1
for i in $(seq 50); do ldapsearch -x -H ldap://127.0.0.1:389/ -s base -b '' >/dev/null 2>&1 && break; sleep 0.2; done
export SLAPD_PID=$(cat $D/slapd.pid) SPSPM_HOSTS=$D/hosts; echo "$SLAPD_PID"
