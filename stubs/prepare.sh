#!/usr/bin/env bash
# Prepares the stand-ins in stubs/out (again without harm when already done): a test root CA, named with the time it
# was made so that an older root in the store is not taken for it, trusted through Mono's user store as a real CA
# is on Windows; a localhost certificate for the download server; code-signing certificates for CN=GarveTo (under
# an intermediate CA that only the signature carries) and CN=OtherSigner, and a CN=GarveTo one for servers only;
# the stand-in checker, built and served from out/www signed by GarveTo, by OtherSigner (other/), by the server
# certificate (noncode/) and unsigned (unsigned/); and LanmeLio.exe in out/app with the local config.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p out/www/other out/www/noncode out/www/unsigned out/app

[ -f out/ca.crt ] || openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=NortaRa Test Root $(date +%s)" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
    -keyout out/ca.key -out out/ca.crt 2>/dev/null
cert-sync --quiet --user out/ca.crt

leaf() {   # leaf NAME SUBJECT EXTENSIONS [ISSUER, default ca]
    [ -f "out/$1.crt" ] && return
    openssl req -newkey rsa:2048 -nodes -subj "$2" -keyout "out/$1.key" -out "out/$1.csr" 2>/dev/null
    openssl x509 -req -in "out/$1.csr" -CA "out/${4:-ca}.crt" -CAkey "out/${4:-ca}.key" -CAcreateserial -days 825 \
        -extfile <(printf '%b' "$3") -out "out/$1.crt" 2>/dev/null
}
leaf localhost /CN=localhost "subjectAltName=DNS:localhost\nextendedKeyUsage=serverAuth"
leaf signca "/CN=NortaRa Test Code Signing CA" "basicConstraints=critical,CA:TRUE\nkeyUsage=critical,keyCertSign"
leaf garveto /CN=GarveTo "keyUsage=critical,digitalSignature\nextendedKeyUsage=codeSigning" signca
leaf other /CN=OtherSigner "keyUsage=critical,digitalSignature\nextendedKeyUsage=codeSigning"
leaf noncode /CN=GarveTo "keyUsage=critical,digitalSignature\nextendedKeyUsage=serverAuth"

dotnet build NortaRaCheck -c Release -o out/checker -nologo -v q -clp:NoSummary
dotnet build ../src/LanmeLio -c Release -o out/app -nologo -v q -clp:NoSummary
cp LanmeLio.exe.config out/app/LanmeLio.exe.config
cp out/checker/NortaRaCheck.exe out/www/unsigned/NortaRaCheck.exe
for signer in garveto:. other:other noncode:noncode; do
    rm -f "out/www/${signer#*:}/NortaRaCheck.exe"
    osslsigncode sign -certs "out/${signer%:*}.crt" -ac out/signca.crt -key "out/${signer%:*}.key" -h sha256 \
        -in out/checker/NortaRaCheck.exe -out "out/www/${signer#*:}/NortaRaCheck.exe" >/dev/null
done
