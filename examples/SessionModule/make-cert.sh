#!/bin/sh
# Makes the example's self-signed certificate and puts it where RESTHost looks under Mono:
# LocalMachine My (CertificateHandler finds it there by thumbprint; its CN must be the name
# CertificateHandler.GetMachineName() gives), with its private key in Mono's machine keypair store
# (the netsh stand-in exports both to bind the port), and trusted as a root (CertificateHandler
# takes valid certificates only). Prints the thumbprint to pass as -thumbprint=.
# Usage: sh make-cert.sh [DIR]   (DIR gets cert.pem, key.pem, cert.cer, cert.pfx; default /tmp/sessionmodule-cert)
set -eu
dir=${1:-/tmp/sessionmodule-cert}
password=sessionmodule
mkdir -p "$dir"
cd "$dir"

# Mono's HttpListener joins the bound certificate to its key with CopyWithPrivateKey, which leaves out the key of
# about one in twenty-five that openssl makes; the port then drops every connection.
usable() {
  x=System.Security.Cryptography.X509Certificates
  csharp -e "var c = new $x.X509Certificate2(\"cert.pfx\", \"$password\", $x.X509KeyStorageFlags.Exportable);
    if (!$x.RSACertificateExtensions.CopyWithPrivateKey(new $x.X509Certificate2(c.RawData), $x.RSACertificateExtensions.GetRSAPrivateKey(c)).HasPrivateKey) System.Environment.Exit(1);"
}

# A certificate already made in DIR is put in the stores again rather than replaced, unless its key is of no use.
while [ ! -f cert.pfx ] || ! usable; do
  name=$(csharp -e 'print(System.Net.Dns.GetHostEntry(new System.Uri("http://localhost").DnsSafeHost).HostName)')
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=$name" -keyout key.pem -out cert.pem 2>/dev/null
  openssl x509 -in cert.pem -outform DER -out cert.cer
  # Mono reads PKCS#12 only with the old encryption.
  openssl pkcs12 -export -in cert.pem -inkey key.pem -out cert.pfx -passout "pass:$password" \
    -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1
done

certmgr -add -c -m My cert.cer >/dev/null
certmgr -importKey -c -m -p "$password" My cert.pfx >/dev/null
certmgr -add -c -m Trust cert.cer >/dev/null
# Mono's chain check (BoringSSL) reads trusted roots from new-certs/Trust, named by subject hash.
trust=/usr/share/.mono/new-certs/Trust
mkdir -p "$trust"
roots="$trust/$(openssl x509 -in cert.pem -noout -subject_hash).0"
grep -qsF "$(sed -n 2p cert.pem)" "$roots" || cat cert.pem >>"$roots"

openssl x509 -in cert.pem -noout -fingerprint -sha1 | sed 's/.*=//; s/://g'
