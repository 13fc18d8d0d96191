#!/usr/bin/env bash
# Starts the setup program here, passing its arguments on: the stand-ins of stubs/ serve on
# 127.0.0.1, and the program runs in a HOME of its own (SETUP_HOME, default .home/).
set -u
top=$(cd "$(dirname "$0")" && pwd)
release_port=${RELEASE_PORT:-8765} model_port=${MODEL_PORT:-8766}
dotnet build "$top/src/Setup.csproj" -v q -nologo >&2 || exit 1
export PATH="$top/stubs:$HOME/.dotnet/tools:$PATH"
export HOME="${SETUP_HOME:-$top/.home}" CODEX_RELEASE_URL="http://127.0.0.1:$release_port/"
mkdir -p "$HOME/.codex"
printf 'model = "stand-in"\nmodel_provider = "standin"\n[model_providers.standin]\nname = "stand-in"\nbase_url = "http://127.0.0.1:%s/v1"\nwire_api = "responses"\n' \
  "$model_port" > "$HOME/.codex/config.toml"
setsid python3 "$top/stubs/release-server.py" "$release_port" & release=$!
setsid python3 "$top/stubs/model-server.py" "$model_port" & model=$!
for port in "$release_port" "$model_port"; do
  for _ in $(seq 100); do (: < "/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.1; done
done
mono "$top/src/bin/Debug/net48/Setup.exe" "$@"; rc=$?
kill -- -$release -$model 2>/dev/null
exit $rc
