#!/usr/bin/env bash
# Stops what start-servers.sh started.
PATH="$PATH:/usr/sbin:/sbin"
pkill -f "node server.mjs 27017"
RABBITMQ_NODENAME=rabbit@localhost rabbitmqctl stop > /dev/null 2>&1
pkill -x mosquitto
pkill -f "azurite-table --tableHost 127.0.0.1"
exit 0
