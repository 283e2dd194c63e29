#!/usr/bin/env bash
# Builds every part that is in the solution (see README), in Release.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Zenvitor.sln -c Release -nologo
