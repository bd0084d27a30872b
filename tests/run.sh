#!/usr/bin/env bash
# Builds the solution's projects and runs every test. Starts what the tests need on loopback (a throwaway
# PostgreSQL cluster) and stops it at the end, whatever happens.
set -euo pipefail
cd "$(dirname "$0")/.."

export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1

# ── What a new machine may lack ────────────────────────────────────────────────
pacotes=()
ls -d /usr/lib/postgresql/*/bin >/dev/null 2>&1 || pacotes+=(postgresql)
command -v pdftotext >/dev/null || pacotes+=(poppler-utils)
test -d /usr/share/fonts/truetype/dejavu || pacotes+=(fonts-dejavu-core)
if [ ${#pacotes[@]} -gt 0 ]; then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${pacotes[@]}" >/dev/null
fi
PGBIN=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)

livre() { python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])'; }
como_pg() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }

# ── Throwaway PostgreSQL on loopback ───────────────────────────────────────────
TMP=$(mktemp -d)
PGDATA="$TMP/pg"
PG_PORTA=$(livre)
PG_SENHA="teste_$(date +%s%N)"
mkdir -p "$PGDATA"; echo "$PG_SENHA" > "$TMP/pwfile"
[ "$(id -u)" = 0 ] && chown -R postgres "$TMP"
parar() {
    como_pg "$PGBIN/pg_ctl" -D "$PGDATA" -m immediate stop >/dev/null 2>&1 || true
    rm -rf "$TMP"
}
trap parar EXIT
como_pg "$PGBIN/initdb" -D "$PGDATA" -U postgres --auth=scram-sha-256 --pwfile="$TMP/pwfile" -E UTF8 --locale=C.UTF-8 >/dev/null
como_pg "$PGBIN/pg_ctl" -D "$PGDATA" -w -l "$TMP/pg.log" \
    -o "-c listen_addresses=127.0.0.1 -p $PG_PORTA -k $TMP" start >/dev/null
export PGHOST=127.0.0.1 PGPORT=$PG_PORTA PGUSER=postgres PGPASSWORD=$PG_SENHA
export ERP_TESTE_PG="Host=127.0.0.1;Port=$PG_PORTA;Username=postgres;Password=$PG_SENHA;Database=postgres"

# ── Build and test ─────────────────────────────────────────────────────────────
dotnet build stubs/MaterialDesignThemes -nologo -v q
dotnet build stubs/Microsoft.Xaml.Behaviors -nologo -v q
dotnet build stubs/QuestPDF -nologo -v q
dotnet test tests/ERP.Virtual.Updater.Tests -nologo -v q
