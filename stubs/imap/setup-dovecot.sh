#!/usr/bin/env bash
# Local IMAP server for email triggers: stands in for a real mailbox provider. Configures and
# starts Debian's dovecot (package dovecot-imapd) on 127.0.0.1, plain IMAP without TLS, with one
# test user and plain-text login, all under its own directory and config so several instances
# can run side by side. Used by runs and by the backend tests.
#
#   stubs/imap/setup-dovecot.sh [port] [dir] [user] [password]   start (defaults: 143, /tmp/talvator-imap-<port>, talvator, talvator)
#   dovecot -c <dir>/dovecot.conf stop                           stop it again
#
# An email trigger then uses host 127.0.0.1, the port, "use SSL" off, and the user and password.
set -euo pipefail

PORT="${1:-143}"
DIR="${2:-/tmp/talvator-imap-$PORT}"
MAIL_USER="${3:-talvator}"
MAIL_PASS="${4:-talvator}"

mkdir -p "$DIR/mail" "$DIR/run" "$DIR/state"
chmod 755 "$DIR"
printf '%s:{PLAIN}%s\n' "$MAIL_USER" "$MAIL_PASS" > "$DIR/users"

if [ "$(id -u)" = 0 ]; then
  # As root dovecot drops to its own users; mail is stored as nobody (root may not own mail).
  OWNER=nobody; GROUP=nogroup; PROCESS_USERS=""
  chown -R nobody:nogroup "$DIR/mail"
else
  OWNER="$(id -un)"; GROUP="$(id -gn)"
  PROCESS_USERS="default_internal_user = $OWNER
default_login_user = $OWNER
service imap-login {
  chroot =
}"
fi

cat > "$DIR/dovecot.conf" <<EOF
protocols = imap
listen = 127.0.0.1
instance_name = talvator-imap-$PORT
base_dir = $DIR/run
state_dir = $DIR/state
log_path = $DIR/dovecot.log
ssl = no
disable_plaintext_auth = no
auth_mechanisms = plain login
mail_location = maildir:$DIR/mail/%u
first_valid_uid = 1
passdb {
  driver = passwd-file
  args = scheme=PLAIN username_format=%u $DIR/users
}
userdb {
  driver = static
  args = uid=$OWNER gid=$GROUP home=$DIR/mail/%u
}
service imap-login {
  inet_listener imap {
    address = 127.0.0.1
    port = $PORT
  }
  inet_listener imaps {
    port = 0
  }
}
$PROCESS_USERS
EOF

# The daemon keeps no handle on the caller's output, so callers that read it are not held open.
dovecot -c "$DIR/dovecot.conf" </dev/null >>"$DIR/dovecot.log" 2>&1

# Wait until the port answers.
for _ in $(seq 1 50); do
  if (exec 3<>"/dev/tcp/127.0.0.1/$PORT") 2>/dev/null; then
    echo "dovecot listening on 127.0.0.1:$PORT (user $MAIL_USER, config $DIR/dovecot.conf)"
    exit 0
  fi
  sleep 0.1
done
echo "dovecot did not start; see $DIR/dovecot.log" >&2
exit 1
