#!/usr/bin/env bash
# Stand-in for the smart cards in a reader with a PIN pad: builds stubs/pinpad.c to the module that
# src/config.ini names, and makes the two cards in SoftHSM once: SIG_EP with a signing (digitalSignature)
# and two keyEncipherment certificates (AUTH), SIG_ZEP with a nonRepudiation one, each beside its key, under
# the PIN PINPAD_PIN.
# Needs the packages softhsm2, opensc, libp11-kit-dev and openssl.
set -euo pipefail
cd "$(dirname "$0")"
gcc -shared -fPIC -I/usr/include/p11-kit-1 -o /usr/local/lib/pinpad-pkcs11.so pinpad.c -ldl
pin=${PINPAD_PIN:-1234}
tmp=$(mktemp -d)

card() # token label, then ID:keyUsage of each key pair
{
    softhsm2-util --show-slots | grep -Eq "Label: +$1 *$" && return
    softhsm2-util --init-token --free --label "$1" --so-pin "$pin" --pin "$pin"
    for key in "${@:2}"; do
        id=${key%%:*}
        openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=$1 $id" -addext "keyUsage=${key#*:}" \
            -keyout "$tmp/$id.key" -outform DER -out "$tmp/$id.der"
        softhsm2-util --import "$tmp/$id.key" --token "$1" --label "$1 $id" --id "$id" --pin "$pin"
        pkcs11-tool --module /usr/lib/softhsm/libsofthsm2.so --token-label "$1" --login --pin "$pin" \
            --write-object "$tmp/$id.der" --type cert --id "$id" --label "$1 $id"
    done
}

card SIG_EP 01:digitalSignature 02:keyEncipherment 04:keyEncipherment
card SIG_ZEP 03:nonRepudiation
rm -r "$tmp"
