#!/usr/bin/env bash
# Builds the solution's projects and runs every test. Starts what the tests need on loopback (a throwaway
# PostgreSQL cluster, the SMTP sink and the outside-server stand-ins) and stops them at the end, whatever happens.
# With arguments, runs only `dotnet test <arguments>` in that environment (e.g. one project and a --filter).
set -euo pipefail
cd "$(dirname "$0")/.."

export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1

# ── What a new machine may lack ────────────────────────────────────────────────
pacotes=()
ls -d /usr/lib/postgresql/*/bin >/dev/null 2>&1 || pacotes+=(postgresql)
command -v pdftotext >/dev/null || pacotes+=(poppler-utils)
test -d /usr/share/fonts/truetype/dejavu || pacotes+=(fonts-dejavu-core)
/usr/bin/python3 -c 'import aiosmtpd' 2>/dev/null || pacotes+=(python3-aiosmtpd)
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
PIDS=()
parar() {
    for p in "${PIDS[@]}"; do kill "$p" 2>/dev/null || true; done
    como_pg "$PGBIN/pg_ctl" -D "$PGDATA" -m immediate stop >/dev/null 2>&1 || true
    rm -rf "$TMP"
}
trap parar EXIT
como_pg "$PGBIN/initdb" -D "$PGDATA" -U postgres --auth=scram-sha-256 --pwfile="$TMP/pwfile" -E UTF8 --locale=C.UTF-8 >/dev/null
como_pg "$PGBIN/pg_ctl" -D "$PGDATA" -w -l "$TMP/pg.log" \
    -o "-c listen_addresses=127.0.0.1 -p $PG_PORTA -k $TMP" start >/dev/null
export PGHOST=127.0.0.1 PGPORT=$PG_PORTA PGUSER=postgres PGPASSWORD=$PG_SENHA
export ERP_TESTE_PG="Host=127.0.0.1;Port=$PG_PORTA;Username=postgres;Password=$PG_SENHA;Database=postgres"

# ── SMTP sink on loopback: each message becomes a file in $ERP_TESTE_SMTP_PASTA/new ──
export ERP_TESTE_SMTP_PORTA=$(livre) ERP_TESTE_SMTP_PASTA="$TMP/emails"
/usr/bin/python3 -m aiosmtpd -n -l "127.0.0.1:$ERP_TESTE_SMTP_PORTA" -c aiosmtpd.handlers.Mailbox "$ERP_TESTE_SMTP_PASTA" &
PIDS+=($!)

# ── Build ──────────────────────────────────────────────────────────────────────
# Everything the tests run (the stubs included) is restored and built here, before the stand-ins' proxy below is set.
dotnet build ERP.Virtual.sln -nologo -v q
dotnet build stubs/ServidoresExternos -c Release -nologo -v q

# ── Stand-ins for the outside servers (stubs/ServidoresExternos) ───────────────
export ERP_TESTE_ATUALIZACOES="$TMP/atualizacoes"; mkdir -p "$ERP_TESTE_ATUALIZACOES"
dotnet stubs/ServidoresExternos/bin/Release/net10.0/ServidoresExternos.dll --porta-http 0 --porta-proxy 0 \
    --porta-https 0 --ca "$TMP/ca.pem" --atualizacoes "$ERP_TESTE_ATUALIZACOES" > "$TMP/servidores.log" 2>&1 &
PIDS+=($!)
for _ in $(seq 100); do grep -q pronto "$TMP/servidores.log" && break; sleep 0.2; done
pronto=$(grep pronto "$TMP/servidores.log") || { cat "$TMP/servidores.log"; exit 1; }
export ERP_TESTE_SERVIDOR=$(sed -E 's/.* http=([^ ]+).*/\1/' <<<"$pronto")
export HTTPS_PROXY=$(sed -E 's/.* proxy=([^ ]+).*/\1/' <<<"$pronto") SSL_CERT_FILE="$TMP/ca.pem" NO_PROXY=127.0.0.1,localhost

# The ERP keeps its per-machine files (saved connection, logs, licence) under LocalApplicationData.
export XDG_DATA_HOME="$TMP/dados"

# ── Tests ──────────────────────────────────────────────────────────────────────
if [ $# -gt 0 ]; then dotnet test --no-restore "$@"; exit; fi
dotnet test tests/ERP.Virtual.Updater.Tests --no-build -nologo -v q
dotnet test tests/ERP.Virtual.Tests --no-build -nologo -v q
