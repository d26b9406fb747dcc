#!/usr/bin/env bash
# Starts the MongoDB stand-in on 127.0.0.1:27017 in the background, unless one answers there, and
# waits until it answers.
cd "$(dirname "$0")"
bash install.sh
if ! (exec 3<>/dev/tcp/127.0.0.1/27017) 2>/dev/null; then
  nohup node server.mjs 27017 > /tmp/mongodb-stand-in.log 2>&1 &
  for i in $(seq 100); do (exec 3<>/dev/tcp/127.0.0.1/27017) 2>/dev/null && break; sleep 0.1; done
fi
(exec 3<>/dev/tcp/127.0.0.1/27017) 2>/dev/null
