#!/usr/bin/env bash
# Tarefas: ./tarefas.sh test  (installs what is missing, builds, runs the tests against the stand-ins)
#          ./tarefas.sh start (builds if needed, starts the program with the stand-ins)
set -euo pipefail
RAIZ=$(cd "$(dirname "$0")" && pwd)
RUN=$RAIZ/.run
PG_PORTA=55433
API_PORTA=8085
SMTP_PORTA=2525
FTP_PORTA=2121
PIDS=()

instala() {
    local falta=()
    for p in mono-complete xvfb postgresql python3-psycopg2 python3-aiosmtpd python3-pyftpdlib; do
        dpkg -s "$p" >/dev/null 2>&1 || falta+=("$p")
    done
    if [ ${#falta[@]} -gt 0 ]; then
        apt-get update -q
        DEBIAN_FRONTEND=noninteractive apt-get install -y -q "${falta[@]}"
    fi
}

compila() {
    dotnet build "$RAIZ/src/Tarefas/Tarefas.csproj" -c Release -nologo -v q
}

para() {
    for pid in "${PIDS[@]}"; do kill "$pid" 2>/dev/null || true; done
    [ -f "$1/pg/postmaster.pid" ] && runuser -u postgres -- "$PGBIN/pg_ctl" -D "$1/pg" -m fast stop >/dev/null 2>&1 || true
}

espera_porta() {
    for _ in $(seq 1 100); do
        (echo > "/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0
        sleep 0.2
    done
    echo "serviço na porta $1 não subiu" >&2; return 1
}

# Sobe PostgreSQL, o stand-in do SQL Server, o da API, o SMTP e o FTP, com seus dados em $1.
servicos() {
    local dir=$1
    PGBIN=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -1)
    mkdir -p "$dir/pg" "$dir/Maildir/tmp" "$dir/Maildir/new" "$dir/Maildir/cur" "$dir/ftp/BackupClientes"
    chown postgres "$dir/pg"
    [ -f "$dir/pg/PG_VERSION" ] || runuser -u postgres -- "$PGBIN/initdb" -D "$dir/pg" -A trust -U postgres >/dev/null
    runuser -u postgres -- "$PGBIN/pg_ctl" -D "$dir/pg" -l "$dir/pg/server.log" -w \
        -o "-p $PG_PORTA -k $dir/pg -c listen_addresses=''" start >/dev/null
    trap "para '$dir'" EXIT
    local esquema=$RAIZ/src/Principal/Esquema
    # BACKUP ... TO DISK recebe o caminho relativo à pasta do programa: o stand-in roda nela.
    (cd "$BIN" && exec /usr/bin/python3 "$RAIZ/stubs/sqlserver.py" --pg-host "$dir/pg" --pg-port $PG_PORTA \
        --schema "$BANCO=$esquema/ObvaNo.sql" --schema "$BANCO_NUVEM=$esquema/ObvaNoNuvem.sql" \
        --schema "$BANCO_TRANSFERENCIA=$esquema/ObvaNo.sql" --default-schema "$esquema/ObvaNo.sql" \
        > "$dir/sqlserver.log" 2>&1) &
    PIDS+=($!)
    /usr/bin/python3 "$RAIZ/stubs/api.py" --port $API_PORTA --state "$dir/api.json" --pg-host "$dir/pg" \
        --pg-port $PG_PORTA --nuvem "$BANCO_NUVEM" > "$dir/api.log" 2>&1 &
    PIDS+=($!)
    /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:$SMTP_PORTA -c aiosmtpd.handlers.Mailbox "$dir/Maildir" > "$dir/smtp.log" 2>&1 &
    PIDS+=($!)
    /usr/bin/python3 -m pyftpdlib -i 127.0.0.1 -p $FTP_PORTA -u ftpuser -P FTP_PASSWORD -d "$dir/ftp" -w > "$dir/ftp.log" 2>&1 &
    PIDS+=($!)
    for p in 1433 $API_PORTA $SMTP_PORTA $FTP_PORTA; do espera_porta $p; done
    export http_proxy=http://127.0.0.1:$API_PORTA
}

# Parametros.ini da execução com os stand-ins.
escreve_ini() {
    local sequencia pasta
    sequencia=$(sed -n 's/^SEQUENCIA=//p' "$1/Parametros.ini" 2>/dev/null | tr -d '\r')
    pasta=$(sed -n 's/^PASTABACKUP=//p' "$1/Parametros.ini" 2>/dev/null | tr -d '\r')
    cat > "$1/Parametros.ini" <<INI
[CONEXAO]
Servidor=127.0.0.1
Banco=$BANCO
Senha=SQL_PASSWORD

[NUVEM]
Servidor=127.0.0.1
Banco=$BANCO_NUVEM
Senha=SQL_PASSWORD

[TRANSFERENCIA]
Servidor=127.0.0.1
Banco=$BANCO_TRANSFERENCIA
Senha=SQL_PASSWORD

[BACKUP]
SEQUENCIA=$sequencia
PASTABACKUP=$pasta
SERVIDORFTP=127.0.0.1:$FTP_PORTA/BackupClientes
USUARIOFTP=ftpuser
SENHAFTP=FTP_PASSWORD

[EMAIL]
Servidor=127.0.0.1
Porta=$SMTP_PORTA
Usuario=
Senha=
Remetente=tarefas@obvano.example

[IBPT]
URL=http://127.0.0.1:$API_PORTA/api/v1/produtos
TOKEN=TOKEN_IBPT

[NFE]
URL=http://127.0.0.1:$API_PORTA/nfe/autorizacao
INI
}

tela() {
    if [ -z "${DISPLAY:-}" ]; then
        Xvfb :87 -screen 0 1600x1000x24 >/dev/null 2>&1 &
        PIDS+=($!)
        export DISPLAY=:87
        sleep 1
    fi
}

case "${1:-}" in
    test)
        instala
        BANCO=TarefasTeste BANCO_NUVEM=TarefasTesteNuvem BANCO_TRANSFERENCIA=TarefasTesteTransferencia
        dotnet build "$RAIZ/tests/Tarefas.Tests/Tarefas.Tests.csproj" -c Release -nologo -v q
        BIN=$RAIZ/tests/Tarefas.Tests/bin/Release/net48
        rm -rf "$RUN/teste"
        servicos "$RUN/teste"
        escreve_ini "$BIN"
        tela
        export TAREFAS_STUBS=$RUN/teste
        # O runner fica ao lado dos testes: sem AppDomain próprio, a pasta base é a do Parametros.ini.
        cp "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net48/* "$BIN/"
        cd "$BIN"
        mono xunit.console.exe Tarefas.Tests.dll -noshadow -parallel none -appdomains denied
        ;;
    start)
        instala
        BANCO=ObvaNo BANCO_NUVEM=ObvaNoNuvem BANCO_TRANSFERENCIA=ObvaNoTransferencia
        compila
        BIN=$RAIZ/src/Tarefas/bin/Release/net48
        servicos "$RUN/start"
        escreve_ini "$BIN"
        tela
        cd "$BIN"
        echo "Tarefas em execução; stand-ins em $RUN/start (e-mails em Maildir, FTP em ftp/BackupClientes, API em api.json)"
        mono Tarefas.exe
        ;;
    *)
        echo "uso: $0 test|start" >&2; exit 2 ;;
esac
