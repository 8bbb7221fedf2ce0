#!/bin/bash
# Starts the stand-ins in the background: moto's SQS server on 127.0.0.1:4566 (the Amazon SQS queue) with the queue
# DDBReports, and the driver database's XML-RPC stand-in on 127.0.0.1:8765 serving stubs/ddb.json. Logs in /tmp/stubs.
cd "$(dirname "$0")"
mkdir -p /tmp/stubs
moto_server -H 127.0.0.1 -p 4566 >/tmp/stubs/moto.log 2>&1 &
python3 ddb_server.py ddb.json 8765 >/tmp/stubs/ddb_server.log 2>&1 &
python3 - <<'PY'
import boto3, time, urllib.request
sqs = boto3.client("sqs", endpoint_url="http://127.0.0.1:4566", region_name="us-east-1", aws_access_key_id="stub", aws_secret_access_key="stub")
for i in range(100):
    try:
        sqs.create_queue(QueueName="DDBReports")
        urllib.request.urlopen("http://127.0.0.1:8765/", data=b"<methodCall><methodName>system.listMethods</methodName></methodCall>").read()
        break
    except Exception:
        time.sleep(0.2)
else:
    raise SystemExit("the stand-ins did not start: see /tmp/stubs")
PY
