#!/usr/bin/env bash
# Starts the setup program here, passing its arguments on: the stand-ins of stubs/ serve on
# 127.0.0.1, and the program runs in a HOME of its own (SETUP_HOME, default .home/).
set -u
top=$(cd "$(dirname "$0")" && pwd)
exe="$top/src/bin/Debug/net48/Setup.exe"
dotnet build "$top/src/Setup.csproj" -v q -nologo >&2 || exit 1
export PATH="$top/stubs:$HOME/.dotnet/tools:$PATH"
export HOME="${SETUP_HOME:-$top/.home}" CODEX_RELEASE_URL="http://127.0.0.1:${RELEASE_PORT:-8765}/"
mkdir -p "$HOME/.codex"
printf 'model = "stand-in"\nmodel_provider = "standin"\n[model_providers.standin]\nname = "stand-in"\nbase_url = "http://127.0.0.1:%s/v1"\nwire_api = "responses"\n' \
  "${MODEL_PORT:-8766}" > "$HOME/.codex/config.toml"
setsid python3 "$top/stubs/release-server.py" "${RELEASE_PORT:-8765}" & release=$!
setsid python3 "$top/stubs/model-server.py" "${MODEL_PORT:-8766}" & model=$!
sleep 2
mono "$exe" "$@"; rc=$?
kill -- -$release -$model 2>/dev/null
exit $rc
