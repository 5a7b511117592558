#!/bin/bash
# Stand-in for serial ports the system lists: runs a command in a private mount namespace where
# each given pty appears as /dev/ttyUSB<n> (n = 0, 1, ... in order) with a directory
# /sys/class/tty/ttyUSB<n>/device/tty, so System.IO.Ports.SerialPort.GetPortNames() lists it and
# SerialPort opens it. Nothing changes outside the namespace. Needs root.
#   serial-ns.sh <pty-path> [<pty-path> ...] -- <command> [args...]
set -euo pipefail

usage() {
    echo "usage: $0 <pty-path> [<pty-path> ...] -- <command> [args...]" >&2
    exit 2
}

if [ "${1:-}" != --inside ]; then
    ptys=()
    while [ $# -gt 0 ] && [ "$1" != -- ]; do
        [ -e "$1" ] || { echo "$0: no such pty: $1" >&2; exit 1; }
        ptys+=("$(readlink -f "$1")")
        shift
    done
    [ ${#ptys[@]} -gt 0 ] && [ $# -gt 1 ] || usage
    exec unshare -m --propagation private "$0" --inside "${ptys[@]}" "$@"
fi

shift
ptys=()
while [ "$1" != -- ]; do
    ptys+=("$1")
    shift
done
shift

# /sys/class/tty: a tmpfs holding the same entries (links into /sys/devices) plus ttyUSB<n>.
declare -A ttys
for entry in /sys/class/tty/*; do
    ttys[${entry##*/}]=$(readlink "$entry")
done
mount -t tmpfs -o mode=755 serial-ns /sys/class/tty

# /dev: a tmpfs where every entry of the real /dev is bound again (directories with the mounts
# below them, so /dev/pts and /dev/shm keep working), plus the ttyUSB<n> files bound to the ptys.
olddev=/sys/class/tty/.dev
mkdir "$olddev"
mount --rbind /dev "$olddev"
mount -t tmpfs -o mode=755 serial-ns /dev
shopt -s dotglob nullglob
for entry in "$olddev"/*; do
    name=${entry##*/}
    if [ -L "$entry" ]; then
        ln -s "$(readlink "$entry")" "/dev/$name"
    elif [ "$name" = ptmx ]; then
        # A ptmx bound away from its devpts finds no ptys: point it into /dev/pts.
        ln -s pts/ptmx /dev/ptmx
    elif [ -d "$entry" ]; then
        mkdir "/dev/$name"
        mount --rbind "$entry" "/dev/$name"
    else
        touch "/dev/$name"
        mount --bind "$entry" "/dev/$name"
    fi
done

for i in "${!ptys[@]}"; do
    pty=${ptys[$i]}
    # The pty may live under /dev (e.g. /dev/pts/3): take it from the real /dev.
    [[ $pty == /dev/* ]] && pty=$olddev/${pty#/dev/}
    touch "/dev/ttyUSB$i"
    mount --bind "$pty" "/dev/ttyUSB$i"
    unset "ttys[ttyUSB$i]"
done
umount -l "$olddev"
rmdir "$olddev"

for name in "${!ttys[@]}"; do
    ln -s "${ttys[$name]}" "/sys/class/tty/$name"
done
for i in "${!ptys[@]}"; do
    mkdir -p "/sys/class/tty/ttyUSB$i/device/tty"
done

exec "$@"
