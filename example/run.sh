#!/usr/bin/env bash
# Serves one FLV of yours from nginx-rtmp on 127.0.0.1:1935 (the repo's nginx/rtmp.conf) and plays
# it with the example program, which writes OUT.flv, OUT.capture and OUT.mp3.
#   bash example/run.sh path/to/clip.flv [OUT]
set -e
repo=$(cd "$(dirname "$0")/.." && pwd)
flv=$(realpath "$1")
out=$(realpath -m "${2:-recorded}")
prefix=$(mktemp -d)
mkdir "$prefix/vod"
cp "$flv" "$prefix/vod/"

dotnet build "$repo/example" -o "$prefix/bin" > "$prefix/build.log" || { cat "$prefix/build.log"; exit 1; }

# "play vod" in the config is found from nginx's working folder.
(cd "$prefix" && exec nginx -p "$prefix/" -c "$repo/nginx/rtmp.conf") &
nginx_pid=$!
trap 'kill $nginx_pid; rm -rf "$prefix"' EXIT
for i in $(seq 50); do (echo > /dev/tcp/127.0.0.1/1935) 2>/dev/null && break; sleep 0.1; done

mono "$prefix/bin/QuaneLix.Example.exe" "rtmp://127.0.0.1:1935/vod/$(basename "$flv")" "$out"
