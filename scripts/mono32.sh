#!/usr/bin/env bash
# Runs a .NET Framework program under Debian's Mono in a 32-bit process, installing that runtime
# first when it is missing: the code keeps pointers in 4-byte slots (see README).
#   scripts/mono32.sh Program.exe [args...]
set -euo pipefail
case "$(uname -m)" in
  aarch64|arm64) arch=armhf ;;
  *) arch=i386 ;;
esac
dir="${MONO32_DIR:-/opt/mono32}"
if [ ! -x "$dir/usr/bin/mono-sgen" ]; then
  export DEBIAN_FRONTEND=noninteractive
  dpkg --add-architecture "$arch"
  apt-get update -qq
  apt-get install -y -qq --no-install-recommends mono-devel "libc6:$arch" "zlib1g:$arch" "libgssapi-krb5-2:$arch" >/dev/null
  tmp=$(mktemp -d)
  (cd "$tmp" && apt-get download -qq "mono-runtime-sgen:$arch" "mono-runtime-common:$arch")
  mkdir -p "$dir"
  for deb in "$tmp"/*.deb; do dpkg -x "$deb" "$dir"; done
  sed "s#\$mono_libdir#$dir/usr/lib#g" /etc/mono/config > "$dir/config"
  rm -rf "$tmp"
fi
[ "$#" -eq 0 ] && exit 0
exec "$dir/usr/bin/mono-sgen" --config "$dir/config" "$@"
