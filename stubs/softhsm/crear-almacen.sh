#!/bin/sh
# Stand-in for the device: makes a SoftHSM2 token store (conf file and token folder) in the folder
# given, with two initialised tokens and the free slot that SoftHSM adds, and prints what to export.
#   Token A: PIN 1111, PUK (SO PIN) 11111111      Token B: PIN 2222, PUK (SO PIN) 22222222
set -e
carpeta=$(realpath -m "${1:?uso: crear-almacen.sh CARPETA}")
mkdir -p "$carpeta/tokens"
printf 'directories.tokendir = %s/tokens\nobjectstore.backend = file\nlog.level = ERROR\n' "$carpeta" > "$carpeta/softhsm2.conf"
export SOFTHSM2_CONF="$carpeta/softhsm2.conf"
softhsm2-util --init-token --free --label "Token A" --pin 1111 --so-pin 11111111 > /dev/null
softhsm2-util --init-token --free --label "Token B" --pin 2222 --so-pin 22222222 > /dev/null
echo "export SOFTHSM2_CONF=$SOFTHSM2_CONF"
