#!/usr/bin/env bash
# Stand-in for the smart card: SoftHSM2, a real PKCS#11 module (/usr/lib/softhsm/libsofthsm2.so).
# Makes afresh, in stubs/softhsm/token (git-ignored), one token with user PIN 1234 holding three
# keys and their certificates, each pair under one CKA_ID:
#   01 "Nitelikli RSA": RSA 2048, nonRepudiation, qcStatements, CN and serialNumber in its subject
#   02 "Imza EC384":    EC P-384, nonRepudiation
#   03 "Kimlik RSA":    RSA 2048, digitalSignature and keyEncipherment, extendedKeyUsage clientAuth
# then exports SOFTHSM2_CONF and runs the command given as arguments.
set -euo pipefail
if ! command -v softhsm2-util >/dev/null || ! command -v pkcs11-tool >/dev/null; then
  apt-get update -qq && apt-get install -y -qq softhsm2 opensc >/dev/null
fi
dir="$(cd "$(dirname "$0")" && pwd)/token"
rm -rf "$dir" && mkdir -p "$dir/tokens"
printf 'directories.tokendir = %s\nobjectstore.backend = file\nlog.level = ERROR\n' "$dir/tokens" > "$dir/softhsm2.conf"
export SOFTHSM2_CONF="$dir/softhsm2.conf"
softhsm2-util --init-token --free --label "E-Imza" --so-pin 12345678 --pin 1234 >/dev/null

# add ID LABEL SUBJECT KEY-ALGORITHM KEY-OPTION EXTENSION...
add() {
  local id=$1 label=$2 subject=$3 alg=$4 opt=$5 file="$dir/$1"
  shift 5
  printf '[req]\ndistinguished_name = dn\n[dn]\n[ext]\n' > "$file.cnf"
  printf '%s\n' "$@" >> "$file.cnf"
  openssl genpkey -algorithm "$alg" -pkeyopt "$opt" -out "$file.key" 2>/dev/null
  openssl req -new -x509 -days 365 -config "$file.cnf" -extensions ext -key "$file.key" -subj "$subject" -outform DER -out "$file.der"
  softhsm2-util --import "$file.key" --token "E-Imza" --label "$label" --id "$id" --pin 1234 >/dev/null
  pkcs11-tool --module /usr/lib/softhsm/libsofthsm2.so --token-label "E-Imza" --login --pin 1234 \
    --write-object "$file.der" --type cert --id "$id" --label "$label" >/dev/null
}
add 01 "Nitelikli RSA" "/C=TR/serialNumber=12345678901/CN=Nitelikli Imzaci" RSA rsa_keygen_bits:2048 \
  "keyUsage = critical, nonRepudiation" "1.3.6.1.5.5.7.1.3 = DER:30:0A:30:08:06:06:04:00:8E:46:01:01"
add 02 "Imza EC384" "/C=TR/CN=Imza EC384" EC ec_paramgen_curve:P-384 "keyUsage = critical, nonRepudiation"
add 03 "Kimlik RSA" "/C=TR/CN=Kimlik Dogrulama" RSA rsa_keygen_bits:2048 \
  "keyUsage = critical, digitalSignature, keyEncipherment" "extendedKeyUsage = clientAuth"
"$@"
