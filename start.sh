#!/usr/bin/env bash
# Builds the extension and starts it in the Visual Studio stand-in host, with the profile of the
# user who runs it. The workbench answers on http://127.0.0.1:17843/.
set -eu
cd "$(dirname "$0")"
dotnet build stubs/VisualStudio/VisualStudio.csproj -v q -nologo
source stubs/environment.sh
exec mono stubs/VisualStudio/bin/Debug/net48/VisualStudio.exe
