#!/usr/bin/env bash
# Installs the MongoDB server stand-in: CongoDB, the JavaScript wire-protocol server inside npm's
# @push.rocks/smartmongo 2.2.0, with its dependencies cut to what CongoDB imports, and patched so
# that documents are keyed by any _id (a string as well as an ObjectId).
set -euo pipefail
cd "$(dirname "$0")"
[ -f smartmongo/.patched ] && exit 0
rm -rf smartmongo && mkdir smartmongo
tgz=$(npm pack --silent @push.rocks/smartmongo@2.2.0)
tar xzf "$tgz" -C smartmongo --strip-components=1 && rm "$tgz"
cat > smartmongo/package.json <<'JSON'
{
  "name": "congodb-stand-in",
  "private": true,
  "type": "module",
  "dependencies": {
    "@push.rocks/smartfs": "1.5.0",
    "@push.rocks/smartpath": "^5.0.11",
    "@push.rocks/smartpromise": "^4.0.3",
    "@push.rocks/smartrx": "^3.0.0",
    "bson": "^6.10.0",
    "mingo": "^7.2.0"
  }
}
JSON
(cd smartmongo && npm install --ignore-scripts --no-audit --no-fund --silent)
idkey="const idKey = (id) => (id && typeof id.toHexString === 'function') ? id.toHexString() : JSON.stringify(id);"
for f in smartmongo/dist_ts/congodb/storage/MemoryStorageAdapter.js smartmongo/dist_ts/congodb/engine/IndexEngine.js; do
  sed -i -E "s/([A-Za-z_.]+\._id|\bid)\.toHexString\(\)/idKey(\1)/g" "$f"
  { printf '%s\n' "$idkey"; cat "$f"; } > "$f.new" && mv "$f.new" "$f"
done
sed -i 's/_id: doc._id instanceof plugins.bson.ObjectId ? doc._id : new plugins.bson.ObjectId(doc._id),/_id: doc._id ?? new plugins.bson.ObjectId(),/' \
  smartmongo/dist_ts/congodb/storage/MemoryStorageAdapter.js
touch smartmongo/.patched
