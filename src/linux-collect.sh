# The remote half of GaldeLio's Linux management (LinuxProtocol and LinuxSshChannel). Plain POSIX sh.
# Reads one request a line from stdin: "<section>", "<section> <base64 path>" or
# "file-rename <base64 path> <base64 destination>", and answers each with
# "@MARKER@ BEGIN", the output (lines and size capped) and "@MARKER@ END <status>".
for tool in base64 ls head cut tail; do
  command -v "$tool" >/dev/null 2>&1 || { echo "@MARKER@ ERROR This server has no $tool command."; exit 1; }
done
out=$(mktemp 2>/dev/null || echo "/tmp/galdelio-collect.$$")
trap 'rm -f "$out"' EXIT
echo "@MARKER@ READY"

decode() {
  value=$(printf '%s' "$1" | base64 -d 2>/dev/null; echo x)
  printf '%s' "${value%x}"
}

# What is sent of one answer: lines cut at 16,000 bytes, the whole at 500,000.
capped() {
  cut -c 1-16000 "$out" | head -c 500000
}

exists() {
  [ -e "$1" ] || [ -L "$1" ]
}

overview() {
  echo "Host: $(hostname 2>/dev/null || cat /proc/sys/kernel/hostname)"
  if [ -r /etc/os-release ]; then
    echo "OS: $(. /etc/os-release; echo "${PRETTY_NAME:-$NAME}")"
  fi
  echo "Kernel: $(uname -sr)"
  if [ -r /proc/uptime ]; then
    read -r seconds _ < /proc/uptime
    seconds=${seconds%.*}
    echo "Uptime: $((seconds / 86400)) days $((seconds % 86400 / 3600)) hours $((seconds % 3600 / 60)) minutes"
  fi
  [ -r /proc/loadavg ] && echo "Load: $(cut -d' ' -f1-3 /proc/loadavg)"
  if [ -r /proc/meminfo ]; then
    total=$(sed -n 's/^MemTotal: *\([0-9]*\).*/\1/p' /proc/meminfo)
    available=$(sed -n 's/^MemAvailable: *\([0-9]*\).*/\1/p' /proc/meminfo)
    echo "Memory: $(( (total - ${available:-0}) / 1024 )) MiB used of $((total / 1024)) MiB"
  fi
  echo "Disk:"
  df -hP 2>/dev/null || df -h
}

logs() {
  if command -v journalctl >/dev/null 2>&1 && journalctl -n 300 --no-pager 2>/dev/null; then
    return 0
  fi
  for log in /var/log/syslog /var/log/messages; do
    if [ -r "$log" ]; then
      tail -n 300 "$log"
      return
    fi
  done
  echo "No system log could be read on this server."
  return 1
}

run() {
  section=$1
  path=$2
  case "$section" in
    overview) overview ;;
    processes) ps -eo pid,user,pcpu,pmem,etime,args 2>/dev/null || ps ;;
    services)
      command -v systemctl >/dev/null 2>&1 || { echo "This server doesn't use systemd, so its services can't be listed."; return 1; }
      systemctl list-units --type=service --all --no-pager --no-legend --plain ;;
    logs) logs ;;
    files) LC_ALL=C ls -la -- "${path:-$HOME}" ;;
    preview)
      [ -d "$path" ] && { echo "$path is a folder."; return 1; }
      head -c 65536 -- "$path" ;;
    file-create)
      exists "$path" && { echo "$path already exists."; return 1; }
      (set -C; : > "$path") ;;
    folder-create) mkdir -- "$path" ;;
    file-delete)
      exists "$path" || { echo "$path doesn't exist."; return 1; }
      rm -rf -- "$path" ;;
    file-rename)
      exists "$3" && { echo "$3 already exists."; return 1; }
      mv -- "$path" "$3" ;;
    service-start|service-stop|service-restart) systemctl "${section#service-}" "$path" ;;
    server-restart) shutdown -r +1 ;;
    server-shutdown) shutdown -h +1 ;;
    server-cancel-power) shutdown -c ;;
    *) echo "Unknown request: $section"; return 2 ;;
  esac
}

while IFS= read -r line; do
  set -f
  set -- $line
  set +f
  section=$1
  path=
  destination=
  [ $# -ge 2 ] && path=$(decode "$2")
  [ $# -ge 3 ] && destination=$(decode "$3")
  run "$section" "$path" "$destination" < /dev/null > "$out" 2>&1
  status=$?
  echo "@MARKER@ BEGIN"
  capped
  [ -n "$(capped | tail -c 1)" ] && echo
  echo "@MARKER@ END $status"
done
