#!/usr/bin/env bash
# Builds, tests and starts the CYLATOR terminal programs on Linux.
#   ./build.sh install   builds the three parts into one install folder, out/install
#   ./build.sh test      install, then every test
#   ./build.sh start     the printer stand-in, the update-server stand-in, both services through
#                        the sc.exe stand-in, and the Manager under Mono and Xvfb
set -euo pipefail
cd "$(dirname "$0")"
root=$PWD
install_dir=$root/out/install

install() {
    dotnet publish 002_CYLATOR -c Release -o "$install_dir"
    dotnet publish 003_WhatsAppService -c Release -o "$install_dir"
    dotnet build 001_CYLATORTerminalBridgeManager -c Release -o "$install_dir"
    # On Windows the services' executables end in .exe, and the Manager looks for those names.
    cp "$install_dir/CYLATOR.TerminalBridge" "$install_dir/CYLATOR.TerminalBridge.exe"
    cp "$install_dir/CYLATOR.WhatsAppService" "$install_dir/CYLATOR.WhatsAppService.exe"
}

case "${1:-}" in
    install)
        install
        ;;
    test)
        install
        stubs/printers/setup.sh
        dotnet test tests/Bridge.Tests -c Release
        # The Manager's tests run its net48 build under Mono; its window needs an X display, and sc.exe
        # for the service states it shows.
        PATH="$root/stubs:$PATH" xvfb-run -a dotnet test tests/Manager.Tests -c Release
        node --test tests/whatsapp/
        ;;
    start)
        [ -x "$install_dir/CYLATOR.TerminalBridge.exe" ] || install
        stubs/printers/setup.sh
        export PATH="$root/stubs:$PATH" PUPPETEER_EXECUTABLE_PATH=${PUPPETEER_EXECUTABLE_PATH:-/usr/bin/chromium}
        # The update server's stand-in, and the Manager's setting pointed at it.
        (cd stubs/update-server && exec python3 -m http.server 8765 --bind 127.0.0.1 > /dev/null 2>&1) &
        trap 'kill $! 2> /dev/null' EXIT
        sed -i 's#https://updates.example/downloads#http://127.0.0.1:8765/downloads#' "$install_dir/CYLATOR.TerminalBridge.Manager.exe.config"
        # What the installer does on Windows: make the shared data folder (the bridge watches it for
        # the settings the Manager saves), register both services and start them.
        mkdir -p "/usr/share/CYLATOR Terminal Bridge"
        for service in "CYLATOR Terminal Bridge=CYLATOR.TerminalBridge.exe" "CYLATOR WhatsApp Service=CYLATOR.WhatsAppService.exe"; do
            name=${service%%=*}
            sc.exe query "$name" > /dev/null || sc.exe create "$name" binPath= "$install_dir/${service#*=}" start= auto
            sc.exe start "$name" > /dev/null || true
        done
        cd "$install_dir"
        if [ -n "${DISPLAY:-}" ]; then
            mono CYLATOR.TerminalBridge.Manager.exe
        else
            # trayer gives the tray icon a place to sit on the bare X server.
            xvfb-run -a bash -c '{ command -v trayer > /dev/null && trayer --edge bottom --align right --widthtype pixel --width 120 --height 32 & } ; exec mono CYLATOR.TerminalBridge.Manager.exe'
        fi
        ;;
    *)
        echo "usage: $0 install|test|start" >&2
        exit 2
        ;;
esac
