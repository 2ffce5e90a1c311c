#!/usr/bin/env bash
# Puts a test signing certificate into the current user's Mono store (like the tests' certificates): a
# CA made here and trusted, its CRL (the chain check asks for revocation status) and a user
# certificate with its private key. Run once before the example.
set -euo pipefail
dir=$(mktemp -d)
cd "$dir"
touch index.txt
echo 01 > crlnumber
printf '[ca]\ndefault_ca=def\n[def]\ndatabase=index.txt\ncrlnumber=crlnumber\ncertificate=ca.pem\nprivate_key=ca.key\ndefault_md=sha256\ndefault_crl_days=365\ncrl_extensions=ext\n[ext]\nauthorityKeyIdentifier=keyid:always\n' > ca.cnf
openssl req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.pem -days 3650 -subj "/CN=CA Ejemplo ModuloPKI" \
    -addext basicConstraints=critical,CA:TRUE -addext keyUsage=critical,keyCertSign,cRLSign 2>/dev/null
# Mono's store may leave out a key whose private exponent, exponent1, exponent2 or coefficient is shorter than
# usual (about one openssl key in twenty), so the key is made again until none of them is.
corta() { openssl rsa -in u.key -traditional -outform DER 2>/dev/null | openssl asn1parse -inform DER |
    awk '/INTEGER/ { n++; l = length($NF) - 1; if ((n == 4 && l < 512) || (n > 6 && l < 256)) c = 1 } END { exit !c }'; }
while openssl req -newkey rsa:2048 -nodes -keyout u.key -out u.csr -subj "/CN=Firmante Ejemplo/O=ModuloPKI" 2>/dev/null && corta; do :; done
printf 'authorityKeyIdentifier=keyid\nkeyUsage=critical,digitalSignature,nonRepudiation\n' > u.ext
openssl x509 -req -in u.csr -CA ca.pem -CAkey ca.key -set_serial "0x$(openssl rand -hex 8 | sed 's/^./1/')" -days 365 -extfile u.ext -out u.pem 2>/dev/null
openssl ca -config ca.cnf -gencrl -out ca.crl.pem 2>/dev/null
openssl crl -in ca.crl.pem -outform DER -out ca.crl
openssl x509 -in ca.pem -outform DER -out ca.cer
openssl pkcs12 -export -inkey u.key -in u.pem -out u.pfx -passout pass:ejemplo -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1
certmgr -add -c Trust ca.cer >/dev/null
certmgr -add -crl CA ca.crl >/dev/null
certmgr -add -c -p ejemplo My u.pfx >/dev/null
rm -rf "$dir"
echo "Certificado 'Firmante Ejemplo' agregado al almacen My del usuario."
