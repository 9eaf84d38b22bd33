#!/usr/bin/env bash
# Stand-in for the service that issues launch links: prints the launch payload for a download URL,
# {"v":1,"rcu":URL} encrypted with LanmeLio's DES key and IV (DES-CBC, PKCS7 padding), base64.
# Usage: stubs/make-payload.sh URL
set -euo pipefail
printf '{"v":1,"rcu":"%s"}' "$1" | openssl enc -des-cbc -K 76a01e7b3847ca7d -iv 0000000000000000 -base64 -A \
    -provider legacy -provider default
echo
