#!/bin/bash
# Starts the SMTP sink that stands in for the mail server: Python 3.11's smtpd on 127.0.0.1:25,
# printing each message it receives to /tmp/FilesToOracleUploader-mail.log. Run it as root (port 25).
LOG=/tmp/FilesToOracleUploader-mail.log
if ! (exec 3<>/dev/tcp/127.0.0.1/25) 2> /dev/null; then
    nohup python3 -u -m smtpd -n -c DebuggingServer 127.0.0.1:25 >> "$LOG" 2>&1 &
    sleep 1
fi
echo "SMTP sink on 127.0.0.1:25, messages in $LOG"
