#!/usr/bin/env bash
# Starts the program here: the branch server stand-in (stubs/DesktopApi) and the desktop UI host
# (stubs/WebViewHost, standing in for MAUI's BlazorWebView), then prints the address to open.
set -euo pipefail
cd "$(dirname "$0")/.."
API_URL=${API_URL:-http://127.0.0.1:5080}
UI_URL=${UI_URL:-http://127.0.0.1:5000}
dotnet build stubs/WebViewHost/WebViewHost.csproj
dotnet build stubs/DesktopApi/DesktopApi.csproj
dotnet run --no-build --project stubs/DesktopApi --urls "$API_URL" &
API_PID=$!
trap 'kill $API_PID 2>/dev/null' EXIT
DESKTOP_API_BASE_URL="$API_URL/" dotnet run --no-build --project stubs/WebViewHost --urls "$UI_URL" &
echo "Open $UI_URL in a browser (server stand-in at $API_URL)."
wait
