#!/bin/bash
# Stand-in for a fiscal printer on a serial line: serves the FiscalPrinter stand-in on a
# pseudo-terminal whose slave end appears at <link-path> (socat, Debian package "socat").
#   start.sh <datecs|daisy|eltrade|xdatecs|tremol> <link-path> [serial] [--fm FM] [--name NAME] [--log FILE]
# Runs in the foreground until killed; builds the stand-in first if it is not built yet.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
dll=$here/bin/Debug/net10.0/FiscalPrinter.dll

# Inner call from socat: the stand-in's arguments come one a line in FISCALPRINTER_ARGS.
if [ "${1:-}" = --serve ]; then
    mapfile -t arguments <<< "$FISCALPRINTER_ARGS"
    exec dotnet "$dll" "${arguments[@]}"
fi

if [ $# -lt 2 ]; then
    echo "usage: $0 <datecs|daisy|eltrade|xdatecs|tremol> <link-path> [serial] [--fm FM] [--name NAME] [--log FILE]" >&2
    exit 2
fi
family=$1 link=$2
shift 2
arguments=("$family")
if [ $# -gt 0 ] && [ "${1#--}" = "$1" ]; then
    arguments+=(--serial "$1")
    shift
fi
arguments+=("$@")

if [ ! -f "$dll" ]; then
    dotnet build "$here/FiscalPrinter.csproj" -v q -nologo >&2
fi
command -v socat >/dev/null || { echo "socat is missing: apt-get install -y socat" >&2; exit 1; }

export FISCALPRINTER_ARGS
FISCALPRINTER_ARGS=$(printf '%s\n' "${arguments[@]}")
exec socat pty,raw,echo=0,link="$link" EXEC:"$here/start.sh --serve"
