#!/usr/bin/env bash
# Makes the test certificates into folder $1 and imports them into Mono's CurrentUser store
# under $XDG_CONFIG_HOME: a CA; jean@example.org's authentication certificate and qualified
# (QCStatements) signing certificate; paul@example.org's, without QCStatements.
set -euo pipefail
: "${XDG_CONFIG_HOME:?set XDG_CONFIG_HOME to the folder of the store}"
dir=$1; pass=test
mkdir -p "$dir" && cd "$dir"
openssl req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.pem -days 3650 -subj "/C=FR/O=Security Tests/CN=Security Test CA" \
  -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
cert() { # name, e-mail, CN, extensions
  printf '%b' "$4" > "$1.ext"
  openssl req -newkey rsa:2048 -nodes -keyout "$1.key" -out "$1.csr" -subj "/C=FR/O=Security Tests/CN=$3/emailAddress=$2" 2>/dev/null
  openssl x509 -req -in "$1.csr" -CA ca.pem -CAkey ca.key -CAcreateserial -days 3650 -extfile "$1.ext" -out "$1.pem" 2>/dev/null
}
cert jean-auth jean@example.org "Jean Test" "keyUsage=critical,digitalSignature\n"
cert jean-sign jean@example.org "Jean Test" "keyUsage=critical,nonRepudiation\n1.3.6.1.5.5.7.1.3=DER:300A3008060604008E460101\n"
cert paul-auth paul@example.org "Paul Test" "keyUsage=critical,digitalSignature\n"
cert paul-sign paul@example.org "Paul Test" "keyUsage=critical,nonRepudiation\n"
for c in ca jean-auth jean-sign paul-auth paul-sign; do
  openssl x509 -in "$c.pem" -outform DER -out "$c.cer"
  openssl pkcs12 -export -in "$c.pem" -inkey "$c.key" -out "$c.pfx" -passout pass:$pass \
    -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1
  certmgr -add -c My "$c.cer" >/dev/null
  certmgr -importKey -c -p $pass My "$c.pfx" >/dev/null
done
certmgr -add -c CA ca.cer >/dev/null
