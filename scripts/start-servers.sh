#!/usr/bin/env bash
# Starts the servers the programs and tests need, each on 127.0.0.1 and only where none answers
# yet: the MongoDB stand-in (27017), RabbitMQ as MSMQ's transport (5672), mosquitto (1883) and
# Azurite's table service (10002).
PATH="$PATH:/usr/sbin:/sbin"
here=$(cd "$(dirname "$0")" && pwd)
answers() { (exec 3<>/dev/tcp/127.0.0.1/$1) 2>/dev/null; }
wait_for() { for i in $(seq 300); do answers "$1" && return 0; sleep 0.2; done; echo "port $1 did not open" >&2; return 1; }
bash "$here/../stubs/mongodb/start.sh" || exit 1
if ! answers 5672; then
  export RABBITMQ_CONFIG_FILE="$here/rabbitmq" ERL_EPMD_ADDRESS=127.0.0.1 RABBITMQ_NODENAME=rabbit@localhost \
         RABBITMQ_NODE_IP_ADDRESS=127.0.0.1 RABBITMQ_DIST_PORT=25672 \
         RABBITMQ_SERVER_ADDITIONAL_ERL_ARGS="-kernel inet_dist_use_interface {127,0,0,1}"
  rabbitmq-server -detached > /tmp/rabbitmq-start.log 2>&1
fi
answers 1883 || mosquitto -d -c "$here/mosquitto.conf"
if ! answers 10002; then
  nohup "$here/azurite/node_modules/.bin/azurite-table" --tableHost 127.0.0.1 --tablePort 10002 \
    --inMemoryPersistence --disableTelemetry --silent > /tmp/azurite.log 2>&1 &
fi
wait_for 5672 && wait_for 1883 && wait_for 10002
