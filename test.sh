#!/usr/bin/env bash
# Installs what is missing on a clean machine, builds every part in the solution and runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
pkgs=()
command -v mono >/dev/null || pkgs+=(mono-runtime mono-devel)
command -v mono-service >/dev/null || pkgs+=(mono-4.0-service)
/usr/bin/python3 -c 'import paramiko' 2>/dev/null || pkgs+=(python3-paramiko)
command -v openssl >/dev/null || pkgs+=(openssl)
if [ ${#pkgs[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${pkgs[@]}" >/dev/null
fi
[ -x .tools/pwsh ] || dotnet tool install PowerShell --version 7.6.10 --tool-path .tools >/dev/null
dotnet build VMBackup.sln -c Release -nologo -clp:ErrorsOnly -v:q
runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
mono "$runner" tests/bin/Release/Tests.dll -noshadow -parallel none "$@"
