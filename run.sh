#!/bin/bash
# Starts the game with the stand-in ad server on port 8123, so the menu and game screen show house
# ads (without the server the game falls back and still runs). The server stops when the game exits.
# BUBBLEPOP_SETTINGS, if set, names the settings file the game uses.
cd "$(dirname "$0")" && dotnet build BubblePop/BubblePop.csproj -v q && dotnet build stubs/AdServer -v q || exit 1
dotnet run --no-build --project stubs/AdServer -- 8123 3600 &
server=$!
trap 'kill $server 2>/dev/null' EXIT
trap 'exit 130' INT TERM
export WOMBAT_SERVER_URL=http://127.0.0.1:8123 ALSOFT_DRIVERS=null
if [ -n "$DISPLAY" ]; then
    dotnet run --no-build --project BubblePop
else
    # The game asks for a full screen, so the virtual screen takes the game's own size.
    xvfb-run -a -s "-screen 0 800x480x24" dotnet run --no-build --project BubblePop
fi
