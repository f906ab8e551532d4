#!/bin/bash
# Starts the local PostgreSQL cluster and runs setup.sql in it (idempotent).
set -e
cd "$(dirname "$0")"
version=$(ls /etc/postgresql | sort -n | tail -1)
pg_ctlcluster "$version" main start 2>/dev/null || pg_ctlcluster "$version" main status >/dev/null
su postgres -c "psql -q -v ON_ERROR_STOP=1 -f -" < setup.sql
